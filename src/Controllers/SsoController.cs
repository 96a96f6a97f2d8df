/*
 * Exposes the sso HTTP endpoints that start, complete and end single sign-on for a tenant. Most
 * actions first resolve tenant options through ITenantResolver, from a route id or, for config and
 * sign-in, the host of HttpContext.OrigineAuthorityUri(), then ask ISsoProviderFactory for that
 * tenant's ISsoProvider. Sign-in redirects to the provider's authorization URL; the OIDC callback
 * checks the state, lets the provider turn the code into user info and passes that to
 * ISsoUserAuth, whose RedirectUrl ends the flow. Most actions map KeyNotFoundException to 404,
 * InvalidOperationException to 400 and anything else to 500.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jalvoto.Core6.Sso;
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Dto;
using Jalvoto.Core6.Sso.Extensions;
using Jalvoto.Core6.Sso.Options;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
namespace Jalvoto.Core6.Sso.Controllers {
    [ApiController]
    [Route("sso")]
    public class SsoController : ControllerBase {
        /// <summary>
        /// Set once by the constructor; the controller keeps no other state between requests.
        /// </summary>
        private readonly ISsoProviderFactory _providerFactory;
        private readonly ITenantResolver _tenantResolver;
        private readonly ISsoUserAuth _ssoUserAuth;
        private readonly ILogger<SsoController> _logger;
        public SsoController(ISsoProviderFactory providerFactory, ITenantResolver tenantResolver, ISsoUserAuth ssoUserAuth, ILogger<SsoController> logger) {
            _providerFactory = providerFactory;
            _tenantResolver = tenantResolver;
            _ssoUserAuth = ssoUserAuth;
            _logger = logger;
        }
        [AllowAnonymous]
        [HttpGet("config/{appTenantId?}")]
        public async Task<IActionResult> GetTenantConfig(string appTenantId = null, [FromQuery] string returnUrl = null, CancellationToken cancellationToken = default) {
            _logger.LogDebug("Demande de configuration SSO pour le tenant {AppTenantId}", appTenantId ?? "auto");
            try {
                // The host name lets the resolver pick a tenant when the route carries no id.
                string hostName = HttpContext.OrigineAuthorityUri().Host;
                ITenantOptions tenantOptions = _tenantResolver.ResolveTenant(appTenantId, hostName);
                SsoTenantConfigDto config = new SsoTenantConfigDto {
                    Enabled = tenantOptions.Enabled,
                    AppTenantId = tenantOptions.AppTenantId,
                    DisplayName = tenantOptions.DisplayName,
                    AutoRedirect = tenantOptions.AutoRedirect,
                    AuthenticationUrl = null
                };
                // Only a tenant that is both enabled and auto-redirecting triggers a provider
                // call; otherwise AuthenticationUrl stays null and no provider is fetched.
                if (tenantOptions.Enabled && tenantOptions.AutoRedirect) {
                    SsoRedirectDto redirect = await _providerFactory.GetProvider(tenantOptions.AppTenantId).GenerateAuthorizationUrlAsync(returnUrl, cancellationToken);
                    config.AuthenticationUrl = redirect.AuthorizationUrl;
                }
                _logger.LogInformation("Configuration SSO récupérée pour le tenant {AppTenantId} (Enabled: {Enabled}, AutoRedirect: {AutoRedirect})", tenantOptions.AppTenantId, tenantOptions.Enabled, config.AutoRedirect);
                return Ok(config);
            } catch (InvalidOperationException ex) {
                _logger.LogWarning(ex, "Impossible de résoudre le tenant SSO");
                return Ok(new SsoTenantConfigDto {
                    Enabled = false,
                    AppTenantId = appTenantId ?? string.Empty,
                    DisplayName = string.Empty,
                    AutoRedirect = false,
                    AuthenticationUrl = null
                });
            } catch (KeyNotFoundException ex) {
                _logger.LogWarning(ex, "Tenant SSO introuvable : {AppTenantId}", appTenantId);
                return Ok(new SsoTenantConfigDto {
                    Enabled = false,
                    AppTenantId = appTenantId ?? string.Empty,
                    DisplayName = string.Empty,
                    AutoRedirect = false,
                    AuthenticationUrl = null
                });
            } catch (Exception ex) {
                // Any other failure, including one from GenerateAuthorizationUrlAsync, is the only
                // case that answers 500 here.
                _logger.LogError(ex, "Erreur lors de la récupération de la configuration SSO pour {AppTenantId}", appTenantId);
                return StatusCode(500, new { error = "Erreur lors de la récupération de la configuration SSO" });
            }
        }
        [AllowAnonymous]
        [HttpGet("tenants")]
        public IActionResult GetTenants() {
            _logger.LogDebug("Demande de la liste des tenants SSO");
            try {
                // The resolver's result is returned as is; this action filters nothing by Enabled.
                SsoTenantsDto tenants = _tenantResolver.GetAvailableTenants();
                return Ok(tenants);
            } catch (Exception ex) {
                _logger.LogError(ex, "Erreur lors de la récupération des tenants SSO");
                return StatusCode(500, new { error = "Erreur lors de la récupération des tenants SSO" });
            }
        }
        [AllowAnonymous]
        [HttpGet("signin/{appTenantId?}")]
        public async Task<IActionResult> SignIn(string appTenantId = null, [FromQuery] string returnUrl = null, CancellationToken cancellationToken = default) {
            try {
                string hostName = HttpContext.OrigineAuthorityUri().Host;
                ITenantOptions tenantOptions = _tenantResolver.ResolveTenant(appTenantId, hostName);
                _logger.LogInformation("Demande d'authentification SSO - AppTenantId: {AppTenantId} (Mode: {Mode})", tenantOptions.AppTenantId, appTenantId != null ? "explicite" : "automatique");
                SsoRedirectDto redirect = await _providerFactory.GetProvider(tenantOptions.AppTenantId).GenerateAuthorizationUrlAsync(returnUrl, cancellationToken);
                return Redirect(redirect.AuthorizationUrl);
            } catch (InvalidOperationException ex) {
                _logger.LogWarning(ex, "Impossible de résoudre le tenant SSO");
                // The exception message goes back in the body, so the client sees the resolver's
                // or provider's own wording.
                return BadRequest(new { error = ex.Message });
            } catch (KeyNotFoundException ex) {
                _logger.LogWarning(ex, "Tenant non trouvé : {AppTenantId}", appTenantId);
                return NotFound(new { error = ex.Message });
            } catch (Exception ex) {
                _logger.LogError(ex, "Erreur lors de la génération de l'URL d'autorisation SSO pour {AppTenantId}", appTenantId);
                return StatusCode(500, new { error = "Erreur lors de l'initialisation du SSO" });
            }
        }
        [HttpPost("logout/{appTenantId}")]
        public async Task<IActionResult> Logout(string appTenantId, [FromBody] string idToken = null, CancellationToken cancellationToken = default) {
            _logger.LogInformation("Demande de déconnexion SSO pour le tenant {AppTenantId}", appTenantId);
            try {
                // With a null host, only the route id can select the tenant.
                ITenantOptions tenantOptions = _tenantResolver.ResolveTenant(appTenantId, null);
                // The URL is returned in a JSON body instead of a redirect, leaving navigation to
                // the client; idToken is read from the request body as a JSON string and may be
                // null.
                string logoutUrl = await _providerFactory.GetProvider(tenantOptions.AppTenantId).GenerateLogoutUrlAsync(idToken, cancellationToken);
                return Ok(new { logoutUrl });
            } catch (KeyNotFoundException ex) {
                _logger.LogWarning(ex, "Tenant SSO introuvable : {AppTenantId}", appTenantId);
                return NotFound(new { error = ex.Message });
            } catch (InvalidOperationException ex) {
                _logger.LogWarning(ex, "Erreur de validation du tenant : {AppTenantId}", appTenantId);
                return BadRequest(new { error = ex.Message });
            } catch (Exception ex) {
                _logger.LogError(ex, "Erreur lors de la génération de l'URL de déconnexion SSO pour le tenant {AppTenantId}", appTenantId);
                return StatusCode(500, new { error = "Erreur lors de la génération de l'URL de déconnexion" });
            }
        }
        [AllowAnonymous]
        [HttpGet("oidc/callback/{appTenantId?}")]
        public async Task<IActionResult> OidcCallback(string appTenantId = null, [FromQuery] string code = null, [FromQuery] string state = null, [FromQuery] string error = null, [FromQuery] string error_description = null, CancellationToken cancellationToken = default) {
            _logger.LogInformation("Callback OIDC reçu pour le tenant {AppTenantId}", appTenantId ?? "à extraire du state");
            // Checks run in a fixed order: a provider-reported error first, then a missing code,
            // then the tenant id, so a refused sign-in that carries no code still reports the
            // provider's own error and description.
            if (!string.IsNullOrEmpty(error)) {
                _logger.LogWarning("Erreur OIDC reçue du fournisseur : {Error} - {Description}", error, error_description);
                return BadRequest(new { error, error_description });
            }
            if (string.IsNullOrEmpty(code)) {
                _logger.LogWarning("Callback OIDC sans code d'autorisation");
                return BadRequest(new { error = "Code d'autorisation manquant" });
            }
            try {
                // Without a tenant segment in the callback path no tenant can be chosen, so the
                // request stops with 400 before any resolver or provider call.
                if (string.IsNullOrEmpty(appTenantId)) {
                    _logger.LogWarning("AppTenantId manquant dans l'URL et extraction du state non implémentée");
                    return BadRequest(new { error = "AppTenantId manquant" });
                }
                ITenantOptions tenantOptions = _tenantResolver.ResolveTenant(appTenantId, null);
                ISsoProvider provider = _providerFactory.GetProvider(tenantOptions.AppTenantId);
                // The state is checked before HandleCallbackAsync, so a code arriving with a state
                // the provider rejects is never handed to the provider for processing.
                if (!provider.ValidateState(state)) {
                    _logger.LogWarning("State invalide pour le tenant {AppTenantId}", appTenantId);
                    return BadRequest(new { error = "State invalide ou expiré" });
                }
                SsoUserInfoDto userInfo = await provider.HandleCallbackAsync(code, state, cancellationToken);
                _logger.LogInformation("Informations utilisateur OIDC récupérées pour {Email} (tenant: {AppTenantId})", userInfo.Email, userInfo.AppTenantId);
                // Set after the provider returns, so the origin authority seen by ISsoUserAuth
                // always comes from this request and replaces anything the provider stored there.
                userInfo.OrigineAuthorityUri = HttpContext.OrigineAuthorityUri();
                SsoLoginResult loginResult = await _ssoUserAuth.HandleSsoLoginAsync(userInfo);
                // A null result or a blank RedirectUrl counts as a failure of the ISsoUserAuth
                // implementation and answers 500, since there is nowhere to send the browser.
                if (loginResult == null || string.IsNullOrWhiteSpace(loginResult.RedirectUrl)) {
                    _logger.LogError("L'implémentation de ISsoUserAuth n'a pas fourni d'URL de redirection (tenant: {AppTenantId})", appTenantId);
                    return StatusCode(500, new { error = "Connexion SSO impossible : aucune redirection fournie" });
                }
                return Redirect(loginResult.RedirectUrl);
            } catch (InvalidOperationException ex) {
                _logger.LogWarning(ex, "Validation OIDC échouée pour le tenant {AppTenantId}", appTenantId);
                return BadRequest(new { error = ex.Message });
            } catch (HttpRequestException ex) {
                _logger.LogError(ex, "Erreur HTTP lors du callback OIDC pour le tenant {AppTenantId}", appTenantId);
                return StatusCode(502, new { error = "Erreur de communication avec le fournisseur SSO" });
            } catch (Exception ex) {
                _logger.LogError(ex, "Erreur lors du traitement du callback OIDC pour le tenant {AppTenantId}", appTenantId);
                return StatusCode(500, new { error = "Erreur lors du traitement du callback SSO" });
            }
        }
        [AllowAnonymous]
        [HttpGet("{appTenantId?}/.well-known/openid-configuration")]
        [HttpGet(".well-known/openid-configuration")]
        [Produces("application/json")]
        public IActionResult GetOpenIdConfiguration(string appTenantId = null) {
            _logger.LogDebug("Demande du document de découverte OpenID Connect pour le tenant {AppTenantId}", appTenantId ?? "générique");
            try {
                Uri baseUri = HttpContext.OrigineAuthorityUri();
                // Strips the suffix and the tenant segment to recover the controller base. For
                // example, "/app/sso/t1/.well-known/openid-configuration" with id "t1" becomes
                // "/app/sso". Only the last segment is taken as the tenant.
                string basePath = (Request.Path.Value ?? string.Empty).Replace("/.well-known/openid-configuration", "").TrimEnd('/');
                if (appTenantId != null && basePath.EndsWith("/" + appTenantId, StringComparison.OrdinalIgnoreCase)) {
                    // Drops the id and its leading slash: for id "t1", 3 characters are cut,
                    // turning "/sso/t1" into "/sso".
                    basePath = basePath[..^(appTenantId.Length + 1)];
                }
                baseUri = baseUri.AppendPath(basePath);
                // With a tenant id, each endpoint gets the id as its last segment, e.g.
                // "signin/t1".
                string loginPath = appTenantId != null ? "signin/" + appTenantId : "signin";
                string callbackPath = appTenantId != null ? "oidc/callback/" + appTenantId : "oidc/callback";
                string logoutPath = appTenantId != null ? "logout/" + appTenantId : "logout";
                // The issuer is the controller base shared by all tenants, while the endpoint URLs
                // carry the tenant id; the claim, grant, response-type and PKCE lists are fixed
                // and read none of the tenant's options.
                var discovery = new {
                    issuer = baseUri.ToString(),
                    authorization_endpoint = baseUri.AppendPath(loginPath).ToString(),
                    end_session_endpoint = baseUri.AppendPath(logoutPath).ToString(),
                    redirect_uris = new string[] { baseUri.AppendPath(callbackPath).ToString() },
                    tenants_endpoint = baseUri.AppendPath("tenants").ToString(),
                    service_documentation = baseUri.AppendPath("docs").ToString(),
                    op_policy_uri = baseUri.AppendPath("privacy").ToString(),
                    op_tos_uri = baseUri.AppendPath("terms").ToString(),
                    claims_supported = new string[] { "sub", "email", "name", "given_name", "family_name" },
                    response_types_supported = new string[] { "code" },
                    grant_types_supported = new string[] { "authorization_code" },
                    subject_types_supported = new string[] { "public" },
                    token_endpoint_auth_methods_supported = new string[] { "client_secret_post", "client_secret_basic" },
                    code_challenge_methods_supported = new string[] { "S256" }
                };
                _logger.LogDebug("Document de découverte OpenID Connect généré pour le tenant {AppTenantId}", appTenantId ?? "générique");
                return Ok(discovery);
            } catch (Exception ex) {
                _logger.LogError(ex, "Erreur lors de la génération du document de découverte");
                return StatusCode(500, new { error = "Erreur lors de la génération du document de découverte" });
            }
        }
        [AllowAnonymous]
        [HttpPost("saml/acs/{appTenantId?}")]
        public async Task<IActionResult> SamlAcs(string appTenantId = null, [FromForm] string SAMLResponse = null, [FromForm] string RelayState = null, CancellationToken cancellationToken = default) {
            _logger.LogInformation("Callback SAML ACS reçu pour le tenant {AppTenantId}", appTenantId ?? "à extraire de l'assertion");
            await Task.CompletedTask;
            // Answers 200 with the tenant id and whether a SAMLResponse field was posted, without
            // reading its content or RelayState.
            return Ok(new { message = "SAML ACS - À implémenter", appTenantId, hasSamlResponse = !string.IsNullOrEmpty(SAMLResponse) });
        }
        [AllowAnonymous]
        [HttpPost("saml/sls/{appTenantId?}")]
        public async Task<IActionResult> SamlSingleLogout(string appTenantId = null, [FromForm] string SAMLRequest = null, [FromForm] string SAMLResponse = null, [FromForm] string RelayState = null, CancellationToken cancellationToken = default) {
            _logger.LogInformation("SAML Single Logout reçu pour le tenant {AppTenantId}", appTenantId ?? "à extraire de la requête");
            await Task.CompletedTask;
            // Reports only whether SAMLRequest and SAMLResponse were posted; neither field's
            // content nor RelayState is read.
            return Ok(new { message = "SAML Single Logout - À implémenter", appTenantId, hasSamlRequest = !string.IsNullOrEmpty(SAMLRequest), hasSamlResponse = !string.IsNullOrEmpty(SAMLResponse) });
        }
        [AllowAnonymous]
        [HttpGet("metadata/{appTenantId}")]
        [Produces("application/json")]
        public IActionResult GetServiceProviderMetadata(string appTenantId) {
            _logger.LogDebug("Demande des métadonnées SP pour le tenant {AppTenantId}", appTenantId);
            try {
                // The as cast yields null for options of any other type and also when the resolver
                // returns null; both cases answer 400.
                OpenIdConnectTenantOptions tenantOptions = _tenantResolver.ResolveTenant(appTenantId, null) as OpenIdConnectTenantOptions;
                if (tenantOptions == null) {
                    _logger.LogWarning("Tentative d'accès aux métadonnées OpenID Connect pour un tenant non-OIDC : {AppTenantId}", appTenantId);
                    return BadRequest(new { error = "Le tenant spécifié n'est pas de type OpenID Connect" });
                }
                // Built from Request.Scheme and Request.Host rather than from OrigineAuthorityUri
                // as the other actions are, and without the request path base.
                string baseUrl = $"{Request.Scheme}://{Request.Host}";
                string redirectUri = tenantOptions.RedirectUri ?? baseUrl + "/sso/oidc/callback/" + appTenantId;
                string postLogoutRedirectUri = tenantOptions.PostLogoutRedirectUri ?? baseUrl;
                // GrantTypes and TokenEndpointAuthMethod are fixed values, the rest comes from the
                // tenant options; a ContactEmail metadata entry becomes the single contact,
                // otherwise the list is empty, and a null Metadata throws and ends in the generic
                // 500 branch.
                SsoServiceProviderMetadataDto metadata = new SsoServiceProviderMetadataDto {
                    ClientId = tenantOptions.ClientId,
                    ClientName = tenantOptions.DisplayName,
                    Issuer = baseUrl,
                    RedirectUris = new List<string> { redirectUri },
                    PostLogoutRedirectUris = new List<string> { postLogoutRedirectUri },
                    ApplicationType = "web",
                    GrantTypes = new List<string> { "authorization_code" },
                    ResponseTypes = new List<string> { tenantOptions.ResponseType },
                    Scope = tenantOptions.Scopes,
                    TokenEndpointAuthMethod = "client_secret_post",
                    RequirePkce = tenantOptions.UsePkce,
                    Claims = new Dictionary<string, string> {
                        { "email", tenantOptions.EmailClaimType },
                        { "name", tenantOptions.NameClaimType },
                        { "given_name", tenantOptions.GivenNameClaimType },
                        { "family_name", tenantOptions.FamilyNameClaimType },
                        { "sub", tenantOptions.SubjectClaimType }
                    },
                    Contacts = tenantOptions.Metadata.ContainsKey("ContactEmail")
                        ? new List<string> { tenantOptions.Metadata["ContactEmail"] }
                        : new List<string>(),
                    MetadataUri = baseUrl + "/sso/metadata/" + appTenantId
                };
                _logger.LogInformation("Métadonnées SP générées pour le tenant {AppTenantId}", appTenantId);
                return Ok(metadata);
            } catch (KeyNotFoundException ex) {
                _logger.LogWarning(ex, "Tenant non trouvé : {AppTenantId}", appTenantId);
                return NotFound(new { error = "Tenant '" + appTenantId + "' non trouvé" });
            } catch (Exception ex) {
                // Unlike the other actions, an InvalidOperationException is not caught separately
                // here, so it also answers 500.
                _logger.LogError(ex, "Erreur lors de la génération des métadonnées SP pour {AppTenantId}", appTenantId);
                return StatusCode(500, new { error = "Erreur lors de la génération des métadonnées" });
            }
        }
    }
}
