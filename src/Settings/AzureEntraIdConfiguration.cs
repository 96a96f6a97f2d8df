using Jalvoto.Core6.Abstractions.Security;

namespace Jalvoto.Core6.Sso.Settings;

/// <summary>
/// Configuration spécifique pour Azure Entra ID (Microsoft Identity Platform)
/// </summary>
/// <remarks>
/// Cette classe simplifie la configuration pour Azure Entra ID en évitant à l'utilisateur
/// de construire manuellement les URLs Authority et les options de configuration.
/// </remarks>
public class AzureEntraIdConfiguration
{
    /// <summary>
    /// Identifiant du tenant Azure (locataire Microsoft)
    /// </summary>
    /// <example>contoso.onmicrosoft.com ou 12345678-1234-1234-1234-123456789012</example>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>
    /// Identifiant unique de l'application dans Azure Entra ID
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    /// <summary>
    /// Secret client pour l'authentification de l'application
    /// </summary>
    /// <remarks>
    /// Marqué [Encrypted] pour chiffrement automatique dans la configuration
    /// </remarks>
    [Encrypted]
    public string ClientSecret { get; set; } = string.Empty;

    /// <summary>
    /// Instance cloud Azure (Global, China, Germany, USGovernment)
    /// </summary>
    /// <remarks>
    /// Généralement "Global" pour les clouds publics commerciaux.
    /// Seuls les organisations gouvernementales utilisent les clouds dédiés.
    /// </remarks>
    public AzureCloudInstance Instance { get; set; }

    /// <summary>
    /// Scopes additionnels à demander (optionnel)
    /// </summary>
    /// <remarks>
    /// Scopes de base toujours inclus : openid, profile, email.
    /// Ajoutez des scopes spécifiques selon vos besoins :
    /// - Microsoft Graph : User.Read, Mail.Read, Calendars.Read, etc.
    /// - Custom API : api://your-api/.default
    /// </remarks>
    public List<string> AdditionalScopes { get; set; } = new();

    /// <summary>
    /// URL de redirection après authentification (callback)
    /// </summary>
    /// <example>https://myapp.example/Account/Login</example>
    public string RedirectUri { get; set; }

    /// <summary>
    /// URL de redirection après déconnexion (optionnel)
    /// </summary>
    public string PostLogoutRedirectUri { get; set; }

    /// <summary>
    /// Active le PKCE (Proof Key for Code Exchange) pour renforcer la sécurité
    /// </summary>
    /// <remarks>
    /// Recommandé pour toutes les applications publiques et mobiles.
    /// Protège contre les attaques par interception de code d'autorisation.
    /// </remarks>
    public bool UsePkce { get; set; } = true;

    /// <summary>
    /// Timeout HTTP en secondes pour les appels vers Azure Entra ID
    /// </summary>
    public int HttpTimeoutSeconds { get; set; } = 30;
}
