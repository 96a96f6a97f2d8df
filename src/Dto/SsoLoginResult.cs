namespace Jalvoto.Core6.Sso.Dto;

/// <summary>
/// Résultat d'une action de connexion SSO
/// </summary>
public class SsoLoginResult
{
    /// <summary>
    /// Target URL for the browser redirect after a sign-in action.
    /// </summary>
    public string RedirectUrl { get; set; } = string.Empty;

    public static SsoLoginResult Redirect(string redirectUrl) =>
        new()
        {
            RedirectUrl = redirectUrl
        };
}
