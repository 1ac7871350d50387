/*
 * Centralises the sign-in gate: which toggles, links and tabs need an account, when a control is
 * dimmed, and which header, banner and prompt texts appear while signed out.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Единое правило для страниц и переключателей, которым нужен вход.
/// </summary>
public static class SignInGate
{
    public const double DimOpacity = 0.4;

    /// <summary>
    /// Приглашение показывается только когда точно известно, что входа нет.
    /// </summary>
    public static bool SignedOut(AppState st) => st is { SignInKnown: true, HasToken: false };

    public static bool ToggleNeedsSignIn(string key) => key is "live" or "cap";

    /// <summary>
    /// A toggle dims only when the user is signed out, its key is "live" or "cap", and it is not
    /// running; a running toggle keeps full opacity.
    /// </summary>
    public static bool DimToggle(bool signedOut, string key, bool running) => signedOut && ToggleNeedsSignIn(key) && !running;

    /// <summary>
    /// This is an exact, case-sensitive match on the hint text.
    /// </summary>
    public static bool LinkNeedsSignIn(string hint) => hint == "Охота на лис";

    public static bool TabNeedsSignIn(string route) => route is "tab_live" or "tab_people";

    public static double Opacity(bool dim) => dim ? DimOpacity : 1.0;

    public static string Why => L.T("signgate.why");
    public static string HeaderSignedOut => L.T("signgate.header.signed_out");

    public static string Header(bool signedOut, string nick) => signedOut ? HeaderSignedOut : RideUiText.HeaderTitle(nick);

    public static string BannerTitle => L.T("signgate.banner.title");
    public static string BannerText => L.T("signgate.banner.text");
    public static string BannerCompact => L.T("signgate.banner.compact");
    public static string BannerAction => L.T("signgate.banner.action");

    public static string AskText(string what) => L.F("signgate.ask", what);
}
