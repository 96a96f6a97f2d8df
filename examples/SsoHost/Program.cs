// Example host: a web application that signs its users in through Jalvoto.Core6.Sso.
// Start stubs/OidcProvider first: the OIDC tenant's endpoints are discovered at registration.
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Dto;
using Jalvoto.Core6.Sso.Extensions;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSsoServices(sp => new ExampleUserAuth(), builder.Configuration);
builder.Services.AddControllers().AddSsoControllers();

var app = builder.Build();
app.MapControllers();
app.MapGet("/signed-in", (string name, string email, string tenant) => $"Signed in as {name} <{email}> through tenant {tenant}.");
app.Run();

// The host's part of a sign-in: here it opens no session and only shows who signed in.
class ExampleUserAuth : ISsoUserAuth
{
    public Task<SsoLoginResult> HandleSsoLoginAsync(SsoUserInfoDto user) =>
        Task.FromResult(SsoLoginResult.Redirect(QueryHelpers.AddQueryString("/signed-in",
            new Dictionary<string, string?> { ["name"] = user.Name, ["email"] = user.Email, ["tenant"] = user.AppTenantId })));
}
