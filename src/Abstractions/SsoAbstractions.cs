/*
 * Defines the contracts the SSO endpoints rely on: ITenantResolver maps an explicit id or host
 * name to ITenantOptions, ISsoProviderFactory supplies the ISsoProvider for a tenant id, the
 * provider builds authorization and logout URLs, checks state and turns a callback code into
 * SsoUserInfoDto, and ISsoUserAuth converts that user info into a login result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalvoto.Core6.Sso;
using Jalvoto.Core6.Sso.Dto;
namespace Jalvoto.Core6.Sso.Abstractions {
    public interface ISsoProvider {
        ESsoType SsoType {
            get;
        }

        Task<SsoRedirectDto> GenerateAuthorizationUrlAsync(string returnUrl = null, CancellationToken cancellationToken = default);
        Task<SsoUserInfoDto> HandleCallbackAsync(string code, string state = null, CancellationToken cancellationToken = default);
        Task<string> GenerateLogoutUrlAsync(string idToken = null, CancellationToken cancellationToken = default);
        bool ValidateState(string state);
    }
    public interface ISsoProviderFactory {
        ISsoProvider GetProvider(string appTenantId);
        void InvalidateCache(string appTenantId);
        void InvalidateAllCache();
    }
    public interface ISsoUserAuth {
        Task<SsoLoginResult> HandleSsoLoginAsync(SsoUserInfoDto ssoUserInfoDto);
    }
    public interface ITenantOptions {
        string AppTenantId {
            get;
            set;
        }

        string DisplayName {
            get;
            set;
        }

        bool Enabled {
            get;
            set;
        }

        bool AutoRedirect {
            get;
            set;
        }

        List<string> Hosts {
            get;
            set;
        }

        Dictionary<string, string> Metadata {
            get;
            set;
        }
    }
    public interface ITenantResolver {
        SsoTenantsDto GetAvailableTenants();
        /// <summary>
        /// Both arguments may be null; the controller passes a null host for logout, callback and
        /// metadata, so those calls rely on the explicit id alone.
        /// </summary>
        ITenantOptions ResolveTenant(string explicitAppTenantId = null, string hostName = null);
        bool TenantExists(string appTenantId);
        ITenantOptions GetDefaultTenant();
    }
}
