/*
 * Registers the SSO services from in-memory JSON settings and checks the options they produce. The
 * tests cover how each protocol section becomes a tenant, which endpoints and defaults get filled
 * in, that every tenant error is gathered into one InvalidOperationException, that a disabled SSO
 * section builds nothing, and that a discovery failure names its tenant. Every test goes through
 * Register, which resolves the options from a fresh container, so tenant building, validation and
 * discovery all surface through that one call.
 */
using Jalvoto.Core6.Sso.Extensions;
using Jalvoto.Core6.Sso.Options;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Jalvoto.Core6.Sso.Tests;

public class SsoRegistrationTests
{
    /// <summary>
    /// Builds a new container on each call, so no test shares registrations or cached options with
    /// another.
    /// </summary>
    private static SsoOptions Register(string json)
    {
        var services = new ServiceCollection();
        // The user-auth factory returns null because these tests only resolve options and never
        // reach a login.
        services.AddSsoServices(sp => null!, SsoTestHost.Json(json));
        // Reading Value materializes SsoOptions, so the tenants asserted below are exactly what
        // registration built from the JSON.
        return services.BuildServiceProvider().GetRequiredService<IOptions<SsoOptions>>().Value;
    }

    [Fact]
    public void BuildsEachTenantKindFromSettings()
    {
        // Four tenants, one of each kind: explicit endpoints, an authority with only a realm path,
        // an AzureEntraId section and a Saml section. Their index in Tenants follows their order
        // in the JSON array.
        var options = Register("""
            {"Sso":{"DefaultAppTenantId":"explicit","Tenants":[
              {"AppTenantId":"explicit","DisplayName":"Explicit","Hosts":["a.test"],"Metadata":{"ContactEmail":"it@a.test"},
               "OpenIdConnect":{"Authority":"https://idp.test/","ClientId":"c1","ClientSecret":"s1","DiscoveryEnabled":false,
                 "AuthorizationEndpoint":"https://idp.test/auth","TokenEndpoint":"https://idp.test/token","UserInfoEndpoint":"https://idp.test/me"}},
              {"AppTenantId":"keycloak","DisplayName":"Keycloak","Enabled":false,
               "OpenIdConnect":{"Authority":"https://kc.test/realms/r","ClientId":"c2","ClientSecret":"s2","DiscoveryEnabled":false}},
              {"AppTenantId":"azure","DisplayName":"Azure","AutoRedirect":true,
               "AzureEntraId":{"TenantId":"contoso","ClientId":"c3","ClientSecret":"s3","Instance":"China","AdditionalScopes":["User.Read","openid"]}},
              {"AppTenantId":"saml","DisplayName":"SAML",
               "Saml":{"IdentityProviderUrl":"https://saml.test/sso","ServiceProviderEntityId":"urn:sp","AssertionConsumerServiceUrl":"https://sp.test/acs"}}]}}
            """);

        Assert.Equal("explicit", options.DefaultAppTenantId);
        var explicitTenant = Assert.IsType<OpenIdConnectTenantOptions>(options.Tenants[0]);
        // The trailing slash on Authority is dropped. EndSessionEndpoint is still derived from the
        // authority, even though discovery is off and no logout endpoint is given.
        Assert.Equal(("https://idp.test", "https://idp.test/auth", "https://idp.test/token", "https://idp.test/me", "https://idp.test/protocol/openid-connect/logout"),
            (explicitTenant.Authority, explicitTenant.AuthorizationEndpoint, explicitTenant.TokenEndpoint, explicitTenant.UserInfoEndpoint, explicitTenant.EndSessionEndpoint));
        // Values that are absent from the JSON come back as defaults: these three scopes, the code
        // response type, PKCE on and a 30 second timeout.
        Assert.Equal(("c1", "s1", "openid profile email", "code", true, 30), (explicitTenant.ClientId, explicitTenant.ClientSecret, explicitTenant.Scopes, explicitTenant.ResponseType, explicitTenant.UsePkce, explicitTenant.HttpTimeoutSeconds));
        Assert.Equal(("email", "name", "sub", "given_name", "family_name"), (explicitTenant.EmailClaimType, explicitTenant.NameClaimType, explicitTenant.SubjectClaimType, explicitTenant.GivenNameClaimType, explicitTenant.FamilyNameClaimType));
        Assert.Null(explicitTenant.RedirectUri);
        Assert.Equal(["a.test"], explicitTenant.Hosts);
        Assert.Equal("it@a.test", explicitTenant.Metadata["ContactEmail"]);

        var keycloak = Assert.IsType<OpenIdConnectTenantOptions>(options.Tenants[1]);
        Assert.False(keycloak.Enabled);
        // With only authority, client and secret given, each endpoint is the authority plus
        // /protocol/openid-connect/ and then auth, token, userinfo or logout. The tenant is built
        // even though Enabled is false.
        Assert.Equal(("https://kc.test/realms/r/protocol/openid-connect/auth", "https://kc.test/realms/r/protocol/openid-connect/token", "https://kc.test/realms/r/protocol/openid-connect/userinfo", "https://kc.test/realms/r/protocol/openid-connect/logout"),
            (keycloak.AuthorizationEndpoint, keycloak.TokenEndpoint, keycloak.UserInfoEndpoint, keycloak.EndSessionEndpoint));

        // An AzureEntraId section also yields an OpenIdConnectTenantOptions, and discovery comes
        // back off even though the JSON never sets DiscoveryEnabled.
        var azure = Assert.IsType<OpenIdConnectTenantOptions>(options.Tenants[2]);
        Assert.True(azure.AutoRedirect);
        Assert.False(azure.DiscoveryEnabled);
        // Instance "China" selects the chinacloudapi.cn login host. The authority ends in v2.0 and
        // the endpoints sit under oauth2/v2.0 for the given tenant id.
        Assert.Equal(("https://login.chinacloudapi.cn/contoso/v2.0", "https://login.chinacloudapi.cn/contoso/oauth2/v2.0/authorize", "https://login.chinacloudapi.cn/contoso/oauth2/v2.0/token", "https://login.chinacloudapi.cn/contoso/oauth2/v2.0/logout"),
            (azure.Authority, azure.AuthorizationEndpoint, azure.TokenEndpoint, azure.EndSessionEndpoint));
        // AdditionalScopes are appended after the default scopes, and the repeated openid appears
        // only once.
        Assert.Equal("openid profile email User.Read", azure.Scopes);
        Assert.Equal(("c3", "s3", "AzureEntraId"), (azure.ClientId, azure.ClientSecret, azure.Metadata["Provider"]));

        var saml = Assert.IsType<SamlTenantOptions>(options.Tenants[3]);
        Assert.Equal(("https://saml.test/sso", "urn:sp", "https://sp.test/acs"), (saml.IdentityProviderUrl, saml.ServiceProviderEntityId, saml.AssertionConsumerServiceUrl));
    }

    [Fact]
    public void ReportsEveryInvalidTenantInOneException()
    {
        // Six tenants, one valid and five broken in different ways. The test expects a single
        // exception that lists every failure rather than stopping at the first.
        var error = Assert.Throws<InvalidOperationException>(() => Register("""
            {"Sso":{"Tenants":[
              {"AppTenantId":"ok","DisplayName":"Ok","OpenIdConnect":{"Authority":"https://idp.test","ClientId":"c","ClientSecret":"s","DiscoveryEnabled":false}},
              {"DisplayName":"No id","OpenIdConnect":{"Authority":"https://idp.test","ClientId":"c","ClientSecret":"s","DiscoveryEnabled":false}},
              {"AppTenantId":"OK","DisplayName":"Duplicate","OpenIdConnect":{"Authority":"https://idp.test","ClientId":"c","ClientSecret":"s","DiscoveryEnabled":false}},
              {"AppTenantId":"none","DisplayName":"No protocol"},
              {"AppTenantId":"two","DisplayName":"Two protocols","OpenIdConnect":{"Authority":"https://idp.test"},"AzureEntraId":{"TenantId":"t"}},
              {"AppTenantId":"nosecret","DisplayName":"No secret","AzureEntraId":{"TenantId":"t","ClientId":"c"}}]}}
            """));

        Assert.Contains("Tenant '': AppTenantId est requis", error.Message);
        // The duplicate check ignores case: "OK" clashes with the earlier "ok", and only the later
        // entry is reported.
        Assert.Contains("Tenant 'OK': Tenant en double", error.Message);
        Assert.Contains("Tenant 'none': Aucune configuration SSO fournie", error.Message);
        Assert.Contains("Tenant 'two': Double configuration", error.Message);
        Assert.Contains("Tenant 'nosecret': AzureEntraId.ClientSecret est requis", error.Message);
        // The valid tenant must produce no message. This check is case-sensitive, so it does not
        // match the 'OK' duplicate line.
        Assert.DoesNotContain("Tenant 'ok'", error.Message);
    }

    [Fact]
    public void DisabledSsoValidatesAndBuildsNoTenant()
    {
        // This tenant lacks AppTenantId, which fails validation when SSO is enabled. Here it must
        // neither throw nor appear in Tenants.
        var options = Register("""{"Sso":{"Enabled":false,"Tenants":[{"DisplayName":"No id"}]}}""");

        Assert.False(options.Enabled);
        Assert.Empty(options.Tenants);
    }

    [Fact]
    public void DiscoveryThatFailsAtRegistrationNamesTheTenant()
    {
        // The triple-dollar raw string interpolates only triple braces, so the JSON's own braces
        // stay literal. Unlike the other tests, DiscoveryEnabled is not set, and the authority
        // points at a loopback port with no listener; HttpTimeoutSeconds 5 bounds the wait.
        var error = Assert.Throws<InvalidOperationException>(() => Register($$$"""
            {"Sso":{"Tenants":[{"AppTenantId":"unreachable","DisplayName":"Down",
              "OpenIdConnect":{"Authority":"http://127.0.0.1:{{{SsoTestHost.FreePort()}}}","ClientId":"c","ClientSecret":"s","HttpTimeoutSeconds":5}}]}}
            """));

        Assert.Contains("Tenant 'unreachable'", error.Message);
    }
}
