/*
 * Names four Azure cloud environments as enum values numbered from 0.
 */
namespace Jalvoto.Core6.Sso.Settings {
    public enum AzureCloudInstance {
        Global,
        China,
        Germany,
        USGovernment,
    }
}
