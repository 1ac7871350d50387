/*
 * Captures the two 16-byte frames of an SvState as copies, with flags saying which frame was
 * actually received, and later compares them with the live state. Take copies the buffers, Read
 * decodes one parameter from the copy with the same offset and FromWire rule as WheelParams.Read,
 * and Diff walks the writable parameters to list those whose value has changed since the snapshot.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Снимок буфера; флаги HasSettings/HasModes отличают «кадр не снимался».</summary>
public sealed class WheelParamSnapshot
{
    public DateTime TakenUtc { get; init; }
    public byte[] Settings { get; init; } = new byte[16];
    public byte[] Modes { get; init; } = new byte[16];
    public bool HasSettings { get; init; }
    public bool HasModes { get; init; }
    public bool IsComplete => HasSettings && HasModes;

    public static WheelParamSnapshot Take(SvState? s, DateTime utc)
    {
        // && binds tighter than ||, so null is returned when the state is null or when neither
        // frame has arrived; one received frame is enough.
        if (s == null || s.HasSettings == false && s.HasModes == false) return null;
        // The buffers are cloned so that later updates to the state's arrays leave the snapshot
        // unchanged.
        return new WheelParamSnapshot
        {
            TakenUtc = utc,
            Settings = (byte[])s.Settings.Clone(),
            Modes = (byte[])s.Modes.Clone(),
            HasSettings = s.HasSettings,
            HasModes = s.HasModes,
        };
    }

    /// <summary>Отображаемое значение параметра этого снимка; null — кадр не снимался.</summary>
    public int? Read(WheelParam p)
    {
        if (p == null) return null;
        var buf = p.Frame == WheelParamFrame.Settings ? Settings : Modes;
        bool have = p.Frame == WheelParamFrame.Settings ? HasSettings : HasModes;
        if (!have || p.Offset < 0 || p.Offset >= buf.Length) return null;
        return WheelParams.FromWire(p, buf[p.Offset]);
    }

    /// <summary>Расхождения относительно текущего состояния: список (параметр, было, стало).
    ///  Только записываемые параметры.</summary>
    public IReadOnlyList<(WheelParam P, int Was, int Now)> Diff(SvState s)
    {
        var list = new List<(WheelParam, int, int)>();
        if (s == null) return list;
        foreach (var p in WheelParams.All)
        {
            if (p.Writable == false) continue;
            int? was = Read(p), now = WheelParams.Read(p, s);
            // A parameter is listed only when both sides are known and differ; for example, brake
            // 40 in the snapshot and 55 now gives (brake, 40, 55).
            if (was != null && now != null && was.Value != now.Value) list.Add((p, was.Value, now.Value));
        }
        return list;
    }
}
