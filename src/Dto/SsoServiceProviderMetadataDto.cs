using System.Collections.Generic;
namespace Jalvoto.Core6.Sso.Dto;

/// <summary>
/// Métadonnées d'un fournisseur de services (Service Provider)
/// pour la configuration d'un tenant SSO
/// </summary>
public class SsoServiceProviderMetadataDto
{
    /// <summary>
    /// Identifiant unique du client (Client ID)
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Nom du fournisseur de services
    /// </summary>
    public string ClientName { get; set; } = string.Empty;

    /// <summary>
    /// Liste des URIs de redirection autorisées (Callback URLs)
    /// </summary>
    public List<string> RedirectUris { get; set; } = new();

    /// <summary>
    /// Liste des URIs de redirection après déconnexion (Post Logout Redirect URIs)
    /// </summary>
    public List<string> PostLogoutRedirectUris { get; set; } = new();

    /// <summary>
    /// Type d'application : web, native, spa
    /// </summary>
    public string ApplicationType { get; set; } = "web";

    /// <summary>
    /// Types de flux d'autorisation autorisés
    /// </summary>
    public List<string> GrantTypes { get; set; } = new() { "authorization_code" };

    /// <summary>
    /// Types de réponses autorisées
    /// </summary>
    public List<string> ResponseTypes { get; set; } = new() { "code" };

    /// <summary>
    /// Scopes autorisés (openid, profile, email, etc.)
    /// </summary>
    public string Scope { get; set; } = "openid profile email";

    /// <summary>
    /// Type d'authentification du client (client_secret_post, client_secret_basic)
    /// </summary>
    public string TokenEndpointAuthMethod { get; set; } = "client_secret_post";

    /// <summary>
    /// Indique si PKCE (Proof Key for Code Exchange) est requis
    /// </summary>
    public bool RequirePkce { get; set; } = true;

    /// <summary>
    /// Claims personnalisées demandées
    /// </summary>
    public Dictionary<string, string> Claims { get; set; } = new();

    /// <summary>
    /// Informations de contact
    /// </summary>
    public List<string> Contacts { get; set; } = new();

    /// <summary>
    /// URI de métadonnées du fournisseur d'identité
    /// </summary>
    public string MetadataUri { get; set; } = string.Empty;

    /// <summary>
    /// URI d'émetteur (Issuer)
    /// </summary>
    public string Issuer { get; set; } = string.Empty;
}
