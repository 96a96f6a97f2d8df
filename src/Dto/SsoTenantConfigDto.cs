/*
 * Carries a tenant's SSO settings to the client; the controller fills AuthenticationUrl only when
 * the tenant is both enabled and auto-redirecting, and otherwise it stays null.
 */
using Jalvoto.Core6.Abstractions.CodeGen;
namespace Jalvoto.Core6.Sso.Dto {
    [TypeScriptExportClass]
    public class SsoTenantConfigDto {
        public string AppTenantId {
            get;
            set;
        } = string.Empty;

        public string DisplayName {
            get;
            set;
        } = string.Empty;

        public bool Enabled {
            get;
            set;
        }

        public bool AutoRedirect {
            get;
            set;
        }

        public string AuthenticationUrl {
            get;
            set;
        }
    }
}
