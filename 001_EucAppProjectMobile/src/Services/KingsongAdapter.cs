/*
 * Turns raw notification bytes from a KingSong wheel into SvState readings and builds the one
 * request it sends. Push appends each packet to a private buffer, resynchronises on the AA 55
 * header, cuts 20-byte frames whose last two bytes are 5A 5A, and hands them to Apply. Apply fills
 * State from live frames and stores the model name from name frames. FramesOk counts applied
 * frames and decides Recognized. Reset and OnLinkResumed clear the buffer so bytes from an earlier
 * stream never join newer ones. The adapter offers no parameters, periodic commands or writes.
 */
using System.Text;
using System.Text.RegularExpressions;
using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// KingSong на FFE0/FFE1: кадры по 20 байт <c>AA 55</c> … тип в байте 16, <c>5A 5A</c> в конце;
/// числа little-endian. 0xA9 — живой кадр (напряжение ×100, скорость ×100, одометр в метрах
/// со сменой слов, ток ×100, температура ×100); 0xBB — имя модели ASCII.
/// </summary>
public sealed class KingsongAdapter : IWheelAdapter
{
    public const string ServiceFfe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string CharFfe1 = "0000ffe1-0000-1000-8000-00805f9b34fb";
    public const int FrameLen = 20;
    public const byte TypeLive = 0xA9, TypeName = 0xBB;

    /// <summary>
    /// Matches names such as "KS16" or "ks_18" that lack the literal "KS-" or "KSN" prefix: two
    /// digits after KS and an optional separator.
    /// </summary>
    private static readonly Regex KsName = new(@"^KS[-_ ]?(\d{2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private readonly List<byte> _buf = new(128);

    public string Id => "kingsong";
    public string Title => "KingSong";
    public WheelProtocolKind Kind => WheelProtocolKind.KingSong;
    public bool Verified => false;

    /// <summary>Имя рекламы KingSong: «KS-…» или «KSN…».</summary>
    public static bool IsKsName(string? name)
    {
        // A null name becomes empty and matches nothing.
        var n = (name ?? "").Trim();
        return n.StartsWith("KS-", StringComparison.OrdinalIgnoreCase) || n.StartsWith("KSN", StringComparison.OrdinalIgnoreCase)
            || KsName.IsMatch(n);
    }

    /// <summary>Банки по модели из имени: S19/S20/S22 — 30, F22/S16 — 24, S18/16X/18XL — 20, 14/16S/18A — 16; 0 — не знаем.</summary>
    public static int CellsOf(string? name)
    {
        var n = (name ?? "").Trim().ToUpperInvariant();
        // The first matching check wins, so the order fixes the count when a name contains several
        // markers. For example, "KS-S22" returns 30 before any later check is reached.
        if (n.Contains("S22") || n.Contains("S20") || n.Contains("S19")) return 30;
        if (n.Contains("F22") || n.Contains("S16")) return 24;
        if (n.Contains("S18") || n.Contains("16X") || n.Contains("18XL") || n.Contains("18L")) return 20;
        if (n.Contains("14") || n.Contains("16S") || n.Contains("18A")) return 16;
        return 0;
    }

    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // Scores 3 only when the advertisement lists the FFE0 service and the name looks like
        // KingSong; either condition alone gives 0.
        if (!serviceUuids.Any(u => string.Equals(u, ServiceFfe0, StringComparison.OrdinalIgnoreCase))) return 0;
        return IsKsName(bleName) ? 3 : 0;
    }

    /// <summary>Запрос имени модели (кадр 0x9B).</summary>
    public IReadOnlyList<WheelCommand> Probe { get; } = new[] { new WheelCommand(CharFfe1, Frame(0x9B), 150) };

    public int FramesOk { get; private set; }
    public bool Recognized => FramesOk > 0;
    public SvState State { get; } = new SvState();
    /// <summary>
    /// Supplies the timestamp written to LiveUtc on each live frame, and can be replaced.
    /// </summary>
    public Func<DateTime> Clock { private get; set; } = () => DateTime.UtcNow;

    public int Push(byte[] data)
    {
        if (data == null || data.Length == 0) return 0;
        _buf.AddRange(data);
        int n = 0;
        while (true)
        {
            int start = -1;
            // Looks for the two-byte header from the front of the buffer each round.
            for (int i = 0; i + 1 < _buf.Count; i++) if (_buf[i] == 0xAA && _buf[i + 1] == 0x55) { start = i; break; }
            // With no header, everything is dropped except a trailing 0xAA, which may be the first
            // half of a header split across two packets.
            if (start < 0) { int keep = _buf.Count > 0 && _buf[^1] == 0xAA ? 1 : 0; _buf.RemoveRange(0, _buf.Count - keep); return n; }
            // Bytes before the header can never start a frame, so they are discarded.
            if (start > 0) _buf.RemoveRange(0, start);
            // An incomplete frame stays buffered until the next packet arrives.
            if (_buf.Count < FrameLen) return n;
            var f = _buf.GetRange(0, FrameLen).ToArray();
            // A header whose frame lacks the 5A 5A tail is treated as a false match. Only its two
            // header bytes are dropped, so a real header later in those 20 bytes is still found on
            // the next pass.
            if (f[18] != 0x5A || f[19] != 0x5A) { _buf.RemoveRange(0, 2); continue; }
            _buf.RemoveRange(0, FrameLen);
            // Frames with an unknown type byte are consumed but not counted. The return value is
            // the number of frames applied in this call, not FramesOk.
            if (Apply(f)) { FramesOk++; n++; }
        }
    }

    private bool Apply(byte[] f)
    {
        switch (f[16])
        {
            case TypeLive:
                var s = State;
                // Raw fields are hundredths. For example, bytes 2–3 reading 8400 give 84.00 V, and
                // a speed of -1250 gives -12.5 km/h because speed, current and temperature are
                // signed.
                s.VoltageV = Wire.U16LE(f, 2) / 100.0;
                s.SpeedKmh = Wire.I16LE(f, 4) / 100.0;
                s.TotalMeters = Wire.U32WordSwappedLE(f, 6);
                s.HasOdometer = true;
                // A negative StartMeters counts as unset, so the first live frame after that
                // records the odometer the ride started from.
                if (s.StartMeters < 0) s.StartMeters = s.TotalMeters;
                s.BatteryA = Wire.I16LE(f, 10) / 100.0;
                s.TempC = Wire.I16LE(f, 12) / 100.0;
                s.LiveUtc = Clock();
                s.HasLive = true;
                return true;
            case TypeName:
                // The name sits in bytes 2 to 15; trailing NULs and spaces are cut, and an empty
                // result keeps the previous ModelName.
                var name = Encoding.ASCII.GetString(f, 2, 14).TrimEnd('\0', ' ');
                if (name.Length > 0) State.ModelName = name;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Кадр запроса: AA 55, нули, тип в байте 16, 14 5A 5A.</summary>
    private static byte[] Frame(byte type)
    {
        var f = new byte[FrameLen];
        // Only the header, type, byte 17 and the tail are set; the payload bytes stay zero.
        f[0] = 0xAA; f[1] = 0x55; f[16] = type; f[17] = 0x14; f[18] = 0x5A; f[19] = 0x5A;
        return f;
    }

    public void Reset() { _buf.Clear(); FramesOk = 0; State.Reset(); }
    public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;
    public IReadOnlyList<WheelCommand> OnRecognized() => Array.Empty<WheelCommand>();
    /// <summary>
    /// A resumed link may deliver a fresh stream, so a half-received frame from before the break is
    /// thrown away rather than spliced onto it.
    /// </summary>
    public void OnLinkResumed() => _buf.Clear();
    public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc) => Array.Empty<WheelCommand>();
    public string? TakeNote() => null;
    public string WriteChar => CharFfe1;
    public IReadOnlyList<string> Groups => Array.Empty<string>();
    /// <summary>
    /// With no parameters listed, Read, Command, Blocked and ForgetSent below have nothing to act
    /// on and return empty or null.
    /// </summary>
    public IReadOnlyList<WheelParam> Params => Array.Empty<WheelParam>();
    public int? Read(WheelParam p) => null;
    public IReadOnlyList<byte[]> Command(WheelParam p, int value) => Array.Empty<byte[]>();
    public string? Blocked(WheelParam p) => null;
    public void ForgetSent(WheelParam p, int? before) { }
    /// <summary>
    /// The model part is appended only after a name frame has set ModelName.
    /// </summary>
    public string Describe() => L.T("svad.desc.proto") + Title + (State.ModelName.Length > 0 ? ", " + State.ModelName : "");
    public string? Stats() => $"кадров {FramesOk}";
}
