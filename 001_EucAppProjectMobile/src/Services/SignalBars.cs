/*
 * Turns a connection flag and an optional RSSI into a bar display: hidden when disconnected, zero
 * bars with no reading, otherwise thresholds at -65, -75 and -85 dBm.
 */
namespace EucAppProject.Mobile.Services;

public enum SignalTone { None, Ok, Amber, Bad }

/// <summary>
/// Ряд столбиков уровня связи устройства.
/// </summary>
public readonly record struct SignalBarsState(bool Visible, int Bars, SignalTone Tone, int? RssiDbm);

public static class SignalBarsRule
{
    public static SignalBarsState FromRssi(bool connected, int? rssiDbm)
    {
        if (!connected) return new SignalBarsState(false, 0, SignalTone.None, null);
        if (rssiDbm is not { } d) return new SignalBarsState(true, 0, SignalTone.None, null);
        // -80 dBm fails the first two checks and gives 2 amber bars.
        if (d >= -65) return new SignalBarsState(true, 4, SignalTone.Ok, d);
        if (d >= -75) return new SignalBarsState(true, 3, SignalTone.Ok, d);
        if (d >= -85) return new SignalBarsState(true, 2, SignalTone.Amber, d);
        return new SignalBarsState(true, 1, SignalTone.Bad, d);
    }
}
