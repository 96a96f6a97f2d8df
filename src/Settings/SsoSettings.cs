namespace Jalvoto.Core6.Sso.Settings;

/// <summary>
/// Configuration SSO chargée depuis un fichier JSON via <c>Configure&lt;T&gt;()</c>
/// </summary>
/// <remarks>
/// Cette classe est utilisée par <see cref="ConfigurationBootstrapExtensions.AddJalvoto6SsoFromConfiguration"/>
/// pour désérialiser la section de configuration correspondante.
/// Les tenants sont ajoutés au registre lors de l'appel à <c>IHost.InitJalvoto6()</c>.
/// </remarks>
public class SsoSettings
{
    /// <summary>
    /// Active ou désactive tous les SSO de l'application
    /// </summary>
    /// <remarks>
    /// Si false, aucun tenant n'est initialisé et aucun middleware SSO ne se déclenche
    /// </remarks>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Identifiant du tenant par défaut
    /// </summary>
    public string? DefaultAppTenantId { get; set; } = null;

    /// <summary>
    /// Liste des tenants SSO configurés pour cette application
    /// </summary>
    /// <remarks>
    /// Chaque instance doit avoir un unique AppTenantId.
    /// Il est possible de configurer plusieurs tenants du même type (ex: plusieurs Azure AD).
    /// </remarks>
    public List<SsoTenantConfiguration> Tenants { get; set; } = new();
}
