/*
 * Builds one SSO provider per enabled tenant at construction time, then serves those providers by
 * tenant id. The constructor reads the options once and calls InitializeProviders, which walks the
 * configured tenants, creates a provider for each through CreateProvider according to its options
 * type, and stores it in a case-insensitive dictionary. A failure for one tenant is logged and
 * collected, and the loop moves on to the next tenant. GetProvider only reads that dictionary, so
 * configuration changes have no effect on an existing instance, and the two invalidate methods
 * only log a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Options;
using Jalvoto.Core6.Sso.Providers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Jalvoto.Core6.Sso.Services;

/// <summary>
/// Factory pour créer et gérer les providers SSO.
/// Effectue une initialisation immédiate au démarrage de l'application.
/// </summary>
public class SsoProviderFactory : ISsoProviderFactory
{
  private readonly SsoOptions _options;
  private readonly ILogger<SsoProviderFactory> _logger;
  /// <summary>
  /// Keys use OrdinalIgnoreCase, so "Acme" and "acme" resolve to the same entry.
  /// </summary>
  private readonly Dictionary<string, ISsoProvider> _providers = new(StringComparer.OrdinalIgnoreCase);

  public SsoProviderFactory(
    IOptions<SsoOptions> options,
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    IMemoryCache memoryCache,
    ILoggerFactory loggerFactory)
  {
    _options = options.Value;
    _logger = loggerFactory.CreateLogger<SsoProviderFactory>();
    // Runs last so that _options and _logger are already set; an exception thrown here aborts
    // construction.
    InitializeProviders(httpClientFactory, httpContextAccessor, memoryCache, loggerFactory);
  }

  /// <summary>
  /// Obtient un provider SSO pour un tenant donné.
  /// Les providers sont pré-initialisés au démarrage et ne créent plus de cache dynamique.
  /// </summary>
  public ISsoProvider GetProvider(string appTenantId)
  {
    if (string.IsNullOrWhiteSpace(appTenantId))
    {
      throw new ArgumentException("L'appTenantId ne peut pas être null ou vide", nameof(appTenantId));
    }

    // When SSO is disabled the dictionary is empty anyway, but this check gives a distinct error
    // before the lookup.
    if (!_options.Enabled)
    {
      throw new InvalidOperationException("Le SSO est désactivé globalement");
    }

    if (_providers.TryGetValue(appTenantId, out ISsoProvider? provider))
    {
      _logger.LogDebug("Provider {SsoType} récupéré pour le tenant {AppTenantId}", provider.SsoType, appTenantId);
      return provider;
    }

    // Lists only tenants that obtained a provider, so disabled or failed tenants are absent from
    // the message.
    throw new InvalidOperationException($"Aucun provider SSO configuré pour le tenant '{appTenantId}'. " +
                                        $"Tenants disponibles : {string.Join(", ", _providers.Keys)}");
  }

  /// <summary>
  /// Méthode dépréciée conservée pour compatibilité. Les providers sont statiques depuis l'initialisation.
  /// </summary>
  [Obsolete("Les providers sont pré-initialisés au démarrage et ne supportent plus le rechargement dynamique. Redémarrez l'application pour mettre à jour la configuration.")]
  public void InvalidateCache(string appTenantId)
  {
    _logger.LogWarning("InvalidateCache appelé pour {AppTenantId}, mais les providers sont pré-initialisés et immuables. " +
                       "Redémarrer l'application pour recharger la configuration.", appTenantId);
  }

  /// <summary>
  /// Méthode dépréciée conservée pour compatibilité. Les providers sont statiques depuis l'initialisation.
  /// </summary>
  [Obsolete("Les providers sont pré-initialisés au démarrage et ne supportent plus le rechargement dynamique. Redémarrez l'application pour mettre à jour la configuration.")]
  public void InvalidateAllCache()
  {
    _logger.LogWarning("InvalidateAllCache appelé, mais les providers sont pré-initialisés et immuables. " +
                       "Redémarrer l'application pour recharger la configuration.");
  }

  /// <summary>
  /// Initialise tous les providers SSO configurés au démarrage de l'application.
  /// Cette méthode est appelée une seule fois lors de la construction de la factory.
  /// </summary>
  private void InitializeProviders(
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    IMemoryCache memoryCache,
    ILoggerFactory loggerFactory)
  {
    // Returning here leaves the dictionary empty and skips the all-failed check below.
    if (!_options.Enabled)
    {
      _logger.LogInformation("SSO désactivé globalement - Aucun provider initialisé");
      return;
    }

    _logger.LogInformation("Initialisation des providers SSO pour {Count} tenant(s)", _options.Tenants.Count);

    var initializationErrors = new List<string>();

    foreach (ITenantOptions tenant in _options.Tenants)
    {
      try
      {
        if (!tenant.Enabled)
        {
          _logger.LogDebug("Tenant {AppTenantId} désactivé - Provider non créé",
              tenant.AppTenantId);
          continue;
        }

        ISsoProvider provider = CreateProvider(tenant, httpClientFactory, httpContextAccessor, memoryCache, loggerFactory);
        // Uses indexer assignment rather than Add, so a later tenant whose id differs only in case
        // replaces the earlier provider instead of throwing.
        _providers[tenant.AppTenantId] = provider;

        _logger.LogInformation(
            "Provider {SsoType} initialisé pour le tenant {AppTenantId} ({DisplayName})",
            provider.SsoType,
            tenant.AppTenantId,
            tenant.DisplayName);
      }
      catch (NotImplementedException ex)
      {
        // Reached for SAML tenants, since CreateSamlProvider throws this exception; other
        // exceptions are logged at error level below.
        _logger.LogWarning(ex, "Provider non disponible pour le tenant {AppTenantId}: {Message}",
            tenant.AppTenantId, ex.Message);
        initializationErrors.Add($"Tenant '{tenant.AppTenantId}': {ex.Message}");
      }
      catch (Exception ex)
      {
        // Also catches the NotSupportedException from CreateProvider for an unknown options type,
        // so one bad tenant does not stop the others.
        _logger.LogError(ex,
            "Erreur lors de l'initialisation du provider pour le tenant {AppTenantId}",
            tenant.AppTenantId);
        initializationErrors.Add($"Tenant '{tenant.AppTenantId}': {ex.Message}");
      }
    }

    // TotalCount includes disabled tenants. With three tenants configured, two of them enabled and
    // one initialized, the log reads "1/3".
    _logger.LogInformation(
        "Initialisation SSO terminée - {ActiveCount}/{TotalCount} provider(s) actif(s)",
        _providers.Count,
        _options.Tenants.Count);

    // Si le SSO est activé mais qu'aucun provider n'a pu être initialisé, c'est une erreur critique
    int enabledTenantsCount = _options.Tenants.Count(t => t.Enabled);
    // Throws only when every enabled tenant failed. One failing OIDC tenant plus one SAML tenant
    // gives 0 providers and 2 errors, so construction fails. If either tenant succeeded, startup
    // would continue with partial coverage.
    if (enabledTenantsCount > 0 && _providers.Count == 0 && initializationErrors.Count > 0)
    {
      throw new InvalidOperationException(
        $"Impossible d'initialiser aucun provider SSO. Erreurs: {string.Join("; ", initializationErrors)}");
    }
  }

  private ISsoProvider CreateProvider(
    ITenantOptions tenantOptions,
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    IMemoryCache memoryCache,
    ILoggerFactory loggerFactory)
  {
    // Dispatches on the runtime options type. The default arm throws NotSupportedException, which
    // the generic catch in InitializeProviders handles.
    return tenantOptions switch
    {
      OpenIdConnectTenantOptions oidcOptions => CreateOpenIdConnectProvider(oidcOptions, httpClientFactory, httpContextAccessor, memoryCache, loggerFactory),
      SamlTenantOptions samlOptions => CreateSamlProvider(samlOptions),
      _ => throw new NotSupportedException($"Type de tenant SSO non supporté : {tenantOptions.GetType().Name}")
    };
  }

  private ISsoProvider CreateOpenIdConnectProvider(
    OpenIdConnectTenantOptions tenantOptions,
    IHttpClientFactory httpClientFactory,
    IHttpContextAccessor httpContextAccessor,
    IMemoryCache memoryCache,
    ILoggerFactory loggerFactory)
  {
    // Each provider receives a logger under its own category rather than the factory's category.
    var logger = loggerFactory.CreateLogger<OpenIdConnectProvider>();
    return new OpenIdConnectProvider(tenantOptions, httpClientFactory, httpContextAccessor, memoryCache, logger);
  }

  private ISsoProvider CreateSamlProvider(SamlTenantOptions samlOptions)
  {
    // Always throws, which is why SAML tenants end up in initializationErrors.
    throw new NotImplementedException("Le support SAML sera implémenté prochainement");
  }
}
