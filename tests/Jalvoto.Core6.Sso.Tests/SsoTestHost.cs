/*
 * Hosts the SSO library in a real web application on loopback, with in-memory JSON settings, and
 * exposes an HttpClient aimed at it. StartAsync wires configuration, SSO services, controllers and
 * any extra registrations in that order, then starts the app; Client and BaseUrl are usable only
 * after it returns. UserAuth records the user it is handed, so tests can check what a login
 * produced.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Dto;
using Jalvoto.Core6.Sso.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalvoto.Core6.Sso.Tests;

/// <summary>
/// The library hosted as the example hosts it: AddSsoServices with an in-memory "Sso" section,
/// AddControllers().AddSsoControllers(), MapControllers, on 127.0.0.1, with a test ISsoUserAuth.
/// </summary>
public sealed class SsoTestHost : IAsyncDisposable
{
    private WebApplication _app = null!;
    public HttpClient Client { get; private set; } = null!;
    public string BaseUrl => _app.Urls.First();
    public UserAuth Auth { get; } = new();

    public static IConfiguration Json(string json) =>
        new ConfigurationBuilder().AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json))).Build();

    public static async Task<SsoTestHost> StartAsync(string json, int port = 0, Action<IServiceCollection>? services = null)
    {
        var host = new SsoTestHost();
        // Port 0 lets the OS pick a free port, and BaseUrl reads the bound address back once the
        // app has started.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = ["--urls", $"http://127.0.0.1:{port}"] });
        builder.Logging.ClearProviders();
        builder.Configuration.AddConfiguration(Json(json));
        builder.Services.AddSsoServices(sp => host.Auth, builder.Configuration);
        builder.Services.AddControllers().AddSsoControllers();
        // Runs after the SSO registrations, so a test can replace any of them.
        services?.Invoke(builder.Services);
        host._app = builder.Build();
        host._app.MapControllers();
        await host._app.StartAsync();
        // Redirects are not followed, so tests can assert the redirect status and target
        // themselves.
        host.Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(host.BaseUrl) };
        return host;
    }

    /// <summary>Keeps the user it is handed and answers RedirectUrl, or no result when it is null.</summary>
    public sealed class UserAuth : ISsoUserAuth
    {
        public SsoUserInfoDto? LastUser { get; private set; }
        public string? RedirectUrl { get; set; } = "/welcome";

        public Task<SsoLoginResult> HandleSsoLoginAsync(SsoUserInfoDto user)
        {
            LastUser = user;
            // A null RedirectUrl makes the login return null instead of a result.
            return Task.FromResult(RedirectUrl == null ? null! : SsoLoginResult.Redirect(RedirectUrl));
        }
    }

    public async Task<JsonNode> GetJsonAsync(string url, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await Client.GetAsync(url);
        Assert.Equal(expected, response.StatusCode);
        // The body is parsed as JSON whatever the status, so a non-JSON body throws here.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    public static int FreePort()
    {
        // Binding to port 0 makes the OS assign a free port; stopping the listener releases it,
        // leaving nothing listening there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        // Client is disposed before the app it talks to.
        Client.Dispose();
        await _app.DisposeAsync();
    }
}
