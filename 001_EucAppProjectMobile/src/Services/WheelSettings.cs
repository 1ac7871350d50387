/*
 * Reads and writes the wheel options in platform Preferences and falls back to a fixed default
 * whenever storage throws or holds nothing usable. Getters read storage on every access, so
 * nothing is cached here. Apply pushes the ping option onto a session before it connects.
 */
using System;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Настройки колеса, к-рые можно менять прямо в приложении (без пересборки):
/// уровень логирования обмена и раскладка телеметрии.
/// Хранится в Preferences.
/// </summary>
public static class WheelSettings
{
    const string KeyLogLevel   = "wheel_log_level";
    const string KeyLayout     = "wheel_layout_name";
    const string KeyPingOnConnect = "wheel_ping_on_connect";
    const string KeyFullScreen    = "wheel_telemetry_full";

    public static WheelLogLevel LogLevel
    {
        get
        {
            // A stored int that matches no enum member falls back to Brief rather than being cast
            // into an undefined value.
            try { int v = Preferences.Get(KeyLogLevel, (int)WheelLogLevel.Brief);
                  return Enum.IsDefined(typeof(WheelLogLevel), v) ? (WheelLogLevel)v : WheelLogLevel.Brief; }
            catch { return WheelLogLevel.Brief; }
        }
        // Write failures are swallowed, so a failed save silently leaves the previous value in
        // place.
        set { try { Preferences.Set(KeyLogLevel, (int)value); } catch { } }
    }

    public static string LayoutName
    {
        // Empty or whitespace-only stored names read back as the default layout, so setting null
        // or "" resets it.
        get { try { var s = Preferences.Get(KeyLayout, ""); return string.IsNullOrWhiteSpace(s) ? "Приборный" : s; } catch { return "Приборный"; } }
        set { try { Preferences.Set(KeyLayout, value ?? ""); } catch { } }
    }

    public static string LevelName(WheelLogLevel l) => l switch
    {
        WheelLogLevel.Off   => L.T("wset.level.off"),
        WheelLogLevel.Brief => L.T("wset.level.brief"),
        WheelLogLevel.Full  => L.T("wset.level.full"),
        _ => l.ToString()
    };

    /// <summary>
    /// The Off hint gets a second text appended; any value outside the three named levels gets an
    /// empty hint.
    /// </summary>
    public static string LevelHint(WheelLogLevel l) => l switch
    {
        WheelLogLevel.Off   => L.T("wset.level.off.hint") + RideLogText.LevelOffAlso,
        WheelLogLevel.Brief => L.T("wset.level.brief.hint"),
        WheelLogLevel.Full  => L.T("wset.level.full.hint"),
        _ => ""
    };

    public static bool PingOnConnect
    {
        // Pinging on connect defaults to on; full-screen telemetry below defaults to off.
        get { try { return Preferences.Get(KeyPingOnConnect, true); } catch { return true; } }
        set { try { Preferences.Set(KeyPingOnConnect, value); } catch { } }
    }
    public static bool TelemetryFullScreen
    {
        get { try { return Preferences.Get(KeyFullScreen, false); } catch { return false; } }
        set { try { Preferences.Set(KeyFullScreen, value); } catch { } }
    }

    /// <summary>Применить к живой сессии (вызывать перед подключением).</summary>
    public static void Apply(WheelSession s)
    {
        // A null session is ignored, and PingOnConnect is the only setting copied onto the
        // session.
        if (s == null) return;
        s.PingOnConnect = PingOnConnect;
    }
}
