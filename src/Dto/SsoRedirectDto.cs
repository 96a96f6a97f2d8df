namespace Jalvoto.Core6.Sso.Dto;

/// <summary>
/// Redirection vers le fournisseur d'identité pour démarrer une connexion SSO
/// </summary>
public class SsoRedirectDto
{
    public string AppTenantId { get; set; } = string.Empty;

    /// <summary>
    /// URL d'autorisation du fournisseur, avec client_id, redirect_uri, scope, state et PKCE
    /// </summary>
    public string AuthorizationUrl { get; set; } = string.Empty;

    /// <summary>
    /// State aléatoire gardé en cache jusqu'au callback
    /// </summary>
    public string State { get; set; } = string.Empty;
}
