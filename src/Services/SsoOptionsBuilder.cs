/*
 * Turns declarative SSO settings into validated per-tenant option objects at startup.
 * BuildAndValidate walks the tenant list, and ValidateAndBuildTenant checks each entry's shared
 * fields, rejects duplicate ids and picks exactly one protocol branch, handing off to the Azure
 * Entra ID, generic OpenID Connect or SAML builder. The OpenID Connect branch may fetch the
 * provider's discovery document over HTTP to resolve endpoints, while the other two build their
 * values from configuration alone. Each builder's result is appended to the shared
 * SsoOptions.Tenants list, which later tenants consult for the duplicate check, so tenants are
 * processed in configuration order. Tenant failures are collected and reported together in a
 * single exception.
 */
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Options;
using Jalvoto.Core6.Sso.Settings;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace Jalvoto.Core6.Sso.Services;

/// <summary>
/// Construit et valide les options SSO depuis la configuration déclarative
/// </summary>
/// <remarks>
/// Responsabilité :
/// - Transformer SsoSettings (configuration) en SsoOptions (bindable, chaîné)
/// - Valider la cohérence de la configuration
/// - Résoudre les endpoints (depuis discovery ou valeurs explicites)
/// </remarks>
internal static class SsoOptionsBuilder
{
    /// <summary>
    /// Construit SsoOptions depuis SsoSettings et effectue la validation complète
    /// </summary>
    /// <param name="settings">Configuration déclarative</param>
    /// <param name="logger">Logger pour traçabilité</param>
    /// <returns>Options SSO validées et prêtes à utiliser</returns>
    /// <exception cref="ArgumentNullException">Si settings est null</exception>
    /// <exception cref="InvalidOperationException">Si la configuration est invalide</exception>
    public static SsoOptions BuildAndValidate(SsoSettings settings, ILogger logger)
    {
        // Both arguments are checked up front, so a null fails with ArgumentNullException before
        // any logging or building, instead of being folded into the per-tenant error list.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(logger);

        // The result starts with an empty tenant list. ValidateAndBuildTenant appends tenants to
        // it one by one and also reads it to detect duplicates.
        var options = new SsoOptions
        {
            Enabled = settings.Enabled,
            DefaultAppTenantId = settings.DefaultAppTenantId,
            Tenants = []
        };

        // When SSO is off globally, the tenant entries are neither validated nor built, so even a
        // malformed tenant list yields an options object with no tenants.
        if (!settings.Enabled)
        {
            logger.LogInformation("SSO désactivé globalement - Aucun tenant ne sera initialisé");
            return options;
        }

        // Errors are gathered instead of thrown at once, so one run reports every faulty tenant;
        // for example, two bad tenants produce a message with two lines, each prefixed by its
        // AppTenantId.
        var validationErrors = new List<string>();

        // Construire chaque tenant
        foreach (var tenantConfig in settings.Tenants)
        {
            // The catch takes any exception, so network or timeout failures from discovery and
            // JSON parse errors are reported the same way as validation failures. A tenant that
            // fails is never added to options.Tenants, so a later tenant reusing its id is not
            // flagged as a duplicate.
            try
            {
                ValidateAndBuildTenant(tenantConfig, options, logger);
            }
            catch (Exception ex)
            {
                validationErrors.Add($"Tenant '{tenantConfig.AppTenantId}': {ex.Message}");
                logger.LogError(ex, "Erreur de validation pour le tenant {AppTenantId}", tenantConfig.AppTenantId);
            }
        }

        // Because the throw comes only after the loop, a single bad tenant makes the whole build
        // fail, and no partially built options object is returned.
        if (validationErrors.Count > 0)
        {
            throw new InvalidOperationException(
                "Erreurs de configuration SSO détectées :\n" + string.Join("\n", validationErrors));
        }

        // The count includes tenants whose own Enabled flag is false, since those are still built
        // and added.
        logger.LogInformation("Configuration SSO validée : {Count} tenant(s) configuré(s)", options.Tenants.Count);

        return options;
    }

    /// <summary>
    /// Valide et construit un tenant spécifique
    /// </summary>
    private static void ValidateAndBuildTenant(SsoTenantConfiguration tenantConfig, SsoOptions options, ILogger logger)
    {
        // Validations de base
        if (string.IsNullOrWhiteSpace(tenantConfig.AppTenantId))
        {
            // Whitespace-only ids and names are rejected along with null and empty ones.
            throw new InvalidOperationException("AppTenantId est requis");
        }

        if (string.IsNullOrWhiteSpace(tenantConfig.DisplayName))
        {
            throw new InvalidOperationException("DisplayName est requis");
        }

        // Vérifier unicité du AppTenantId
        if (options.Tenants.Any(t => t.AppTenantId.Equals(tenantConfig.AppTenantId, StringComparison.OrdinalIgnoreCase)))
        {
            // The comparison ignores case, so 'Main' after 'main' is rejected. Only tenants
            // already added earlier in the loop take part in the comparison.
            throw new InvalidOperationException($"Tenant en double : '{tenantConfig.AppTenantId}' est déjà configuré");
        }

        // Exactement un des trois types doit être fourni
        var configCount =
            (tenantConfig.OpenIdConnect != null ? 1 : 0) +
            (tenantConfig.AzureEntraId != null ? 1 : 0) +
            (tenantConfig.Saml != null ? 1 : 0);

        // Each non-null protocol section counts as one. For example, a tenant with both
        // OpenIdConnect and Saml gives a count of 2 and is rejected below, while a tenant with
        // neither gives 0.
        if (configCount == 0)
        {
            throw new InvalidOperationException(
                "Aucune configuration SSO fournie (OpenIdConnect, AzureEntraId ou Saml requis)");
        }

        if (configCount > 1)
        {
            throw new InvalidOperationException(
                "Double configuration détectée : un tenant ne peut avoir qu'un seul type SSO (OpenIdConnect OU AzureEntraId OU Saml)");
        }

        // Build selon le type
        ITenantOptions tenantOption;
        // The count check above guarantees exactly one section is set, so the order of these
        // branches does not change which builder runs.
        if (tenantConfig.AzureEntraId != null)
        {
            tenantOption = BuildAzureEntraIdOptions(tenantConfig, logger);
            logger.LogDebug("Tenant {AppTenantId} configuré en Azure Entra ID", tenantConfig.AppTenantId);
        }
        else if (tenantConfig.OpenIdConnect != null)
        {
            tenantOption = BuildOpenIdConnectOptions(tenantConfig, logger);
            logger.LogDebug("Tenant {AppTenantId} configuré en OpenID Connect", tenantConfig.AppTenantId);
        }
        else if (tenantConfig.Saml != null)
        {
            tenantOption = BuildSamlOptions(tenantConfig, logger);
            logger.LogDebug("Tenant {AppTenantId} configuré en SAML", tenantConfig.AppTenantId);
        }
        else
        {
            throw new InvalidOperationException("Type SSO indéterminé");
        }

        // The tenant is appended only after its builder returns without throwing, which keeps
        // half-built entries out of the list.
        options.Tenants.Add(tenantOption);
    }

    /// <summary>
    /// Construit les options pour Azure Entra ID
    /// </summary>
    /// <remarks>
    /// Simplifie la configuration en :
    /// - Construisant automatiquement l'Authority depuis TenantId et Instance
    /// - Construisant les endpoints au format Azure Entra ID (/oauth2/v2.0/)
    /// - Ajoutant les scopes de base (openid, profile, email)
    /// - Appliquant les bonnes valeurs par défaut
    /// </remarks>
    private static OpenIdConnectTenantOptions BuildAzureEntraIdOptions(SsoTenantConfiguration tenantConfig, ILogger logger)
    {
        // The null-forgiving operator relies on this builder being selected only when AzureEntraId
        // is non-null.
        var azureConfig = tenantConfig.AzureEntraId!;

        // Validations spécifiques Azure
        if (string.IsNullOrWhiteSpace(azureConfig.TenantId))
        {
            // The three required fields are checked in order, and the first missing one stops the
            // build with its own message. RedirectUri and PostLogoutRedirectUri are passed through
            // unchecked.
            throw new InvalidOperationException("AzureEntraId.TenantId est requis");
        }

        if (string.IsNullOrWhiteSpace(azureConfig.ClientId))
        {
            throw new InvalidOperationException("AzureEntraId.ClientId est requis");
        }

        if (string.IsNullOrWhiteSpace(azureConfig.ClientSecret))
        {
            throw new InvalidOperationException("AzureEntraId.ClientSecret est requis");
        }

        // Construire l'Authority selon l'instance cloud
        var instanceUrl = azureConfig.Instance switch
        {
            AzureCloudInstance.Global => "https://login.microsoftonline.com",
            AzureCloudInstance.China => "https://login.chinacloudapi.cn",
            AzureCloudInstance.Germany => "https://login.microsoftonline.de",
            AzureCloudInstance.USGovernment => "https://login.microsoftonline.us",
            _ => "https://login.microsoftonline.com"
        };

        // For TenantId abc on the Global instance, the authority is the global login host followed
        // by /abc/v2.0. The endpoints below reuse the same host and tenant segment under
        // /oauth2/v2.0/. Any Instance value outside the four listed falls back to the global host.
        var authority = $"{instanceUrl}/{azureConfig.TenantId}/v2.0";

        logger.LogInformation(
            "Construction des options Azure Entra ID pour {AppTenantId} : Authority={Authority}",
            tenantConfig.AppTenantId, authority);

        // Construire les scopes par défaut
        var baseScopes = new List<string> { "openid", "profile", "email" };
        // Additional scopes are appended after the three base scopes, and Distinct drops repeats
        // using exact, case-sensitive matching. For example, AdditionalScopes of email and
        // User.Read yields 'openid profile email User.Read', but Email would be kept as a separate
        // scope.
        baseScopes.AddRange(azureConfig.AdditionalScopes);
        var scopes = string.Join(" ", baseScopes.Distinct());

        // Construire les endpoints Azure Entra ID 
        // Azure Entra ID utilise /oauth2/v2.0/
        var authorizationEndpoint = $"{instanceUrl}/{azureConfig.TenantId}/oauth2/v2.0/authorize";
        var tokenEndpoint = $"{instanceUrl}/{azureConfig.TenantId}/oauth2/v2.0/token";
        // The user info endpoint is a fixed Microsoft Graph address that does not depend on
        // Instance or TenantId.
        var userInfoEndpoint = "https://graph.microsoft.com/oidc/userinfo";
        var endSessionEndpoint = $"{instanceUrl}/{azureConfig.TenantId}/oauth2/v2.0/logout";

        logger.LogInformation(
            "Endpoints Azure Entra ID configurés pour {AppTenantId}",
            tenantConfig.AppTenantId);

        // DiscoveryEnabled is forced to false because all endpoints are already built here, so
        // Azure tenants never trigger an HTTP call at startup. Hosts and Metadata are copied into
        // new collections, so later changes to the settings lists do not reach the built options.
        // The claim types and the code response type are fixed here and cannot be set through this
        // configuration.
        var options = new OpenIdConnectTenantOptions
        {
            // Hérité d'ITenantOptions
            AppTenantId = tenantConfig.AppTenantId,
            DisplayName = tenantConfig.DisplayName,
            Enabled = tenantConfig.Enabled,
            AutoRedirect = tenantConfig.AutoRedirect,
            Hosts = new List<string>(tenantConfig.Hosts),
            Metadata = new Dictionary<string, string>(tenantConfig.Metadata)
            {
                // Ajouter métadonnées utiles pour diagnostic (elles remplacent les clés configurées du même nom)
                ["Provider"] = "AzureEntraId",
                ["AzureTenantId"] = azureConfig.TenantId,
                ["AzureInstance"] = azureConfig.Instance.ToString()
            },

            // Spécifique OpenID Connect
            Authority = authority,
            DiscoveryEnabled = false,
            AuthorizationEndpoint = authorizationEndpoint,
            TokenEndpoint = tokenEndpoint,
            UserInfoEndpoint = userInfoEndpoint,
            EndSessionEndpoint = endSessionEndpoint,
            ClientId = azureConfig.ClientId,
            ClientSecret = azureConfig.ClientSecret,
            RedirectUri = azureConfig.RedirectUri,
            PostLogoutRedirectUri = azureConfig.PostLogoutRedirectUri,
            Scopes = scopes,

            // Valeurs par défaut optimisées Azure Entra ID
            ResponseType = "code",
            EmailClaimType = "email",
            NameClaimType = "name",
            SubjectClaimType = "sub",
            GivenNameClaimType = "given_name",
            FamilyNameClaimType = "family_name",
            UsePkce = azureConfig.UsePkce,
            HttpTimeoutSeconds = azureConfig.HttpTimeoutSeconds
        };

        return options;
    }

    /// <summary>
    /// Construit les options pour OpenID Connect générique
    /// </summary>
    private static OpenIdConnectTenantOptions BuildOpenIdConnectOptions(SsoTenantConfiguration tenantConfig, ILogger logger)
    {
        // The null-forgiving operator relies on this builder being selected only when
        // OpenIdConnect is non-null.
        var oidConfig = tenantConfig.OpenIdConnect!;

        // Validations spécifiques OIDC
        if (string.IsNullOrWhiteSpace(oidConfig.Authority))
        {
            // Authority, ClientId and ClientSecret are required. Scopes, response type and claim
            // types are copied as configured without any checks.
            throw new InvalidOperationException("OpenIdConnect.Authority est requis");
        }

        if (string.IsNullOrWhiteSpace(oidConfig.ClientId))
        {
            throw new InvalidOperationException("OpenIdConnect.ClientId est requis");
        }

        if (string.IsNullOrWhiteSpace(oidConfig.ClientSecret))
        {
            throw new InvalidOperationException("OpenIdConnect.ClientSecret est requis");
        }

        // Nettoyer l'authority
        var authority = oidConfig.Authority.TrimEnd('/');

        // Résoudre les endpoints
        string authorizationEndpoint;
        string tokenEndpoint;
        string userInfoEndpoint;
        string endSessionEndpoint;

        // Trailing slashes have already been trimmed from the authority, so one ending in
        // /realms/a/ becomes /realms/a, and the discovery and convention paths below are appended
        // without a double slash. With discovery on, the endpoints come only from the fetched
        // document, and any endpoints set in configuration are ignored.
        if (oidConfig.DiscoveryEnabled)
        {
            // Charger depuis .well-known/openid-configuration
            var discoveryUrl = $"{authority}/.well-known/openid-configuration";

            logger.LogInformation(
                "Résolution des endpoints via discovery pour {AppTenantId} : {DiscoveryUrl}",
                tenantConfig.AppTenantId, discoveryUrl);

            // This call makes the HTTP request while the options are being built, using the
            // tenant's HttpTimeoutSeconds. Its exceptions propagate to the per-tenant catch in
            // BuildAndValidate.
            var endpoints = LoadEndpointsFromDiscovery(discoveryUrl, oidConfig.HttpTimeoutSeconds);

            authorizationEndpoint = endpoints.AuthorizationEndpoint;
            tokenEndpoint = endpoints.TokenEndpoint;
            userInfoEndpoint = endpoints.UserInfoEndpoint;
            endSessionEndpoint = endpoints.EndSessionEndpoint;

            logger.LogInformation(
                "Endpoints résolus via discovery pour {AppTenantId}",
                tenantConfig.AppTenantId);
        }
        else
        {
            // Utiliser les valeurs fournies ou construire depuis convention
            if (!string.IsNullOrEmpty(oidConfig.AuthorizationEndpoint) &&
                !string.IsNullOrEmpty(oidConfig.TokenEndpoint) &&
                !string.IsNullOrEmpty(oidConfig.UserInfoEndpoint))
            {
                // The configured endpoints are used only when authorization, token and user info
                // are all non-empty. If any one is missing, all three fall back to the path
                // convention below, and the ones that were set are discarded.
                authorizationEndpoint = oidConfig.AuthorizationEndpoint;
                tokenEndpoint = oidConfig.TokenEndpoint;
                userInfoEndpoint = oidConfig.UserInfoEndpoint;
                // Only null triggers the default logout path here, so an empty EndSessionEndpoint
                // is kept as an empty string.
                endSessionEndpoint = oidConfig.EndSessionEndpoint ?? $"{authority}/protocol/openid-connect/logout";

                logger.LogInformation(
                    "Utilisation des endpoints configurés manuellement pour {AppTenantId}",
                    tenantConfig.AppTenantId);
            }
            else
            {
                // Convention Keycloak par defaut (fallback)
                authorizationEndpoint = $"{authority}/protocol/openid-connect/auth";
                // Each endpoint is the trimmed authority plus /protocol/openid-connect/ and a
                // fixed suffix; for example, authority /realms/a gives
                // /realms/a/protocol/openid-connect/token.
                tokenEndpoint = $"{authority}/protocol/openid-connect/token";
                userInfoEndpoint = $"{authority}/protocol/openid-connect/userinfo";
                endSessionEndpoint = oidConfig.EndSessionEndpoint ?? $"{authority}/protocol/openid-connect/logout";

                logger.LogWarning(
                    "Utilisation de la convention Keycloak pour {AppTenantId} (discovery désactivé et endpoints non fournis)",
                    tenantConfig.AppTenantId);
            }
        }

        // Construire les options
        return new OpenIdConnectTenantOptions
        {
            // Hérité d'ITenantOptions
            AppTenantId = tenantConfig.AppTenantId,
            DisplayName = tenantConfig.DisplayName,
            Enabled = tenantConfig.Enabled,
            AutoRedirect = tenantConfig.AutoRedirect,
            Hosts = new List<string>(tenantConfig.Hosts),
            Metadata = new Dictionary<string, string>(tenantConfig.Metadata),

            // Spécifique OpenID Connect
            Authority = authority,
            DiscoveryEnabled = oidConfig.DiscoveryEnabled,
            AuthorizationEndpoint = authorizationEndpoint,
            TokenEndpoint = tokenEndpoint,
            UserInfoEndpoint = userInfoEndpoint,
            EndSessionEndpoint = endSessionEndpoint,
            ClientId = oidConfig.ClientId,
            ClientSecret = oidConfig.ClientSecret,
            RedirectUri = oidConfig.RedirectUri,
            PostLogoutRedirectUri = oidConfig.PostLogoutRedirectUri,
            Scopes = oidConfig.Scopes,
            ResponseType = oidConfig.ResponseType,
            EmailClaimType = oidConfig.EmailClaimType,
            NameClaimType = oidConfig.NameClaimType,
            SubjectClaimType = oidConfig.SubjectClaimType,
            GivenNameClaimType = oidConfig.GivenNameClaimType,
            FamilyNameClaimType = oidConfig.FamilyNameClaimType,
            UsePkce = oidConfig.UsePkce,
            HttpTimeoutSeconds = oidConfig.HttpTimeoutSeconds
        };
    }

    /// <summary>
    /// Charge et résout les endpoints depuis le document de découverte
    /// </summary>
    private static OpenIdConnectEndpoints LoadEndpointsFromDiscovery(string discoveryUrl, int timeoutSeconds)
    {
        // The timeout applies to the whole request. A value of zero or below makes the Timeout
        // setter throw, and a request that runs past it also throws; both end up as this tenant's
        // error in BuildAndValidate. The client is disposed when the method returns.
        using var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds)
        };

        // The asynchronous calls are waited on synchronously, so startup stays here until the
        // document arrives or the timeout elapses.
        var response = httpClient.GetAsync(discoveryUrl).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Impossible de récupérer le document de découverte à {discoveryUrl} : {response.StatusCode}");
        }

        var json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Property names are mapped through the JsonPropertyName attributes on the document class.
        // Fields absent from the JSON keep their empty-string defaults, and a literal JSON null
        // yields a null result, which is caught below.
        var discovery = System.Text.Json.JsonSerializer.Deserialize<OpenIdConnectDiscoveryDocument>(json);

        if (discovery == null)
        {
            throw new InvalidOperationException("Document de découverte invalide");
        }

        // Missing fields default to empty strings rather than null, so IsNullOrEmpty covers both
        // absent and empty values. end_session_endpoint is optional and is not checked.
        if (string.IsNullOrEmpty(discovery.AuthorizationEndpoint))
        {
            throw new InvalidOperationException("authorization_endpoint manquant dans le document de découverte");
        }

        if (string.IsNullOrEmpty(discovery.TokenEndpoint))
        {
            throw new InvalidOperationException("token_endpoint manquant dans le document de découverte");
        }

        if (string.IsNullOrEmpty(discovery.UserInfoEndpoint))
        {
            throw new InvalidOperationException("userinfo_endpoint manquant dans le document de découverte");
        }

        // When the document has no end_session_endpoint, the logout address is built from the
        // issuer plus the same /protocol/openid-connect/logout path used by the non-discovery
        // fallback.
        return new OpenIdConnectEndpoints
        {
            AuthorizationEndpoint = discovery.AuthorizationEndpoint,
            TokenEndpoint = discovery.TokenEndpoint,
            UserInfoEndpoint = discovery.UserInfoEndpoint,
            EndSessionEndpoint = discovery.EndSessionEndpoint ?? discovery.Issuer + "/protocol/openid-connect/logout"
        };
    }

    /// <summary>
    /// Construit les options pour SAML 2.0
    /// </summary>
    private static SamlTenantOptions BuildSamlOptions(SsoTenantConfiguration tenantConfig, ILogger logger)
    {
        // The null-forgiving operator relies on this builder being selected only when Saml is
        // non-null.
        var samlConfig = tenantConfig.Saml!;

        // Validations spécifiques SAML
        if (string.IsNullOrWhiteSpace(samlConfig.IdentityProviderUrl))
        {
            // Only the identity provider URL, entity id and assertion consumer URL are required.
            // The logout URL, certificates, attribute names and signature algorithm are copied as
            // given, even when empty.
            throw new InvalidOperationException("Saml.IdentityProviderUrl est requis");
        }

        if (string.IsNullOrWhiteSpace(samlConfig.ServiceProviderEntityId))
        {
            throw new InvalidOperationException("Saml.ServiceProviderEntityId est requis");
        }

        if (string.IsNullOrWhiteSpace(samlConfig.AssertionConsumerServiceUrl))
        {
            throw new InvalidOperationException("Saml.AssertionConsumerServiceUrl est requis");
        }

        // Construire les options
        return new SamlTenantOptions
        {
            // Hérité d'ITenantOptions
            AppTenantId = tenantConfig.AppTenantId,
            DisplayName = tenantConfig.DisplayName,
            Enabled = tenantConfig.Enabled,
            AutoRedirect = tenantConfig.AutoRedirect,
            Hosts = new List<string>(tenantConfig.Hosts),
            Metadata = new Dictionary<string, string>(tenantConfig.Metadata),

            // Spécifique SAML
            IdentityProviderUrl = samlConfig.IdentityProviderUrl,
            ServiceProviderEntityId = samlConfig.ServiceProviderEntityId,
            AssertionConsumerServiceUrl = samlConfig.AssertionConsumerServiceUrl,
            SingleLogoutServiceUrl = samlConfig.SingleLogoutServiceUrl,
            SigningCertificate = samlConfig.SigningCertificate,
            EncryptionCertificate = samlConfig.EncryptionCertificate,
            EmailAttributeName = samlConfig.EmailAttributeName,
            NameAttributeName = samlConfig.NameAttributeName,
            SignatureAlgorithm = samlConfig.SignatureAlgorithm
        };
    }

    /// <summary>
    /// Document de découverte OpenID Connect pour JSON deserialization
    /// </summary>
    private sealed class OpenIdConnectDiscoveryDocument
    {
        /// <summary>
        /// Only the five members needed for endpoint resolution are mapped, and other members of
        /// the discovery document are ignored during deserialization.
        /// </summary>
        [JsonPropertyName("authorization_endpoint")]
        public string AuthorizationEndpoint { get; set; } = string.Empty;

        [JsonPropertyName("token_endpoint")]
        public string TokenEndpoint { get; set; } = string.Empty;

        [JsonPropertyName("userinfo_endpoint")]
        public string UserInfoEndpoint { get; set; } = string.Empty;

        /// <summary>
        /// This property is nullable, unlike the others, so that its absence can be detected with
        /// ?? when the logout endpoint is built.
        /// </summary>
        [JsonPropertyName("end_session_endpoint")]
        public string? EndSessionEndpoint { get; set; }

        [JsonPropertyName("issuer")]
        public string Issuer { get; set; } = string.Empty;
    }

    /// <summary>
    /// Résultat du chargement des endpoints
    /// </summary>
    private sealed class OpenIdConnectEndpoints
    {
        /// <summary>
        /// Carries the resolved endpoints from LoadEndpointsFromDiscovery back to
        /// BuildOpenIdConnectOptions. The three required endpoints are checked to be non-empty
        /// before this object is created.
        /// </summary>
        public string AuthorizationEndpoint { get; set; } = string.Empty;
        public string TokenEndpoint { get; set; } = string.Empty;
        public string UserInfoEndpoint { get; set; } = string.Empty;
        public string EndSessionEndpoint { get; set; } = string.Empty;
    }
}
