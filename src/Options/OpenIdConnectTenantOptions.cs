using System.Collections.Generic;
using Jalvoto.Core6.Sso.Abstractions;

namespace Jalvoto.Core6.Sso.Options;

/// <summary>
/// Options résolues d'un tenant OpenID Connect (générique ou Azure Entra ID)
/// </summary>
public class OpenIdConnectTenantOptions : ITenantOptions
{
    public string AppTenantId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool AutoRedirect { get; set; }
    public List<string> Hosts { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();

    public string Authority { get; set; } = string.Empty;
    public bool DiscoveryEnabled { get; set; }

    /// <summary>
    /// Endpoints résolus (discovery, valeurs explicites ou convention)
    /// </summary>
    public string AuthorizationEndpoint { get; set; } = string.Empty;
    public string TokenEndpoint { get; set; } = string.Empty;
    public string UserInfoEndpoint { get; set; } = string.Empty;
    public string EndSessionEndpoint { get; set; } = string.Empty;

    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Null : le callback et la racine de ce service sont utilisés
    /// </summary>
    public string? RedirectUri { get; set; }
    public string? PostLogoutRedirectUri { get; set; }

    public string Scopes { get; set; } = string.Empty;
    public string ResponseType { get; set; } = string.Empty;
    public string EmailClaimType { get; set; } = string.Empty;
    public string NameClaimType { get; set; } = string.Empty;
    public string SubjectClaimType { get; set; } = string.Empty;
    public string GivenNameClaimType { get; set; } = string.Empty;
    public string FamilyNameClaimType { get; set; } = string.Empty;
    public bool UsePkce { get; set; }
    public int HttpTimeoutSeconds { get; set; }
}
