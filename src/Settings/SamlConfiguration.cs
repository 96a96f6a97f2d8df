namespace Jalvoto.Core6.Sso.Settings;

/// <summary>
/// Configuration pour un fournisseur d'identité SAML 2.0
/// </summary>
public class SamlConfiguration
{
    /// <summary>
    /// URL SSO du fournisseur d'identité
    /// </summary>
    public string IdentityProviderUrl { get; set; } = string.Empty;

    /// <summary>
    /// Entity ID de cette application (Service Provider)
    /// </summary>
    public string ServiceProviderEntityId { get; set; } = string.Empty;

    /// <summary>
    /// URL de l'Assertion Consumer Service de cette application
    /// </summary>
    public string AssertionConsumerServiceUrl { get; set; } = string.Empty;

    /// <summary>
    /// URL de Single Logout (optionnel)
    /// </summary>
    public string? SingleLogoutServiceUrl { get; set; }

    /// <summary>
    /// Certificats de signature et de chiffrement (optionnels)
    /// </summary>
    public string? SigningCertificate { get; set; }

    public string? EncryptionCertificate { get; set; }

    /// <summary>
    /// Noms des attributs lus dans l'assertion
    /// </summary>
    public string? EmailAttributeName { get; set; }

    public string? NameAttributeName { get; set; }

    public string? SignatureAlgorithm { get; set; }
}
