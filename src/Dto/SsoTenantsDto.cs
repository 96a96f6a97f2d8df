/*
 * Wraps the tenant list returned by the tenants endpoint; Tenants starts as an empty list, while
 * DefaultAppTenantId may stay null.
 */
using System.Collections.Generic;
namespace Jalvoto.Core6.Sso.Dto {
    public class SsoTenantsDto {
        public bool Enabled {
            get;
            set;
        }

        public List<SsoTenantInfoDto> Tenants {
            get;
            set;
        } = new List<SsoTenantInfoDto>();

        public string DefaultAppTenantId {
            get;
            set;
        }
    }
}
