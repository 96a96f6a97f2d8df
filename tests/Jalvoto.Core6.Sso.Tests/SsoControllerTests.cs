/*
 * Exercises the SSO controllers on a host whose tenants never contact an identity provider.
 * Discovery is off, so endpoints are explicit or built from the Keycloak convention, and each test
 * only reads the redirect Location or the JSON the host returns. TenantsFixture declares six
 * tenants covering explicit settings, a wildcard host, no host, a disabled tenant, Azure Entra ID
 * and SAML; Oidc builds the JSON for a plain OIDC tenant. SendAsync and LocationAsync let a test
 * set the Host and Forwarded headers, which drive tenant resolution and the origin used in
 * redirect URIs. A few tests start their own hosts for configurations the shared one cannot show.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvoto.Core6.Sso.Tests;

/// <summary>A host whose tenants need no identity provider: explicit endpoints or the Keycloak convention.</summary>
public sealed class TenantsFixture : IAsyncLifetime
{
    public SsoTestHost Host { get; private set; } = null!;

    public static string Oidc(string id, string more = "") =>
        $$$"""{"AppTenantId":"{{{id}}}","DisplayName":"Tenant {{{id}}}",{{{more}}}"OpenIdConnect":{"Authority":"https://idp.test/{{{id}}}","ClientId":"client-{{{id}}}","ClientSecret":"s","DiscoveryEnabled":false}}""";

    /// <summary>
    /// t1 sets every endpoint, RedirectUri, PostLogoutRedirectUri, a narrower scope and UsePkce
    /// false. The other OIDC tenants keep the defaults, so their endpoints follow the Keycloak
    /// convention.
    /// </summary>
    public async Task InitializeAsync() => Host = await SsoTestHost.StartAsync($$$"""
        {"Sso":{"Tenants":[
          {"AppTenantId":"t1","DisplayName":"Tenant t1","AutoRedirect":true,"Hosts":["login.acme.test"],"Metadata":{"ContactEmail":"it@acme.test"},
           "OpenIdConnect":{"Authority":"https://idp.test/t1","ClientId":"client-t1","ClientSecret":"s","DiscoveryEnabled":false,"Scopes":"openid email",
             "AuthorizationEndpoint":"https://idp.test/t1/auth","TokenEndpoint":"https://idp.test/t1/token","UserInfoEndpoint":"https://idp.test/t1/me",
             "RedirectUri":"https://app.test/callback","PostLogoutRedirectUri":"https://app.test/bye","UsePkce":false}},
          {{{Oidc("t2", "\"Hosts\":[\"*.beta.test\"],")}}},
          {{{Oidc("t3")}}},
          {{{Oidc("off", "\"Enabled\":false,\"Hosts\":[\"off.test\"],")}}},
          {"AppTenantId":"az","DisplayName":"Azure","AzureEntraId":{"TenantId":"contoso","ClientId":"c","ClientSecret":"s"}},
          {"AppTenantId":"s1","DisplayName":"SAML","Saml":{"IdentityProviderUrl":"https://saml.test/sso","ServiceProviderEntityId":"urn:sp","AssertionConsumerServiceUrl":"https://app.test/acs"}}]}}
        """);

    public Task DisposeAsync() => Host.DisposeAsync().AsTask();
}

public class SsoControllerTests(TenantsFixture fixture) : IClassFixture<TenantsFixture>
{
    private readonly SsoTestHost _host = fixture.Host;

    private static async Task<HttpResponseMessage> SendAsync(SsoTestHost host, string url, string? hostHeader = null, string? forwarded = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // A null Host header leaves the default, the host taken from the request URI.
        request.Headers.Host = hostHeader;
        if (forwarded != null)
            request.Headers.Add("Forwarded", forwarded);
        return await host.Client.SendAsync(request);
    }

    private static async Task<string> LocationAsync(SsoTestHost host, string url, string? hostHeader = null, string? forwarded = null) =>
        (await SendAsync(host, url, hostHeader, forwarded)).Headers.Location!.ToString();

    [Fact]
    public async Task TenantsListsEveryTenantWithItsType()
    {
        // Tenants come back in configuration order, the disabled one included. ssoType is 1 for
        // both OIDC and Azure Entra ID and 2 for SAML, and no default tenant is configured.
        var tenants = await _host.GetJsonAsync("sso/tenants");

        Assert.True(tenants["enabled"]!.GetValue<bool>());
        Assert.Null(tenants["defaultAppTenantId"]);
        Assert.Equal(["t1:1:True", "t2:1:True", "t3:1:True", "off:1:False", "az:1:True", "s1:2:True"],
            tenants["tenants"]!.AsArray().Select(t => $"{t!["appTenantId"]}:{t["ssoType"]}:{t["enabled"]!.GetValue<bool>()}"));
    }

    [Fact]
    public async Task ConfigGivesAnAuthenticationUrlOnlyWithAutoRedirect()
    {
        var auto = await _host.GetJsonAsync("sso/config/t1?returnUrl=/home");
        var manual = await _host.GetJsonAsync("sso/config/t2");
        var unknown = await _host.GetJsonAsync("sso/config/nope");

        // This uses t1's explicit authorization endpoint, its configured RedirectUri
        // percent-encoded, and the scope with its space as %20. State is generated, so only the
        // prefix is compared.
        Assert.StartsWith("https://idp.test/t1/auth?client_id=client-t1&redirect_uri=https%3A%2F%2Fapp.test%2Fcallback&response_type=code&scope=openid%20email&state=", auto["authenticationUrl"]!.ToString());
        // t1 sets UsePkce false, so no challenge is sent.
        Assert.DoesNotContain("code_challenge", auto["authenticationUrl"]!.ToString());
        Assert.True(manual["enabled"]!.GetValue<bool>());
        // t2 has no AutoRedirect, so no URL is built for it.
        Assert.Null(manual["authenticationUrl"]);
        // An unknown id gives enabled false and echoes the id back.
        Assert.False(unknown["enabled"]!.GetValue<bool>());
        Assert.Equal("nope", unknown["appTenantId"]!.ToString());
    }

    [Fact]
    public async Task SignInPicksTheTenantFromTheHost()
    {
        // Host matching ignores case and the port: Login.Acme.test:8080 picks t1's
        // login.acme.test.
        Assert.StartsWith("https://idp.test/t1/auth?", await LocationAsync(_host, "sso/signin", "Login.Acme.test:8080"));
        // *.beta.test matches x.beta.test. t3 lists no hosts yet is picked for t3.apps.test.
        // Without explicit endpoints, both use {Authority}/protocol/openid-connect/auth.
        Assert.StartsWith("https://idp.test/t2/protocol/openid-connect/auth?", await LocationAsync(_host, "sso/signin", "x.beta.test"));
        Assert.StartsWith("https://idp.test/t3/protocol/openid-connect/auth?", await LocationAsync(_host, "sso/signin", "t3.apps.test"));
        // An unknown id falls back to the host.
        Assert.StartsWith("https://idp.test/t2/", await LocationAsync(_host, "sso/signin/nope", "x.beta.test"));

        // A disabled tenant is never picked, by host or by id, a wildcard takes whole labels only,
        // and nothing else resolves here.
        foreach (var (url, host) in new[] { ("sso/signin", "off.test"), ("sso/signin/off", "127.0.0.1"), ("sso/signin", "xbeta.test") })
        {
            // Each case must fail on resolution rather than fall back: this host has no default
            // tenant and several enabled ones.
            var refused = await SendAsync(_host, url, host);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Impossible de résoudre le tenant", await refused.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task SignInFallsBackToTheDefaultThenToTheSingleEnabledTenant()
    {
        // A host match comes first (a.test picks t1), then DefaultAppTenantId for an unmatched
        // host, and sso/tenants echoes the default.
        await using (var withDefault = await SsoTestHost.StartAsync($$$"""{"Sso":{"DefaultAppTenantId":"t2","Tenants":[{{{TenantsFixture.Oidc("t1", "\"Hosts\":[\"a.test\"],")}}},{{{TenantsFixture.Oidc("t2")}}}]}}"""))
        {
            Assert.StartsWith("https://idp.test/t1/", await LocationAsync(withDefault, "sso/signin", "a.test"));
            Assert.StartsWith("https://idp.test/t2/", await LocationAsync(withDefault, "sso/signin", "other.test"));
            Assert.Equal("t2", (await withDefault.GetJsonAsync("sso/tenants"))["defaultAppTenantId"]!.ToString());
        }
        // With no default, the only enabled tenant is picked for any host; the disabled one does
        // not count.
        await using (var single = await SsoTestHost.StartAsync($$$"""{"Sso":{"Tenants":[{{{TenantsFixture.Oidc("off", "\"Enabled\":false,")}}},{{{TenantsFixture.Oidc("t1")}}}]}}"""))
        {
            Assert.StartsWith("https://idp.test/t1/", await LocationAsync(single, "sso/signin", "other.test"));
        }
    }

    [Fact]
    public async Task ForwardedHeaderSetsTheOriginAuthority()
    {
        var location = await LocationAsync(_host, "sso/signin", forwarded: "proto=https;host=sso.beta.test:8443");

        Assert.StartsWith("https://idp.test/t2/", location);
        Assert.Equal("https://sso.beta.test:8443/sso/oidc/callback/t2", RedirectUri(location));

        // Two proxies: the first element is read. A proto= alone brings its scheme's default port,
        // and a quoted host keeps its port.
        Assert.Equal("https://sso.beta.test/sso/oidc/callback/t2", RedirectUri(await LocationAsync(_host, "sso/signin", forwarded: "for=192.0.2.1;proto=https;host=sso.beta.test, for=10.0.0.1;proto=http;host=proxy.test")));
        // Only proto is forwarded, so the Host header x.beta.test is kept and shown with no port.
        Assert.Equal("https://x.beta.test/sso/oidc/callback/t2", RedirectUri(await LocationAsync(_host, "sso/signin", "x.beta.test", "proto=https")));
        Assert.Equal("https://sso.beta.test:8443/sso/oidc/callback/t2", RedirectUri(await LocationAsync(_host, "sso/signin", forwarded: "proto=https;host=\"sso.beta.test:8443\"")));

        // From a caller that is not a known proxy, the header is ignored.
        await using var noProxy = await SsoTestHost.StartAsync($$$"""{"Sso":{"Tenants":[{{{TenantsFixture.Oidc("t1")}}}]}}""",
            services: s => s.Configure<ForwardedHeadersOptions>(o => { o.KnownProxies.Clear(); o.KnownIPNetworks.Clear(); }));
        Assert.Equal(noProxy.BaseUrl + "/sso/oidc/callback/t1", RedirectUri(await LocationAsync(noProxy, "sso/signin", forwarded: "proto=https;host=sso.beta.test")));
    }

    private static string RedirectUri(string location) => QueryHelpers.ParseQuery(new Uri(location).Query)["redirect_uri"]!;

    [Fact]
    public async Task DiscoveryDocumentDescribesThisService()
    {
        // A tenant's document and the generic one share the issuer, {base}/sso; only the endpoints
        // carry the tenant id.
        var tenant = await _host.GetJsonAsync("sso/t1/.well-known/openid-configuration");
        var generic = await _host.GetJsonAsync("sso/.well-known/openid-configuration");

        var sso = _host.BaseUrl + "/sso";
        Assert.Equal((sso, sso + "/signin/t1", sso + "/logout/t1", sso + "/oidc/callback/t1"),
            (tenant["issuer"]!.ToString(), tenant["authorization_endpoint"]!.ToString(), tenant["end_session_endpoint"]!.ToString(), tenant["redirect_uris"]![0]!.ToString()));
        Assert.Equal((sso, sso + "/signin", sso + "/logout", sso + "/oidc/callback"),
            (generic["issuer"]!.ToString(), generic["authorization_endpoint"]!.ToString(), generic["end_session_endpoint"]!.ToString(), generic["redirect_uris"]![0]!.ToString()));
        // The advertised sign-in endpoint leads to the tenant's provider.
        Assert.StartsWith("https://idp.test/t1/auth?", await LocationAsync(_host, tenant["authorization_endpoint"]!.ToString()));
    }

    [Fact]
    public async Task MetadataDescribesAnOidcTenant()
    {
        var configured = await _host.GetJsonAsync("sso/metadata/t1");
        var defaults = await _host.GetJsonAsync("sso/metadata/t2");

        // t1's metadata reflects its settings: its RedirectUri and PostLogoutRedirectUri, its
        // scope, requirePkce false, and its ContactEmail metadata entry as a contact.
        Assert.Equal(("client-t1", "Tenant t1", "https://app.test/callback", "https://app.test/bye", "openid email", false),
            (configured["clientId"]!.ToString(), configured["clientName"]!.ToString(), configured["redirectUris"]![0]!.ToString(), configured["postLogoutRedirectUris"]![0]!.ToString(), configured["scope"]!.ToString(), configured["requirePkce"]!.GetValue<bool>()));
        Assert.Equal("it@acme.test", configured["contacts"]![0]!.ToString());
        // claims maps each claim to the tenant's claim type, here the default given_name.
        Assert.Equal("given_name", configured["claims"]!["given_name"]!.ToString());
        // t2 sets none of these, so the callback on this host, the host's root, the default scopes
        // and PKCE apply; with no ContactEmail, contacts is empty.
        Assert.Equal((_host.BaseUrl + "/sso/oidc/callback/t2", _host.BaseUrl, "openid profile email", true, 0),
            (defaults["redirectUris"]![0]!.ToString(), defaults["postLogoutRedirectUris"]![0]!.ToString(), defaults["scope"]!.ToString(), defaults["requirePkce"]!.GetValue<bool>(), defaults["contacts"]!.AsArray().Count));
        // A SAML tenant has no OIDC metadata, so the request gives 400.
        await _host.GetJsonAsync("sso/metadata/s1", HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task SamlEndpointsReportWhatWasPosted()
    {
        // The ACS and SLS endpoints only report the tenant and which SAML fields arrived; the
        // posted payload is not checked here.
        var acs = await _host.Client.PostAsync("sso/saml/acs/s1", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "PHNhbWw+", ["RelayState"] = "/home" }));
        var sls = await _host.Client.PostAsync("sso/saml/sls/s1", new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLRequest"] = "PHNhbWw+" }));

        var acsBody = JsonNode.Parse(await acs.Content.ReadAsStringAsync())!;
        Assert.Equal(("s1", true), (acsBody["appTenantId"]!.ToString(), acsBody["hasSamlResponse"]!.GetValue<bool>()));
        var slsBody = JsonNode.Parse(await sls.Content.ReadAsStringAsync())!;
        // Only SAMLRequest was posted to SLS, so hasSamlResponse is false.
        Assert.Equal(("s1", true, false), (slsBody["appTenantId"]!.ToString(), slsBody["hasSamlRequest"]!.GetValue<bool>(), slsBody["hasSamlResponse"]!.GetValue<bool>()));
    }

    [Fact]
    public async Task SamlTenantHasNoProviderWhileOidcTenantsSignIn()
    {
        // The SAML tenant has no sign-in provider and is refused with 400, while the Azure Entra
        // ID tenant is sent to the Microsoft identity platform v2.0 authorize endpoint for its
        // TenantId, contoso.
        var saml = await _host.Client.GetAsync("sso/signin/s1");
        var oidc = await _host.Client.GetAsync("sso/signin/az");

        Assert.Equal(HttpStatusCode.BadRequest, saml.StatusCode);
        Assert.Contains("Aucun provider SSO configuré pour le tenant 's1'", await saml.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, oidc.StatusCode);
        Assert.StartsWith("https://login.microsoftonline.com/contoso/oauth2/v2.0/authorize?", oidc.Headers.Location!.ToString());
    }
}
