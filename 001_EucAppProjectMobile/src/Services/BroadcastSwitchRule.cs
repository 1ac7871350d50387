namespace EucAppProject.Mobile.Services;

/// <summary>
/// Переключатель «Трансляция» на главной: включён, пока трансляция идёт или включена в настройках,
/// но не после истечения автоотключения.
/// </summary>
public static class BroadcastSwitchRule
{
    public static bool Toggle(bool broadcasting, bool enabled, bool autoOffDue) => (broadcasting || enabled) && !autoOffDue;
}
