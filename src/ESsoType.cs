/*
 * Names the two SSO protocol kinds; since values start at 1, a default of 0 matches neither.
 */
using Jalvoto.Core6.Abstractions.CodeGen;
namespace Jalvoto.Core6.Sso {
    [TypeScriptExportEnum]
    public enum ESsoType {
        OpenIdConnect = 1,
        Saml = 2,
    }
}
