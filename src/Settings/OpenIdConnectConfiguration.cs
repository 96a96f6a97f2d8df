using Jalvoto.Core6.Abstractions.Security;

namespace Jalvoto.Core6.Sso.Settings;

/// <summary>
/// Configuration pour un fournisseur OpenID Connect générique
/// </summary>
/// <remarks>
/// Les endpoints sont lus depuis le document de découverte, sinon pris tels que configurés,
/// sinon construits selon la convention Keycloak ({Authority}/protocol/openid-connect/...).
/// </remarks>
public class OpenIdConnectConfiguration
{
    /// <summary>
    /// URL de l'autorité (émetteur) du fournisseur
    /// </summary>
    public string Authority { get; set; } = string.Empty;

    /// <summary>
    /// Identifiant du client auprès du fournisseur
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Secret client pour l'authentification de l'application
    /// </summary>
    [Encrypted]
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Charge les endpoints depuis {Authority}/.well-known/openid-configuration au démarrage
    /// </summary>
    public bool DiscoveryEnabled { get; set; } = true;

    /// <summary>
    /// Endpoints explicites, utilisés quand la découverte est désactivée
    /// </summary>
    public string? AuthorizationEndpoint { get; set; }

    public string? TokenEndpoint { get; set; }

    public string? UserInfoEndpoint { get; set; }

    public string? EndSessionEndpoint { get; set; }

    /// <summary>
    /// URL de redirection après authentification (callback)
    /// </summary>
    public string? RedirectUri { get; set; }

    /// <summary>
    /// URL de redirection après déconnexion (optionnel)
    /// </summary>
    public string? PostLogoutRedirectUri { get; set; }

    /// <summary>
    /// Scopes demandés, séparés par des espaces
    /// </summary>
    public string Scopes { get; set; } = "openid profile email";

    public string ResponseType { get; set; } = "code";

    /// <summary>
    /// Noms des claims lus dans la réponse userinfo
    /// </summary>
    public string EmailClaimType { get; set; } = "email";

    public string NameClaimType { get; set; } = "name";

    public string SubjectClaimType { get; set; } = "sub";

    public string GivenNameClaimType { get; set; } = "given_name";

    public string FamilyNameClaimType { get; set; } = "family_name";

    /// <summary>
    /// Active le PKCE (Proof Key for Code Exchange)
    /// </summary>
    public bool UsePkce { get; set; } = true;

    /// <summary>
    /// Timeout HTTP en secondes pour les appels vers le fournisseur
    /// </summary>
    public int HttpTimeoutSeconds { get; set; } = 30;
}
