// Stand-in for an OpenID Connect identity provider (a sign-in service, not rebuilt here).
// It does the real work of the calls that Jalvoto.Core6.Sso and a browser make, and no more:
// discovery, authorize (no login page: the user is named by login_hint), token (authorization
// code, once only, with PKCE S256), userinfo and logout. Its client and users come from
// appsettings.json.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace OidcProvider;

public static class OidcProviderApp
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory }).Build();
        var client = app.Configuration.GetSection("Client");
        var users = app.Configuration.GetSection("Users").Get<List<User>>() ?? [];
        var codes = new ConcurrentDictionary<string, Grant>();
        var accessTokens = new ConcurrentDictionary<string, User>();

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request);
            return Results.Json(new
            {
                issuer,
                authorization_endpoint = issuer + "/authorize",
                token_endpoint = issuer + "/token",
                userinfo_endpoint = issuer + "/userinfo",
                end_session_endpoint = issuer + "/logout"
            });
        });

        // Only client_id, redirect_uri, state, code_challenge and login_hint are read: scope,
        // response_type and code_challenge_method are ignored. The challenge is always checked as
        // S256, whereas PKCE also defines the plain method.
        app.MapGet("/authorize", (string client_id, string redirect_uri, string? state, string? code_challenge, string? login_hint) =>
        {
            // An unknown client or redirect URI is never redirected to.
            if (client_id != client["ClientId"] || redirect_uri != client["RedirectUri"])
                return Results.BadRequest(new { error = "invalid_request" });
            var user = users.Find(u => string.Equals(u.Email, login_hint, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["error"] = "access_denied", ["state"] = state }));
            var code = NewToken();
            codes[code] = new Grant(client_id, redirect_uri, code_challenge, user);
            return Results.Redirect(QueryHelpers.AddQueryString(redirect_uri, new Dictionary<string, string?> { ["code"] = code, ["state"] = state }));
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["client_id"] != client["ClientId"] || form["client_secret"] != client["ClientSecret"])
                return Results.BadRequest(new { error = "invalid_client" });
            // The code is taken out before any other check, so it serves once only.
            if (form["grant_type"] != "authorization_code" || !codes.TryRemove(form["code"].ToString(), out var grant)
                || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"]
                || (grant.CodeChallenge != null && grant.CodeChallenge != Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())))))
                return Results.BadRequest(new { error = "invalid_grant" });
            var accessToken = NewToken();
            // Codes and access tokens are kept for the life of the process and never expire,
            // though expires_in announces 3600 seconds.
            accessTokens[accessToken] = grant.User;
            return Results.Json(new { access_token = accessToken, token_type = "Bearer", expires_in = 3600, id_token = IdToken(Issuer(request), grant, client["ClientSecret"]!) });
        });

        app.MapGet("/userinfo", (HttpRequest request) =>
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !accessTokens.TryGetValue(header["Bearer ".Length..], out var user))
                return Results.Unauthorized();
            return Results.Json(new { sub = user.Subject, email = user.Email, name = user.Name, given_name = user.GivenName, family_name = user.FamilyName });
        });

        // The redirect target is taken as given, and id_token_hint and client_id are ignored,
        // whereas RP-initiated logout requires a registered post-logout URI.
        app.MapGet("/logout", (string post_logout_redirect_uri) => Results.Redirect(post_logout_redirect_uri));

        return app;
    }

    private static string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}";

    // An id token signed with the client secret (HS256), naming the user and the client.
    private static string IdToken(string issuer, Grant grant, string secret)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { iss = issuer, sub = grant.User.Subject, aud = grant.ClientId, iat = now, exp = now + 3600, email = grant.User.Email }));
        var signature = Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.ASCII.GetBytes(header + "." + payload)));
        return header + "." + payload + "." + signature;
    }

    private static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);

    private sealed record Grant(string ClientId, string RedirectUri, string? CodeChallenge, User User);

    private sealed class User
    {
        public string Subject { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string GivenName { get; set; } = string.Empty;
        public string FamilyName { get; set; } = string.Empty;
    }
}
