using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Привязки событий входа и выхода к API-клиенту на время жизни приложения: любой выход
/// через API сбрасывает службы, привязанные к аккаунту.
/// </summary>
public sealed class LogoutHooks
{
    /// <summary>
    /// Each hook is assigned once here, so this instance should be created once per application
    /// lifetime.
    /// </summary>
    public LogoutHooks(ApiClient api, PushService push, RealtimeService realtime)
    {
        // Both steps swallow their own exceptions, so a failed log flush or push unregister never
        // blocks the logout.
        api.BeforeLogoutAsync = async () =>
        {
            // сначала дослать ожидающий журнал, затем разрешить выход
            try { await AppLogUploader.FlushBeforeLogoutAsync(); } catch { }
            // регистрация Push лежит на сервере под аккаунтом — снять её до выхода
            try { await push.StopAsync(); } catch { }
        };
        api.LoggedIn += () => AppLogUploader.OnLoggedIn(api.LoggedInOwner);
        // Runs after logout, so only local state tied to the old account is cleared here.
        api.LoggedOut += () =>
        {
            AppLogUploader.OnLoggedOut(api.LoggedOutOwner);
            CatchUpUploader.ForgetNotFound();
            UnreadBadge.SignedOut();
            ChatCache.ClearAll();
            // флаг не должен пережить выход
            CaptureTrackSync.TidyPending = false;
            // сначала снять Push, затем сбросить hub
            _ = Task.Run(async () =>
            {
                try { await push.StopAsync(); } catch { }
                try { await realtime.ResetAsync(); } catch { }
            });
        };
    }
}
