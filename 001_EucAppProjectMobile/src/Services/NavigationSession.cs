using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Pages;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Nav = EucAppProject.Mobile.Controls.Nav;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Единственная сессия навигации по маршруту. Страница живёт в этой сессии, и повторный вход
/// забирает ту же страницу целиком — без повторной загрузки карты.
/// </summary>
public static class NavigationSession
{
    public static TrackNavigatePage? CurrentPage { get; private set; }

    public static string? TrackTitle { get; private set; }

    public static bool IsActive => CurrentPage != null;

    /// <summary>Запускает навигацию. Если сессия уже идёт, спрашивает, заменить ли её;
    /// при отказе возвращает к текущей.</summary>
    /// <param name="localRideId">Черновик, из которого собран маршрут.</param>
    /// <param name="serverRideId">Поездка на сервере, которую продолжили.</param>
    public static async Task StartAsync(Page host, INavigation nav, string title,
        List<RidePointDto> points, string mapBaseUrl, Guid? localRideId = null, Guid? serverRideId = null)
    {
        // Only one session may exist; replacing it shuts the old page down before the new one is
        // created.
        if (CurrentPage != null)
        {
            if (!await host.DisplayAlert(L.T("nav.dup.title"), L.F("nav.dup.body", TrackTitle), L.T("track.local.replace"), L.T("nav.dup.back")))
            { await ReturnAsync(nav); return; }
            // The old page is shut down from outside, and its errors are ignored so that the
            // replacement still goes ahead.
            try { CurrentPage.ShutdownExternally(); } catch { }
            CurrentPage = null;
        }
        TrackTitle = title;
        CurrentPage = new TrackNavigatePage(title, points, mapBaseUrl, localRideId, serverRideId);
        await PushIfNeeded(nav, CurrentPage);
    }

    /// <summary>Возвращает к уже существующей сессии.</summary>
    public static Task ReturnAsync(INavigation nav)
        => CurrentPage != null ? PushIfNeeded(nav, CurrentPage) : Task.CompletedTask;

    /// <summary>Из шторки уведомлений ведёт через навигацию Shell.</summary>
    public static async Task ReturnFromNotificationAsync()
    {
        try
        {
            var nav = Shell.Current?.Navigation;
            if (nav == null || CurrentPage == null) return;
            await PushIfNeeded(nav, CurrentPage);
        }
        catch (Exception ex) { DiagLog.Write("NAV", "возврат из шторки не удался: " + ex.Message); }
    }

    /// <summary>
    /// Only the page that owns the session can clear it, so a late close of a replaced page leaves
    /// the new session intact.
    /// </summary>
    public static void Clear(TrackNavigatePage page)
    {
        if (ReferenceEquals(CurrentPage, page)) { CurrentPage = null; TrackTitle = null; }
    }

    public static string ResolveMapBaseUrl()
    {
        // A non-empty ApiBaseUrl from remote config wins; any failure reading it keeps this
        // default.
        var def = "https://rides-server.example/api";
        try
        {
            var fromConfig = IPlatformApplication.Current?.Services.GetService<RemoteConfig>()?.Current.ApiBaseUrl;
            if (!string.IsNullOrWhiteSpace(fromConfig)) def = fromConfig!;
        }
        catch { }
        return def;
    }

    /// <summary>
    /// A page already on the stack is not pushed again, so returning to a session never duplicates
    /// it.
    /// </summary>
    static Task PushIfNeeded(INavigation nav, Page page)
        => nav.NavigationStack.Contains(page) ? Task.CompletedTask : Nav.Push(nav, page);
}
