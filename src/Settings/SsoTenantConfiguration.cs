namespace Jalvoto.Core6.Sso.Settings;

/// <summary>
/// Configuration déclarative d'un tenant SSO
/// </summary>
/// <remarks>
/// Exactement une des sections OpenIdConnect, AzureEntraId ou Saml doit être fournie.
/// </remarks>
public class SsoTenantConfiguration
{
    /// <summary>
    /// Identifiant unique du tenant dans l'application
    /// </summary>
    public string AppTenantId { get; set; } = string.Empty;

    /// <summary>
    /// Nom affiché sur la page de connexion
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Active ou désactive ce tenant
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Redirige directement vers le fournisseur sans passer par la page de connexion
    /// </summary>
    public bool AutoRedirect { get; set; }

    /// <summary>
    /// Noms d'hôte associés au tenant (exacts ou "*.domaine")
    /// </summary>
    public List<string> Hosts { get; set; } = new();

    /// <summary>
    /// Métadonnées libres (ex : ContactEmail)
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();

    /// <summary>
    /// Configuration OpenID Connect générique
    /// </summary>
    public OpenIdConnectConfiguration? OpenIdConnect { get; set; }

    /// <summary>
    /// Configuration Azure Entra ID
    /// </summary>
    public AzureEntraIdConfiguration? AzureEntraId { get; set; }

    /// <summary>
    /// Configuration SAML 2.0
    /// </summary>
    public SamlConfiguration? Saml { get; set; }
}
