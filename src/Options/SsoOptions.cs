using System.Collections.Generic;
using Jalvoto.Core6.Sso.Abstractions;

namespace Jalvoto.Core6.Sso.Options;

/// <summary>
/// Options de configuration pour le module SSO
/// </summary>
public class SsoOptions
{
    /// <summary>
    /// Configuration pour chaque tenant
    /// </summary>
    public List<ITenantOptions> Tenants { get; set; } = new();

    /// <summary>
    /// Activer/désactiver le SSO globalement
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Tenant par défaut à utiliser si aucun n'est spécifié
    /// </summary>
    public string? DefaultAppTenantId { get; set; }
}
