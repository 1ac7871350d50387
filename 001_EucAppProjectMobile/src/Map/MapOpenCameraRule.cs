using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Map;

/// <summary>
/// КАМЕРА ОТКРЫТИЯ КАРТЫ: решение, как карта открывается (чистое, без UI).
/// </summary>
public static class MapOpenCameraRule
{
    /// <summary>
    /// Padding around the fitted land frame, with a wider bottom and right edge, likely to leave
    /// room for the corner tools.
    /// </summary>
    public const double PadTop = 40, PadBottom = 100, PadLeft = 30, PadRight = 64;
    public const double FitMaxZoom = 16;

    /// <summary>Что делаем при appear карты.</summary>
    public enum Start
    {
        /// <summary>Попап попросил адрес/маршрут — его решение главнее.</summary>
        Focus = 0,
        /// <summary>Вернулись, камера уже была — восстановить её.</summary>
        Restore = 1,
        /// <summary>Новый запуск: показать рамку суши.</summary>
        FitLand = 2,
        /// <summary>Катаешься — карта ведёт тебя сама.</summary>
        Follow = 3,
        /// <summary>Ничего не менять.</summary>
        Keep = 4,
    }

    /// <summary>
    /// Precedence: a focus request beats following, and following beats everything else. Before the
    /// camera is settled, it fits land unless land is known to be absent. After that, it restores a
    /// saved camera or keeps the current one.
    /// </summary>
    public static Start OnAppear(bool focusRequested, bool following,
        bool settled, bool hasSaved, bool noLand) => !focusRequested
            ? (following ? Start.Follow
               : !settled ? (noLand ? Start.Keep : Start.FitLand)
                          : (hasSaved ? Start.Restore : Start.Keep))
            : Start.Focus;

    /// <summary>Окно чистой рамки: координаты в рамках, углы по порядку
    /// (юг≤север, запад≤восток).</summary>
    public static bool BoxOk(double? south, double? west, double? north, double? east)
    {
        // Any missing corner rejects the box.
        if (south is not { } s || west is not { } w
            || north is not { } n || east is not { } e) return false;
        if (s < -90 || n > 90 || w < -180 || e > 180) return false;
        // Degenerate boxes (south equal to north) pass. A box with west greater than east, such as
        // one crossing the antimeridian, is rejected.
        return s <= n && w <= e;
    }

    public enum Fit { Apply = 0, NoAnswer = 1, NoLand = 2, NoBox = 3, LeftMap = 4, Moved = 5 }

    /// <summary>Ответ движка → решение (чистое): нет ответа — проверяется
    /// раньше всего.</summary>
    public static Fit OnAnswer(bool answered, double landM2, bool boxOk, bool shown, bool settled) =>
        !answered ? Fit.NoAnswer :
        boxOk ? (!shown ? Fit.LeftMap : (settled ? Fit.Moved : Fit.Apply)) :
        landM2 > 0 ? Fit.NoBox : Fit.NoLand;

    /// <summary>Путь выхода-возврата: камера уже была, сохранена и карта
    /// не ведёт пользователя.</summary>
    public static bool ReturnAfterRecreate(bool settled, bool hasSaved, bool following) =>
        settled && hasSaved && !following;

    /// <summary>Новый запуск — любой шаг, кроме Skip.</summary>
    public static bool IsNewLaunch(StartupStep step) => step != StartupStep.Skip;
}
