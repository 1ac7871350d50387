namespace EucAppProject.Mobile.Services;

/// <summary>Переключатель «Захват» на главной: включён, пока захват идёт или стоит на паузе.</summary>
public static class CaptureWishRule
{
    public static bool Toggle(bool running, CaptureWishState wish) => running || wish != CaptureWishState.Off;
}
