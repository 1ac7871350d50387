namespace EucAppProject.Mobile.Services;

/// <summary>
/// Шторка «Ехать к …» (постоянное уведомление ОС с кнопкой «Стоп»): подсказки видны и при свёрнутом
/// приложении. Уведомление — устройство; здесь его нет, поэтому <see cref="Show"/> отвечает false
/// и подсказки идут голосом и на экране.
/// </summary>
public static class FollowShade
{
    /// <summary>Подпись шторки меняем не чаще, чем раз в столько секунд.</summary>
    public const double MinUpdateSec = 2;

    /// <summary>Нажата «Стоп» в шторке.</summary>
    public static event Action? StopPressed;

    public static string NoShadePhrase => L.T("voice.rfollow.no_shade");

    /// <summary>Обновлять ли подпись: текст сменился и прошло не меньше <see cref="MinUpdateSec"/>.</summary>
    public static bool ShouldUpdate(string oldText, string newText, DateTime lastUtc, DateTime nowUtc)
        => newText != oldText && (nowUtc - lastUtc).TotalSeconds >= MinUpdateSec;

    /// <summary>Поднять шторку; false — шторки на этой платформе нет.</summary>
    public static bool Show(string title, string text) => false;

    public static void Update(string title, string text) { }

    public static void Hide() { }

    /// <summary>Шторка остаётся, когда сразу начинается новое слежение.</summary>
    public static bool KeepOnEnd(bool replaced) => replaced;
}
