/*
 * Stores the voice pulse settings in MAUI Preferences under four keys. Every read and write is
 * wrapped so that a failing store gives the default or does nothing. Minutes and kilometres are
 * clamped when read and when written. Apply copies the stored values into a WheelPulse. ResetAll
 * deletes the keys and can put the same defaults back into a WheelPulse.
 */
using Microsoft.Maui.Storage;
using EucAppProject.Shared.Domain;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сохранённые настройки голосового пульса: в одном месте, с одинаковыми рамками
/// и общим сбросом к умолчаниям.
/// </summary>
public static class WheelPulseSettings
{
    private const string KeyOn = "wheel_pulse_on";
    private const string KeyMin = "wheel_pulse_min";
    private const string KeyKm = "wheel_pulse_km";
    private const string KeyParts = "wheel_pulse_parts";

    public const int MinutesMin = 0;
    public const int MinutesMax = 120;
    public const double KmMin = 0;
    public const double KmMax = 100;

    private const PulseParts DefaultParts = PulseParts.Distance | PulseParts.Battery;

    public static bool Enabled
    {
        get { try { return Preferences.Get(KeyOn, false); } catch { return false; } }
        set { try { Preferences.Set(KeyOn, value); } catch { } }
    }

    public static int EveryMinutes
    {
        // Stored values outside 0–120 are clamped on read. In WheelPulse, 0 turns the time
        // schedule off.
        get { try { return Math.Clamp(Preferences.Get(KeyMin, 10), MinutesMin, MinutesMax); } catch { return 10; } }
        set { try { Preferences.Set(KeyMin, Math.Clamp(value, MinutesMin, MinutesMax)); } catch { } }
    }

    public static double EveryKm
    {
        get { try { return Math.Clamp(Preferences.Get(KeyKm, 0.0), KmMin, KmMax); } catch { return 0; } }
        // Rounded to 0.1 before clamping. For example, 2.46 is stored as 2.5.
        set { try { Preferences.Set(KeyKm, Math.Clamp(Math.Round(value, 1), KmMin, KmMax)); } catch { } }
    }

    public static PulseParts Parts
    {
        // Any stored integer is cast to flags as is.
        get { try { return (PulseParts)Preferences.Get(KeyParts, (int)DefaultParts); } catch { return DefaultParts; } }
        set { try { Preferences.Set(KeyParts, (int)value); } catch { } }
    }

    public static bool Has(PulseParts p) => Parts.HasFlag(p);
    /// <summary>
    /// Read-modify-write: the current flags are read, one part is switched, and the whole set is
    /// written back.
    /// </summary>
    public static void Set(PulseParts p, bool on) => Parts = on ? (Parts | p) : (Parts & ~p);

    /// <summary>Положить сохранённое в кондуктор.</summary>
    public static void Apply(WheelPulse pulse)
    {
        if (pulse == null) return;
        pulse.Enabled = Enabled;
        pulse.EveryMinutes = EveryMinutes;
        pulse.EveryKm = EveryKm;
        pulse.Parts = Parts;
    }

    /// <summary>Забыть всё, что настраивалось; кондуктору, если он передан,
    /// возвращаются умолчания.</summary>
    public static void ResetAll(WheelPulse? pulse = null)
    {
        // A failing removal is ignored, and the passed pulse is still reset.
        try
        {
            Preferences.Remove(KeyOn);
            Preferences.Remove(KeyMin);
            Preferences.Remove(KeyKm);
            Preferences.Remove(KeyParts);
        }
        catch { }
        if (pulse == null) return;
        // These defaults match the getters' fallbacks, so a reset pulse agrees with what a fresh
        // read returns.
        pulse.Enabled = false;
        pulse.EveryMinutes = 10;
        pulse.EveryKm = 0;
        pulse.Parts = DefaultParts;
    }

    public static string Describe() => WheelPulse.DescribeSchedule(Enabled, EveryMinutes, EveryKm);
}
