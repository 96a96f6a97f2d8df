using System;
using System.Linq;
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Dto;
using Jalvoto.Core6.Sso.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Jalvoto.Core6.Sso.Services;

/// <summary>
/// Résolveur de tenant SSO.
/// Gère la résolution du tenant depuis le host ou la configuration.
/// </summary>
public class TenantResolver(IOptions<SsoOptions> options, ILogger<TenantResolver> logger) : ITenantResolver
{
  private readonly SsoOptions _options = options.Value;
  private readonly ILogger<TenantResolver> _logger = logger;

  /// <summary>
  /// Obtient la liste des tenants SSO disponibles.
  /// </summary>
  public SsoTenantsDto GetAvailableTenants()
  {
    _logger.LogDebug("Récupération de la liste des tenants SSO disponibles");

    return new SsoTenantsDto
    {
      Enabled = _options.Enabled,
      DefaultAppTenantId = _options.DefaultAppTenantId,
      Tenants = _options.Tenants
          .Select(t => new SsoTenantInfoDto
          {
            AppTenantId = t.AppTenantId,
            DisplayName = t.DisplayName,
            SsoType = GetSsoType(t),
            Enabled = t.Enabled
          })
          .ToList()
    };
  }

  /// <summary>
  /// Résout le tenant à utiliser selon les règles de priorité :
  /// 1. AppTenantId explicite (si fourni)
  /// 2. Résolution depuis le host
  /// 3. Tenant par défaut configuré
  /// 4. Premier tenant actif
  /// </summary>
  public ITenantOptions ResolveTenant(string? explicitAppTenantId = null, string? hostName = null)
  {
    // Priorité 1 : AppTenantId explicite
    if (!string.IsNullOrEmpty(explicitAppTenantId))
    {
      // FindTenant skips disabled tenants, so the explicit id of a disabled tenant falls through
      // to host resolution instead of failing here.
      ITenantOptions? tenant = FindTenant(explicitAppTenantId);
      if (tenant != null)
      {
        _logger.LogDebug("AppTenantId explicite utilisé : {AppTenantId}", tenant.AppTenantId);
        return tenant;
      }

      _logger.LogWarning("AppTenantId explicite '{AppTenantId}' non trouvé ou désactivé, tentative de résolution par host", explicitAppTenantId);
    }

    // Priorité 2 : Résolution depuis le host
    if (!string.IsNullOrEmpty(hostName))
    {
      // Host matching comes before the default, so a mapped host overrides DefaultAppTenantId.
      ITenantOptions? tenant = ResolveFromHost(hostName);
      if (tenant != null)
      {
        _logger.LogInformation("Tenant résolu depuis le host {Host} : {AppTenantId}", hostName, tenant.AppTenantId);
        return tenant;
      }

      _logger.LogDebug("Aucun mapping trouvé pour le host {Host}", hostName);
    }

    // Priorité 3 : Tenant par défaut configuré
    ITenantOptions? defaultTenant = GetDefaultTenant();
    if (defaultTenant != null)
    {
      _logger.LogDebug("Utilisation du tenant par défaut : {AppTenantId}", defaultTenant.AppTenantId);
      return defaultTenant;
    }

    // Reached only when the explicit id, the host and the default all fail. A null input shows as
    // empty quotes in the message.
    throw new InvalidOperationException(
        $"Impossible de résoudre le tenant : AppTenantId '{explicitAppTenantId}' invalide, " +
        $"aucun mapping host trouvé pour '{hostName}' et aucun tenant par défaut configuré");
  }

  /// <summary>
  /// Vérifie si un tenant existe et est actif.
  /// </summary>
  public bool TenantExists(string appTenantId)
  {
    return FindTenant(appTenantId) != null;
  }

  /// <summary>
  /// Obtient le tenant par défaut.
  /// </summary>
  public ITenantOptions? GetDefaultTenant()
  {
    // Si un tenant par défaut est configuré
    if (!string.IsNullOrEmpty(_options.DefaultAppTenantId))
    {
      // When a default id is configured but is missing or disabled, this returns null and does not
      // fall back to the single-enabled-tenant rule.
      return FindTenant(_options.DefaultAppTenantId);
    }

    // Sinon, prendre le tenant activé s'il n'y en a qu'un seul
    var enabledTenants = _options.Tenants.Where(t => t.Enabled).ToList();
    // With two or more enabled tenants and no configured default, no tenant is chosen and null is
    // returned.
    if (enabledTenants.Count == 1)
    {
      _logger.LogDebug("Un seul tenant actif détecté, utilisé comme défaut : {AppTenantId}", enabledTenants[0].AppTenantId);
      return enabledTenants[0];
    }

    return null;
  }

  /// <summary>
  /// Trouve un tenant par son AppTenantId.
  /// </summary>
  private ITenantOptions? FindTenant(string? appTenantId)
  {
    // Matching ignores case, and the first match in configuration order wins for duplicate ids. A
    // null id never matches, so it yields null.
    return _options.Tenants.FirstOrDefault(t =>
        t.AppTenantId.Equals(appTenantId, StringComparison.OrdinalIgnoreCase) && t.Enabled);
  }

  /// <summary>
  /// Résout le tenant depuis le nom d'hôte.
  /// </summary>
  private ITenantOptions? ResolveFromHost(string hostName)
  {
    // Normaliser le host (enlever le port si présent)
    string normalizedHost = NormalizeHost(hostName);

    // Parcourir tous les tenants activés
    foreach (var tenant in _options.Tenants.Where(t => t.Enabled))
    {
      // Tenants and their hosts are checked in configuration order, and the first exact or
      // wildcard match wins. An earlier wildcard can therefore take a host that a later tenant
      // lists exactly.
      foreach (string tenantHost in tenant.Hosts)
      {
        string normalizedTenantHost = NormalizeHost(tenantHost);

        // Correspondance exacte
        if (normalizedHost.Equals(normalizedTenantHost, StringComparison.OrdinalIgnoreCase))
        {
          _logger.LogDebug("Mapping exact trouvé : {Host} → {AppTenantId}", normalizedHost, tenant.AppTenantId);
          return tenant;
        }

        // Correspondance par wildcard
        if (normalizedTenantHost.StartsWith("*."))
        {
          // "*.example.com" becomes "example.com". The suffix test, on whole labels, then accepts
          // "shop.example.com" and also the bare "example.com", but not "myexample.com".
          string wildcardDomain = normalizedTenantHost[2..]; // Enlever "*."
          if (("." + normalizedHost).EndsWith("." + wildcardDomain, StringComparison.OrdinalIgnoreCase))
          {
            _logger.LogDebug("Mapping wildcard trouvé : {Host} → {AppTenantId}", normalizedHost, tenant.AppTenantId);
            return tenant;
          }
        }
      }
    }

    // Dernière tentative : essayer de détecter depuis le sous-domaine
    string? subdomain = ExtractSubdomain(normalizedHost);
    // Runs only when no configured host matched. For "acme.app.example.com", "acme" is looked up
    // as a tenant id and must be enabled.
    if (!string.IsNullOrEmpty(subdomain))
    {
      ITenantOptions? tenantBySubdomain = FindTenant(subdomain);
      if (tenantBySubdomain != null)
      {
        _logger.LogInformation("Tenant détecté automatiquement depuis le sous-domaine : {AppTenantId}", tenantBySubdomain.AppTenantId);
        return tenantBySubdomain;
      }
    }

    return null;
  }

  /// <summary>
  /// Normalise le nom d'hôte (enlève le port).
  /// </summary>
  private string NormalizeHost(string hostName)
  {
    // Enlever le port s'il est présent
    int portIndex = hostName.IndexOf(':');
    // Only a colon after the first character counts as a port separator. For example,
    // "Acme.Example.com:8443" becomes "acme.example.com".
    if (portIndex > 0)
    {
      hostName = hostName[..portIndex];
    }

    return hostName.ToLowerInvariant();
  }

  /// <summary>
  /// Extrait le sous-domaine du nom d'hôte.
  /// </summary>
  private string? ExtractSubdomain(string hostName)
  {
    var parts = hostName.Split('.');
    // At least three labels are needed, so "example.com" gives no subdomain while
    // "a.b.example.com" gives "a".
    if (parts.Length >= 3)
    {
      return parts[0];
    }

    return null;
  }

  /// <summary>
  /// Retourne le nom du type SSO pour un tenant.
  /// </summary>
  private ESsoType GetSsoType(ITenantOptions tenantOptions)
  {
    // An unknown options type throws here, which makes the whole tenant listing fail.
    return tenantOptions switch
    {
      OpenIdConnectTenantOptions => ESsoType.OpenIdConnect,
      SamlTenantOptions => ESsoType.Saml,
      _ => throw new NotSupportedException($"Type de tenant SSO non supporté : {tenantOptions.GetType().Name}")
    };
  }
}
