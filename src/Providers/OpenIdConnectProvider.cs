/*
 * Runs one tenant's OpenID Connect authorization code flow. GenerateAuthorizationUrlAsync creates
 * a random state and, when PKCE is on, a code verifier. It keeps them in the memory cache for ten
 * minutes with the return URL, under a key scoped to the tenant. HandleCallbackAsync must then
 * receive the code and that same state while the entry still sits in this process's cache. It
 * consumes the entry, posts the code to the token endpoint and reads claims from the userinfo
 * endpoint with the access token. GenerateLogoutUrlAsync builds the end-session URL, and
 * ValidateState checks a state without consuming it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jalvoto.Core6.Sso.Abstractions;
using Jalvoto.Core6.Sso.Dto;
using Jalvoto.Core6.Sso.Extensions;
using Jalvoto.Core6.Sso.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Jalvoto.Core6.Sso.Providers;

/// <summary>
/// Provider pour OpenID Connect
/// </summary>
public class OpenIdConnectProvider : ISsoProvider
{
    /// <summary>
    /// Copied from the options at construction; it is part of every cache key and must match the
    /// tenant stored with a state for a callback to be accepted.
    /// </summary>
    private readonly string _appTenantId;
    private readonly OpenIdConnectTenantOptions _options;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<OpenIdConnectProvider> _logger;
    
    // Clé de cache pour stocker l'état de la requête d'autorisation
    private const string STATE_CACHE_PREFIX = "SSO_OIDC_STATE_";
    /// <summary>
    /// Lifetime of a cached state entry; a callback that arrives after it finds no entry and is
    /// rejected as invalid or expired.
    /// </summary>
    private const int STATE_EXPIRATION_MINUTES = 10;

    public ESsoType SsoType => ESsoType.OpenIdConnect;

    public OpenIdConnectProvider(
        OpenIdConnectTenantOptions options,
        IHttpClientFactory httpClientFactory,
        IHttpContextAccessor httpContextAccessor,
        IMemoryCache memoryCache,
        ILogger<OpenIdConnectProvider> logger)
    {
        _appTenantId = options.AppTenantId;
        _options = options;
        _httpClientFactory = httpClientFactory;
        _httpContextAccessor = httpContextAccessor;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    /// <summary>
    /// Génère l'URL d'autorisation OpenID Connect
    /// </summary>
    public Task<SsoRedirectDto> GenerateAuthorizationUrlAsync(
        string? returnUrl = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Génération de l'URL d'autorisation OpenID Connect pour le tenant {AppTenantId}", _appTenantId);

        var state = GenerateState();
        // The verifier exists only when UsePkce is set, and the challenge is derived from it, so
        // both are null otherwise.
        var codeVerifier = _options.UsePkce ? GenerateCodeVerifier() : null;
        var codeChallenge = codeVerifier != null ? GenerateCodeChallenge(codeVerifier) : null;

        // Stocker l'état et le code_verifier en cache
        var stateData = new StateData
        {
            AppTenantId = _appTenantId,
            State = state,
            CodeVerifier = codeVerifier,
            ReturnUrl = returnUrl,
            CreatedAt = DateTime.UtcNow
        };

        // Absolute expiration: the entry is dropped ten minutes after the URL is built, whether or
        // not a callback ever uses it.
        _memoryCache.Set(GetStateCacheKey(state), stateData, TimeSpan.FromMinutes(STATE_EXPIRATION_MINUTES));

        // Construire les paramètres de l'URL d'autorisation
        var redirectUri = _options.RedirectUri ?? GetCallbackUrl();
        
        // ExchangeCodeForTokenAsync resolves redirect_uri the same way, because the token request
        // must repeat the exact value sent here.
        var queryParams = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["redirect_uri"] = redirectUri,
            ["response_type"] = _options.ResponseType,
            ["scope"] = _options.Scopes,
            ["state"] = state
        };

        // S256 is declared because GenerateCodeChallenge sends the base64url SHA-256 of the
        // verifier, not the verifier itself.
        if (_options.UsePkce && codeChallenge != null)
        {
            queryParams["code_challenge"] = codeChallenge;
            queryParams["code_challenge_method"] = "S256";
        }

        var authorizationUrl = BuildUrl(_options.AuthorizationEndpoint, queryParams);

        _logger.LogDebug("URL d'autorisation générée pour le tenant {AppTenantId}", _appTenantId);

        // Nothing here awaits I/O, so an already completed task is returned.
        return Task.FromResult(new SsoRedirectDto
        {
            AppTenantId = _appTenantId,
            AuthorizationUrl = authorizationUrl,
            State = state
        });
    }

    /// <summary>
    /// Traite le callback et échange le code contre un token
    /// </summary>
    public async Task<SsoUserInfoDto?> HandleCallbackAsync(
        string code,
        string? state = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Traitement du callback OpenID Connect pour le tenant {AppTenantId}", _appTenantId);

        // A missing code throws before the cache is read, so the state entry stays available for a
        // later attempt.
        if (string.IsNullOrEmpty(code))
            throw new ArgumentException("Le code d'autorisation est requis", nameof(code));

        // Récupérer le state stocké pour ce tenant
        StateData? stateData = null;
        string? codeVerifier = null;
        // With no state, no lookup happens and the check below throws.
        if (!string.IsNullOrEmpty(state))
        {
            var cacheKey = GetStateCacheKey(state);
            // The entry is removed as soon as it is read, so a second callback with the same state
            // finds nothing and is rejected, even if the token exchange below fails.
            if (_memoryCache.TryGetValue(cacheKey, out StateData? cachedState) && cachedState != null)
            {
                stateData = cachedState;
                codeVerifier = stateData.CodeVerifier;
                // Supprimer le state du cache après utilisation
                _memoryCache.Remove(cacheKey);
            }
        }

        // A missing or expired entry and an entry stored for another tenant both end the callback
        // with an ArgumentException, after a warning is logged.
        if (stateData == null || stateData.AppTenantId != _appTenantId)
        {
            _logger.LogWarning("State invalide ou expiré lors du callback pour le tenant {AppTenantId}", _appTenantId);
            throw new ArgumentException("Le state est invalide ou expiré", nameof(state));
        }

        // Échanger le code contre un token
        var tokenResponse = await ExchangeCodeForTokenAsync(code, codeVerifier, cancellationToken);

        // Obtenir les informations utilisateur depuis l'endpoint userinfo
        var userInfo = await GetUserInfoAsync(tokenResponse.AccessToken!, cancellationToken);
        
        // Ajouter le AppTenantId, SsoType, les tokens et le returnUrl à userInfo
        userInfo.AppTenantId = _appTenantId;
        userInfo.SsoType = SsoType;
        userInfo.AccessToken = tokenResponse.AccessToken;
        userInfo.IdToken = tokenResponse.IdToken;
        userInfo.RefreshToken = tokenResponse.RefreshToken;
        userInfo.ReturnUrl = stateData.ReturnUrl;
        // ExpiresIn stays 0 when the response has no expires_in, and TokenExpiresAt is then left
        // unset; with 3600 it becomes now plus one hour.
        if(tokenResponse.ExpiresIn > 0)
            userInfo.TokenExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);

        _logger.LogInformation("Informations utilisateur récupérées pour {Email} (tenant: {AppTenantId}), token expire à {ExpiresAt}", 
            userInfo.Email, _appTenantId, userInfo.TokenExpiresAt);

        return userInfo;
    }

    /// <summary>
    /// Génère l'URL de déconnexion OpenID Connect
    /// </summary>
    public Task<string?> GenerateLogoutUrlAsync(string? idToken = null, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Génération de l'URL de déconnexion OpenID Connect pour le tenant {AppTenantId}", _appTenantId);

        // Without a configured target, the user is sent back to the application root derived from
        // the current request (see GetBaseUrl).
        var postLogoutRedirectUri = _options.PostLogoutRedirectUri ?? GetBaseUrl();
        
        var queryParams = new Dictionary<string, string>
        {
            ["post_logout_redirect_uri"] = postLogoutRedirectUri,
            ["client_id"] = _options.ClientId
        };

        // id_token_hint is added only when a non-empty ID token is passed.
        if (!string.IsNullOrEmpty(idToken))
        {
            queryParams["id_token_hint"] = idToken;
        }

        var logoutUrl = BuildUrl(_options.EndSessionEndpoint, queryParams);
        return Task.FromResult<string?>(logoutUrl);
    }


    /// <summary>
    /// Vérifie que le state reçu correspond à celui stocké pour ce tenant
    /// </summary>
    public bool ValidateState(string? state)
    {
        // Unlike HandleCallbackAsync, this only reads the entry and leaves it in the cache, so the
        // callback can still consume it afterwards.
        if (string.IsNullOrEmpty(state))
            return false;

        var cacheKey = GetStateCacheKey(state);
        if (!_memoryCache.TryGetValue(cacheKey, out StateData? stateData) || 
            stateData == null || 
            stateData.AppTenantId != _appTenantId)
        {
        _logger.LogWarning("State invalide ou expiré pour le tenant {AppTenantId}: {State}", _appTenantId, state);
            return false;
        }

        return true;
    }

    #region Private Methods

    /// <summary>
    /// Posts a form-encoded authorization_code request with client id and secret in the body, plus
    /// code_verifier under PKCE; a non-success status or a body without access_token throws.
    /// </summary>
    private async Task<TokenResponse> ExchangeCodeForTokenAsync(string code, string? codeVerifier, CancellationToken cancellationToken)
    {
        var redirectUri = _options.RedirectUri ?? GetCallbackUrl();
        
        var parameters = new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri,
            ["client_id"] = _options.ClientId,
            ["client_secret"] = _options.ClientSecret
        };

        if (!string.IsNullOrEmpty(codeVerifier))
        {
            parameters["code_verifier"] = codeVerifier;
        }

        using var httpClient = _httpClientFactory.CreateClient();
        // The timeout is set on the freshly created client before its first request, which
        // HttpClient requires.
        httpClient.Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds);

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.TokenEndpoint);
        request.Content = new FormUrlEncodedContent(parameters);
            
        var response = await httpClient.SendAsync(request, cancellationToken);
            
        // The body is read before the status check so that an error payload can be logged with the
        // status code.
        var content = await response.Content.ReadAsStringAsync(cancellationToken);
            
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Erreur lors de l'échange du code (tenant: {AppTenantId}): {StatusCode} - {Content}", 
                _appTenantId, response.StatusCode, content);
                throw new HttpRequestException($"Erreur lors de l'échange du code : {response.StatusCode}");
        }

        // Field names map through the JsonPropertyName attributes on TokenResponse; a JSON null
        // body or one lacking access_token fails the check below.
        var tokenResponse = JsonSerializer.Deserialize<TokenResponse>(content);
        if (tokenResponse?.AccessToken == null)
        {
            _logger.LogError("Réponse du serveur de tokens invalide (tenant: {AppTenantId})", _appTenantId);
            throw new InvalidOperationException("Réponse du serveur de tokens invalide");
        }

        return tokenResponse;
    }

    /// <summary>
    /// Sends the access token as a Bearer header and maps the claims named by the configured claim
    /// types; a missing subject or email becomes an empty string, other missing claims become null.
    /// </summary>
    private async Task<SsoUserInfoDto> GetUserInfoAsync(string accessToken, CancellationToken cancellationToken)
    {
        using var httpClient = _httpClientFactory.CreateClient();
        httpClient.Timeout = TimeSpan.FromSeconds(_options.HttpTimeoutSeconds);

        using var request = new HttpRequestMessage(HttpMethod.Get, _options.UserInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        var response = await httpClient.SendAsync(request, cancellationToken);

        var content = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError("Erreur lors de la récupération des infos utilisateur (tenant: {AppTenantId}): {StatusCode}", 
                _appTenantId, response.StatusCode);
                throw new HttpRequestException($"Erreur lors de la récupération des infos utilisateur : {response.StatusCode}");
        }

        // Every top-level claim is also copied into AdditionalClaims as text, so nested objects
        // and arrays keep their raw JSON text.
        var claims = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(content);
        if (claims == null)
            throw new InvalidOperationException("Réponse du serveur userinfo invalide");

        return new SsoUserInfoDto
        {
            Subject = GetClaimValue(claims, _options.SubjectClaimType) ?? string.Empty,
            Email = GetClaimValue(claims, _options.EmailClaimType) ?? string.Empty,
            Name = GetClaimValue(claims, _options.NameClaimType),
            GivenName = GetClaimValue(claims, _options.GivenNameClaimType),
            FamilyName = GetClaimValue(claims, _options.FamilyNameClaimType),
            AdditionalClaims = claims.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.ToString())
        };
    }

    /// <summary>
    /// Thirty-two random bytes give 44 base64 characters with one '=' of padding; after trimming it
    /// and swapping '+' and '/' for '-' and '_', the state is a URL-safe string of 43 characters.
    /// </summary>
    private string GenerateState()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }

    /// <summary>
    /// The verifier uses the same encoding as the state, 43 characters, which fits within the 43 to
    /// 128 characters PKCE allows.
    /// </summary>
    private string GenerateCodeVerifier()
    {
        var bytes = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }

    /// <summary>
    /// The SHA-256 hash is also 32 bytes, so the base64url challenge is 43 characters long as well.
    /// </summary>
    private string GenerateCodeChallenge(string codeVerifier)
    {
        using (var sha256 = SHA256.Create())
        {
            var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(codeVerifier));
            return Convert.ToBase64String(hashBytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
    }

    /// <summary>
    /// Keys and values go through EscapeDataString, so a scope of "openid profile" is sent as
    /// openid%20profile; pairs keep the dictionary's insertion order.
    /// </summary>
    private string BuildUrl(string baseUrl, Dictionary<string, string> queryParams)
    {
        var queryString = string.Join("&",
            queryParams.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));
        
        return $"{baseUrl}?{queryString}";
    }

    /// <summary>
    /// A string claim returns its unquoted text; any other kind returns its JSON text, so a number
    /// 42 gives "42".
    /// </summary>
    private string? GetClaimValue(Dictionary<string, JsonElement> claims, string claimName)
    {
        if (claims.TryGetValue(claimName, out var element))
        {
            return element.ValueKind == JsonValueKind.String 
                ? element.GetString() 
                : element.ToString();
        }
        return null;
    }

    /// <summary>
    /// For tenant acme and state abc, the key is SSO_OIDC_STATE_acme_abc.
    /// </summary>
    private string GetStateCacheKey(string state)
    {
        return $"{STATE_CACHE_PREFIX}{_appTenantId}_{state}";
    }

    /// <summary>
    /// Takes the request path up to the first "/sso/" as the application root, so
    /// /portal/sso/logout/acme gives the origin plus /portal. A path without "/sso/" gives just the
    /// origin, and without an HttpContext a fixed localhost URL is returned.
    /// </summary>
    private string GetBaseUrl()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
        {
            _logger.LogWarning("HttpContext non disponible pour générer l'URL de base");
            return "https://localhost";
        }

        string url = string.Empty;
        var part = (httpContext.Request.Path.Value ?? string.Empty).Split("/sso/");
        if (part.Length > 1)
        {
            url = part[0];
        }

        return httpContext.OrigineAuthorityUri().AppendPath(url).ToString().TrimEnd('/');
    }

    private string GetCallbackUrl()
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext == null)
        {
            _logger.LogWarning("HttpContext non disponible pour générer l'URL de callback");
            return "https://localhost";
        }
        
        return httpContext.GetBaseUri().AppendPath($"/sso/oidc/callback/{_appTenantId}").ToString();
        
    }

    #endregion

    #region Inner Classes

    /// <summary>
    /// Maps the token endpoint's snake_case JSON fields; fields not declared here are ignored by
    /// the deserializer.
    /// </summary>
    private class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("token_type")]
        public string? TokenType { get; set; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }

        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }
    }

    /// <summary>
    /// What one authorization request leaves in the cache for its callback: the owning tenant, the
    /// state, the PKCE verifier if any, and the return URL.
    /// </summary>
    private class StateData
    {
        public string AppTenantId { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string? CodeVerifier { get; set; }
        public string? ReturnUrl { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    #endregion
}
