/*
 * Carries one SAML 2.0 tenant's resolved settings: the identity, display, host and metadata fields
 * that OpenIdConnectTenantOptions also has, then the identity provider and service provider URLs,
 * optional certificates, attribute names and signature algorithm.
 */
using System.Collections.Generic;
using Jalvoto.Core6.Sso.Abstractions;

namespace Jalvoto.Core6.Sso.Options;

/// <summary>
/// Options résolues d'un tenant SAML 2.0
/// </summary>
public class SamlTenantOptions : ITenantOptions
{
    public string AppTenantId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Enabled starts true, so a tenant is on unless its settings turn it off.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool AutoRedirect { get; set; }
    public List<string> Hosts { get; set; } = new();
    public Dictionary<string, string> Metadata { get; set; } = new();

    public string IdentityProviderUrl { get; set; } = string.Empty;
    public string ServiceProviderEntityId { get; set; } = string.Empty;
    public string AssertionConsumerServiceUrl { get; set; } = string.Empty;
    /// <summary>
    /// The optional values below are null when unset, while the three URLs above start as empty
    /// strings.
    /// </summary>
    public string? SingleLogoutServiceUrl { get; set; }
    public string? SigningCertificate { get; set; }
    public string? EncryptionCertificate { get; set; }
    public string? EmailAttributeName { get; set; }
    public string? NameAttributeName { get; set; }
    public string? SignatureAlgorithm { get; set; }
}
