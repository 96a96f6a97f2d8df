/*
 * Describes one tenant in a tenant listing; the string properties start empty rather than null,
 * and SsoType defaults to 0.
 */
namespace Jalvoto.Core6.Sso.Dto {
    public class SsoTenantInfoDto {
        public string AppTenantId {
            get;
            set;
        } = string.Empty;

        public string DisplayName {
            get;
            set;
        } = string.Empty;

        public ESsoType SsoType {
            get;
            set;
        }

        public bool Enabled {
            get;
            set;
        }
    }
}
