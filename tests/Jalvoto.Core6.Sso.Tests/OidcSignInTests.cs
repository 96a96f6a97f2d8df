using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using OidcProvider;

namespace Jalvoto.Core6.Sso.Tests;

/// <summary>The stand-in provider and a host with one OIDC tenant that discovers it.</summary>
public sealed class OidcFixture : IAsyncLifetime
{
    public WebApplication Provider { get; private set; } = null!;
    public SsoTestHost Host { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // The host's port is chosen before either app starts, because the provider must be told
        // the exact callback URI it will accept, port included, and the host is then started on
        // that same port.
        var port = SsoTestHost.FreePort();
        // Port 0 lets the provider bind any free port; Provider.Urls is read only after
        // StartAsync, when it holds the bound address.
        Provider = OidcProviderApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning",
            "--Client:ClientId=test-client", "--Client:ClientSecret=test-secret", $"--Client:RedirectUri=http://127.0.0.1:{port}/sso/oidc/callback/idp"]);
        await Provider.StartAsync();
        // Only Authority, ClientId and ClientSecret are set, so discovery and PKCE run with their
        // defaults, both on. The $$$ raw string interpolates with triple braces, so the JSON
        // braces stay literal.
        Host = await SsoTestHost.StartAsync($$$"""
            {"Sso":{"Tenants":[{"AppTenantId":"idp","DisplayName":"IdP",
              "OpenIdConnect":{"Authority":"{{{Provider.Urls.First()}}}","ClientId":"test-client","ClientSecret":"test-secret"}}]}}
            """, port);
    }

    public async Task DisposeAsync()
    {
        await Host.DisposeAsync();
        await Provider.DisposeAsync();
    }
}

public class OidcSignInTests(OidcFixture fixture) : IClassFixture<OidcFixture>
{
    /// <summary>
    /// Both come from the class fixture, so every test here talks to the same running host and
    /// provider.
    /// </summary>
    private readonly SsoTestHost _host = fixture.Host;
    private readonly string _provider = fixture.Provider.Urls.First();

    /// <summary>Signs in at the host, then at the provider; returns the callback URL it redirects to.</summary>
    private async Task<string> AuthorizeAsync(string loginHint)
    {
        var signIn = await _host.Client.GetAsync("sso/signin/idp?returnUrl=/home");
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        // The signin redirect's Location already carries a query, hence the & before login_hint,
        // which the provider reads in place of a login page.
        var authorize = await _host.Client.GetAsync(signIn.Headers.Location + "&login_hint=" + loginHint);
        Assert.Equal(HttpStatusCode.Redirect, authorize.StatusCode);
        return authorize.Headers.Location!.ToString();
    }

    private static Dictionary<string, string> Query(string url) =>
        QueryHelpers.ParseQuery(new Uri(url).Query).ToDictionary(p => p.Key, p => p.Value.ToString());

    [Fact]
    public async Task SignInRoundTripHandsTheUserToTheHost()
    {
        var signIn = await _host.Client.GetAsync("sso/signin/idp?returnUrl=/home");
        var authorizeUrl = signIn.Headers.Location!.ToString();
        Assert.StartsWith(_provider + "/authorize?", authorizeUrl);
        var query = Query(authorizeUrl);
        // The callback URI is the host's base plus /sso/oidc/callback/{tenant}, the same value the
        // fixture registered at the provider, which compares it exactly.
        Assert.Equal(("test-client", _host.BaseUrl + "/sso/oidc/callback/idp", "S256"), (query["client_id"], query["redirect_uri"], query["code_challenge_method"]));
        // A SHA-256 digest is 32 bytes; base64url without padding gives ceil(32 × 4 / 3) = 43
        // characters, so the length fits an S256 challenge.
        Assert.Equal(43, query["code_challenge"].Length);

        var authorize = await _host.Client.GetAsync(authorizeUrl + "&login_hint=alice@example.test");
        var callbackUrl = authorize.Headers.Location!.ToString();
        // The provider echoes state untouched; the host checks it on the callback.
        Assert.Equal(query["state"], Query(callbackUrl)["state"]);
        var callback = await _host.Client.GetAsync(callbackUrl);

        Assert.Equal(HttpStatusCode.Redirect, callback.StatusCode);
        // /welcome is the redirect the test host's Auth gives by default, restored after the 500
        // test.
        Assert.Equal("/welcome", callback.Headers.Location!.ToString());
        var user = _host.Auth.LastUser!;
        // Name and the given and family names can only come from the provider's userinfo response,
        // as its id token carries just sub and email.
        Assert.Equal(("idp", ESsoType.OpenIdConnect, "u-1001", "alice@example.test", "Alice Martin", "Alice", "Martin"),
            (user.AppTenantId, user.SsoType, user.Subject, user.Email, user.Name, user.GivenName, user.FamilyName));
        Assert.False(string.IsNullOrEmpty(user.AccessToken));
        // header.payload.signature, as the provider builds its id token.
        Assert.Equal(3, user.IdToken.Split('.').Length);
        // The provider announces expires_in 3600, so the expiry should fall about an hour from
        // now; the two-minute window absorbs the time the round trip takes.
        Assert.InRange(user.TokenExpiresAt!.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
        // No Forwarded header was sent, so the origin authority is the host's own base URL.
        Assert.Equal(new Uri(_host.BaseUrl), user.OrigineAuthorityUri);
    }

    [Fact]
    public async Task ProviderErrorGives400WithIt()
    {
        var denied = await _host.Client.GetAsync(await AuthorizeAsync("nobody@example.test"));

        Assert.Equal(HttpStatusCode.BadRequest, denied.StatusCode);
        Assert.Contains("access_denied", await denied.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CallbackWithoutCodeGives400()
    {
        // The route names the tenant, but the query has no code.
        var noCode = await _host.Client.GetAsync("sso/oidc/callback/idp?state=abc");

        Assert.Equal(HttpStatusCode.BadRequest, noCode.StatusCode);
        Assert.Contains("Code d'autorisation manquant", await noCode.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task CallbackWithoutTenantIdGives400()
    {
        // The tenant segment is left out of the callback route.
        var noTenant = await _host.Client.GetAsync("sso/oidc/callback?code=abc&state=abc");

        Assert.Equal(HttpStatusCode.BadRequest, noTenant.StatusCode);
        Assert.Contains("AppTenantId manquant", await noTenant.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task UnknownOrReplayedStateNeverReachesTheTokenEndpoint()
    {
        var callbackUrl = await AuthorizeAsync("bob@example.test");
        var query = Query(callbackUrl);

        // The real code with a state the host never issued is refused before the token endpoint is
        // called.
        var unknown = await _host.Client.GetAsync($"sso/oidc/callback/idp?code={query["code"]}&state=forged");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        // The code was not spent: the provider takes it once, and takes it now.
        Assert.Equal(HttpStatusCode.Redirect, (await _host.Client.GetAsync(callbackUrl)).StatusCode);
        // The first callback consumed the state, so the same URL now fails on state rather than
        // reaching the provider, which would also refuse the spent code.
        var replayed = await _host.Client.GetAsync(callbackUrl);
        Assert.Equal(HttpStatusCode.BadRequest, replayed.StatusCode);
        Assert.Contains("State invalide", await replayed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task TokenEndpointRefusalGives502()
    {
        var query = Query(await AuthorizeAsync("alice@example.test"));

        // A valid state with a code the provider never issued: the token endpoint answers
        // invalid_grant with 400, which the host reports as 502 Bad Gateway.
        var callback = await _host.Client.GetAsync($"sso/oidc/callback/idp?code=not-issued&state={query["state"]}");

        Assert.Equal(HttpStatusCode.BadGateway, callback.StatusCode);
    }

    [Fact]
    public async Task HostThatGivesNoRedirectGives500()
    {
        var callbackUrl = await AuthorizeAsync("alice@example.test");
        // With no redirect URL from the host's Auth, the callback fails with 500. The finally
        // block restores /welcome because the fixture, and so Auth, is shared with the other
        // tests.
        _host.Auth.RedirectUrl = null;
        try
        {
            var callback = await _host.Client.GetAsync(callbackUrl);
            Assert.Equal(HttpStatusCode.InternalServerError, callback.StatusCode);
        }
        finally
        {
            _host.Auth.RedirectUrl = "/welcome";
        }
    }

    [Fact]
    public async Task LogoutUrlCarriesTheIdTokenOnlyWhenPosted()
    {
        // A POST with no body, then one whose JSON body is a bare string: the id token to pass as
        // id_token_hint.
        var plain = await _host.Client.PostAsync("sso/logout/idp", null);
        var withToken = await _host.Client.PostAsJsonAsync("sso/logout/idp", "the-id-token");

        var plainUrl = (await plain.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["logoutUrl"];
        Assert.StartsWith(_provider + "/logout?", plainUrl);
        // Exact dictionary equality shows no id_token_hint without a posted token. The tenant sets
        // no PostLogoutRedirectUri, so the host's root is sent.
        Assert.Equal(new Dictionary<string, string> { ["post_logout_redirect_uri"] = _host.BaseUrl, ["client_id"] = "test-client" }, Query(plainUrl));
        var tokenUrl = (await withToken.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["logoutUrl"];
        Assert.Equal("the-id-token", Query(tokenUrl)["id_token_hint"]);
    }
}
