using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Map;

/// <summary>
/// ПАМЯТЬ КАМЕРЫ В ПРОЦЕССЕ (общая для всех движков). Только
/// процесс: после перезапуска приложения камера новая.
/// </summary>
public static class MapOpenCameraMemory
{
    /// <summary>
    /// A single lock guards all fields so readers see a consistent set.
    /// </summary>
    static readonly object Gate = new();
    static CameraPosition? _saved;
    static bool _settled;
    static bool _noLand;
    static string? _lastLog;

    public static CameraPosition? Saved { get { lock (Gate) return _saved; } }
    public static bool Settled { get { lock (Gate) return _settled; } }
    public static bool NoLand { get { lock (Gate) return _noLand; } }

    /// <summary>Новый запуск → обнулить, начать заново.</summary>
    public static void NewLaunch()
    {
        lock (Gate) { _saved = null; _settled = false; _noLand = false; _lastLog = null; }
    }

    /// <summary>Карта сказала: суши нет.</summary>
    public static void OnNoLand() { lock (Gate) _noLand = true; }

    /// <summary>Повторяющуюся строку журналим ОДИН раз.</summary>
    public static bool ShouldLog(string line)
    {
        lock (Gate)
        {
            // Only consecutive repeats are suppressed; an alternating A, B, A pattern logs every
            // line.
            if (line == _lastLog) return false;
            _lastLog = line;
            return true;
        }
    }

    /// <summary>Камера остановилась: запомнить, intent закрепляет её.</summary>
    public static void OnCameraStopped(CameraPosition? c, bool intent)
    {
        // Null or non-finite positions are dropped and leave the previous saved camera in place.
        if (!Valid(c)) return;
        // Any stop updates the saved camera, but only an intended stop marks it settled.
        lock (Gate) { _saved = c; if (intent) _settled = true; }
    }

    /// <summary>Попап попросил адрес/маршрут — его решение главнее.</summary>
    public static void OnFocus(CameraPosition? c)
    {
        if (!Valid(c)) return;
        lock (Gate) { _saved = c; _settled = true; }
    }

    /// <summary>Рамка применена: камера закреплена, сохранённая сброшена.</summary>
    public static void OnFitApplied() { lock (Gate) { _settled = true; _saved = null; } }

    static bool Valid(CameraPosition? c) => c is not null
        && double.IsFinite(c.Center.Lat) && double.IsFinite(c.Center.Lon)
        && double.IsFinite(c.Zoom);
}
