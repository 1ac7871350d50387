/*
 * Turns raw notifications from a Begode/Gotway wheel into updates on a shared SvState, and turns
 * setting choices into short ASCII writes on FFE1. Push is the entry point for incoming data. It
 * sends short printable notifications to NoteBanner; everything else goes into a byte buffer that
 * is resynchronised on the 55 AA header and checked for the 5A tail, and each 24-byte frame is
 * passed by its tag through Apply to a parse method. Recognized combines good-frame counts, the
 * firmware banner, tag 7 and tag 255 frames and the BLE name. Periodic and OnRecognized keep
 * asking for banners that are still missing. Params, Read and Command expose the settings, and
 * Reset clears everything gathered from a link.
 */
using System.Text;

using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Begode / Gotway stock protocol on the FFE0/FFE1 service. The wheel
/// streams 24-byte frames that start with <c>55 AA</c>, carry their tag at
/// byte 18 and end with <c>5A 5A 5A 5A</c>. Numbers are big-endian. Firmware
/// and model banners (<c>NAME…</c>, <c>GW…</c>, <c>MPU…</c>) arrive as short
/// ASCII notifications. Settings are written as single ASCII letters on FFE1.
/// </summary>
public sealed partial class BegodeAdapter : IWheelAdapter
{
    public string Id => "begode";
    /// <summary>
    /// Firmware is set only by NoteBanner, so the title stays generic for GW banners, for BF
    /// banners and until any banner arrives.
    /// </summary>
    public string Title => Firmware switch
    {
        BegodeFirmware.ExtremeBull => "Begode (ExtremeBull)",
        BegodeFirmware.Freestyl3r => "Begode (Freestyl3r)",
        _ => "Begode / Gotway",
    };
    public WheelProtocolKind Kind => WheelProtocolKind.BegodeStock;
    public bool Verified => true;

    // ---------------------------------------------------------------------
    // Protocol constants
    // ---------------------------------------------------------------------

    public const string ServiceFfe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string CharFfe1 = "0000ffe1-0000-1000-8000-00805f9b34fb";
    /// <summary>
    /// Every command from Probe, OnRecognized, Periodic and Command is written to this same
    /// characteristic.
    /// </summary>
    public string WriteChar => CharFfe1;

    /// <summary>
    /// Values are compared with byte 18 of a frame. The two cell tags map to BMS 1 and 2 through
    /// tag - 1, and tag 255 marks a frame that rules this adapter out.
    /// </summary>
    public const int TagLive = 0, TagBms = 1, TagCells1 = 2, TagCells2 = 3, TagTotals = 4, TagExtra = 7, TagPid = 255;

    /// <summary>
    /// Delay attached to the 'V' writes in Probe and Periodic, and to the first 'N' write in Probe,
    /// so replies are not crowded together.
    /// </summary>
    public const int GapMs = 150;

    public const string PMax = "gw_max";
    public const string PPedals = "gw_pedals";
    public const string PAlarms = "gw_alarms";
    public const string PRoll = "gw_roll";
    public const string PMiles = "gw_miles";
    public const string PLight = "gw_light";
    public const string PLed = "gw_led";
    public const string PVolume = "gw_volume";
    public const string AHorn = "gw_horn";
    public const string ACalibrate = "gw_calibrate";

    public SvState State { get; } = new SvState { ScaledVolts = true };
    /// <summary>
    /// ParseLive takes its timestamps from this clock, so the value given to the voltage guard and
    /// State.LiveUtc can be replaced with a fixed time.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public VoltageGuard Volts { get; } = new VoltageGuard();
    public string BleName { get; set; } = "";

    /// <summary>
    /// Sends 'V' and then 'N' on connect. Periodic sends the same two letters later while Firmware
    /// or ModelName is still missing.
    /// </summary>
    public IReadOnlyList<WheelCommand> Probe { get; } = new[]
    {
        new WheelCommand(CharFfe1, new[] { (byte)'V' }, GapMs),
        new WheelCommand(CharFfe1, new[] { (byte)'N' }, GapMs),
    };

    /// <summary>
    /// StockName matches these prefixes without regard to case, and only after it has rejected
    /// names beginning with SV.
    /// </summary>
    private static readonly string[] StockNames =
    {
        "Gotway", "GotWay", "Begode", "RS_", "RS-", "Master", "Hero", "MSP", "MSX",
        "EX", "T3", "T4", "Mten", "MCM", "Nikola", "Tesla", "Monster",
    };

    /// <summary>
    /// Holds bytes across notifications until a whole 24-byte frame is present. Push only ever
    /// removes bytes from the front.
    /// </summary>
    private readonly List<byte> _buf = new(256);

    /// <summary>
    /// Scale at the last live frame. 0 means no live frame yet, so the first scale that is set does
    /// not reset the voltage guard.
    /// </summary>
    private int _scaleSeen;
    private int _lastLiveRaw;
    private System.DateTime _lastLiveRawUtc;

    public const int BmsRatioKeep = 9;
    private readonly List<double> _bmsRatios = [];
    public const double BmsPairMaxSec = 1.5;

    /// <summary>Bytes that did not frame. Exposed for the diagnostics dump.</summary>
    public long GarbageBytes { get; private set; }
    public long BytesIn { get; private set; }

    // ---------------------------------------------------------------------
    // Per-frame parsing
    // ---------------------------------------------------------------------

    public int FramesOk { get; private set; }
    public int FramesBad { get; private set; }
    public BegodeFirmware Firmware { get; private set; } = BegodeFirmware.Unknown;
    public bool SeenExtra { get; private set; }
    public bool SeenBf { get; private set; }
    /// <summary>Counts of each frame tag seen so far.</summary>
    public readonly Dictionary<int, int> FrameCounts = [];

    public string FirmwareText { get; private set; } = "";
    public string ModelName { get; private set; } = "";
    public string Imu { get; private set; } = "";
    public int Pedals { get; private set; } = -1;
    public int AlarmMode { get; private set; } = -1;
    public int Roll { get; private set; } = -1;
    public int Miles { get; private set; } = -1;
    public int PowerOffMin { get; private set; } = -1;
    public int TiltbackKmh { get; private set; } = -1;
    public int LedMode { get; private set; } = -1;
    public int Light { get; private set; } = -1;
    public int Alerts { get; private set; } = -1;
    public double BmsVolts { get; private set; }
    public double BmsAmps { get; private set; }
    public int BmsCellsSeen { get; private set; }
    public double MotorTempC { get; private set; } = double.NaN;
    public long TripMetersFromWheel { get; private set; } = -1;

    /// <summary>
    /// Reports the override only when it came from the BMS source, and 0 otherwise.
    /// </summary>
    public int BmsCells => State.CellsOverrideSource == CellsSource.Bms
        ? State.CellsOverride : 0;
    /// <summary>
    /// Keys are bms * 100 + block * 8 + cell, so BMS 2, block 1, cell 3 is slot 211. Each cell
    /// stays distinct across both packs and all blocks.
    /// </summary>
    private readonly HashSet<int> _cellsSeen = [];

    /// <summary>Pedal mode as reported in the totals frame; -1 when out of range.</summary>
    public static int PedalsFromFrame(int raw)
        => raw < 0 || raw > 2 ? -1 : 2 - raw;

    /// <summary>
    /// Only a GW, JN or CF banner or any tag 7 frame counts as evidence. An unknown firmware or a
    /// BF banner does not.
    /// </summary>
    public bool StockEvidence
        => Firmware is BegodeFirmware.Gotway or BegodeFirmware.ExtremeBull or BegodeFirmware.Freestyl3r
           || SeenExtra;

    public static bool StockName(string? bleName)
    {
        var name = (bleName ?? "").Trim();
        // Whitespace and null are handled first, so a null or blank name returns false and never
        // reaches the prefix loop.
        if (name.Length == 0 || name.StartsWith("SV", StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var prefix in StockNames)
            if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Needs at least one good frame, no tag 255 frame and no BF banner. Beyond that it needs
    /// either stock evidence or a stock BLE name. A name-only match also needs 50 good frames: with
    /// a matching name and no banner, 49 frames gives false and 50 gives true.
    /// </summary>
    public bool Recognized
        => FramesOk > 0 && !SeenBf && Firmware != BegodeFirmware.Smirnov
           && (StockEvidence || (StockName(BleName) && FramesOk >= 50));

    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // Scores 0 when the FFE0 service is not advertised, 2 when the name also matches a stock
        // prefix, and 1 otherwise.
        if (!serviceUuids.Any(u => string.Equals(u, ServiceFfe0, StringComparison.OrdinalIgnoreCase)))
            return 0;
        return StockName(bleName) ? 2 : 1;
    }

    /// <summary>The ASCII banner carried by a notification, or null when the
    /// bytes are not one.</summary>
    public static string? BannerOf(byte[] data)
    {
        // Anything from 2 to 40 bytes may be a banner. A frame that holds 0xAA fails the printable
        // test below, so a real frame is never taken for a banner.
        if (data == null || data.Length < 2 || data.Length > 40) return null;
        foreach (var b in data)
        {
            // NUL bytes are skipped here, and the trim below strips them from the ends.
            if (b == 0) continue;
            if ((b < 32 || b > 126) && b != 13 && b != 10) return null;
        }
        var s = Encoding.ASCII.GetString(data).Trim('\0', ' ', '\r', '\n');
        // Prefix tests are case-sensitive. A printable notification with any other prefix returns
        // null, and Push then feeds it to the frame scanner.
        if (s.StartsWith("NAME") || s.StartsWith("GW") || s.StartsWith("JN") ||
            s.StartsWith("CF") || s.StartsWith("BF") || s.StartsWith("MPU"))
            return s;
        return null;
    }

    /// <summary>
    /// Returns true when the banner was used. NAME and MPU banners never change Firmware.
    /// </summary>
    public bool NoteBanner(string s)
    {
        if (s.StartsWith("NAME"))
        {
            // Strips the NAME prefix and any leading ':', '=' or spaces, so "NAME=XYZ" gives
            // "XYZ". An empty result leaves State.ModelName unchanged.
            ModelName = s.Substring(4).TrimStart(':', '=', ' ').Trim();
            if (ModelName.Length > 0) State.ModelName = ModelName;
            return true;
        }
        if (s.StartsWith("MPU"))
        {
            // Keeps at most seven characters. ParseLive compares them with MPU6500 to pick its
            // temperature formula.
            Imu = s.Substring(0, Math.Min(7, s.Length)).Trim();
            return true;
        }
        var fw = s.StartsWith("GW") ? BegodeFirmware.Gotway
               : s.StartsWith("JN") ? BegodeFirmware.ExtremeBull
               : s.StartsWith("CF") ? BegodeFirmware.Freestyl3r
               : s.StartsWith("BF") ? BegodeFirmware.Smirnov
               : BegodeFirmware.Unknown;
        if (fw == BegodeFirmware.Unknown) return false;
        Firmware = fw;
        // Drops the two-letter prefix, so "GW1234" stores "1234". Describe later shows it after "
        // v".
        FirmwareText = s.Substring(2).Trim();
        State.FirmwareText = FirmwareText;
        return true;
    }

    /// <summary>Feed one notification. Returns the number of frames decoded.</summary>
    public int Push(byte[] data)
    {
        if (data == null || data.Length == 0) return 0;
        BytesIn += data.Length;
        // The banner test runs on one whole notification. A banner split across two notifications
        // goes to the frame buffer instead.
        var banner = BannerOf(data);
        if (banner != null)
        {
            NoteBanner(banner);
            return 0;
        }
        _buf.AddRange(data);
        var decoded = 0;
        while (true)
        {
            var start = -1;
            // Scans from the front for the first 55 AA pair, which marks a possible frame start.
            for (var i = 0; i + 1 < _buf.Count; i++)
            {
                if (_buf[i] == 0x55 && _buf[i + 1] == 0xAA) { start = i; break; }
            }
            if (start < 0)
            {
                // A trailing 55 may be the first half of the next header.
                var keep = _buf.Count > 0 && _buf[^1] == 0x55 ? 1 : 0;
                GarbageBytes += _buf.Count - keep;
                _buf.RemoveRange(0, _buf.Count - keep);
                return decoded;
            }
            // Bytes before the header are dropped and counted, so index 0 is always a header from
            // here on.
            if (start > 0)
            {
                GarbageBytes += start;
                _buf.RemoveRange(0, start);
            }
            // For 55 AA 5A 55 AA, the first header sits right before a second one, so three bytes
            // are dropped and the scan starts again at the second header.
            if (_buf.Count >= 5 && _buf[2] == 0x5A && _buf[3] == 0x55 && _buf[4] == 0xAA)
            {
                GarbageBytes += 3;
                _buf.RemoveRange(0, 3);
                continue;
            }
            // The same resync for 55 AA 5A 5A 55 AA, where four bytes are dropped.
            if (_buf.Count >= 6 && _buf[2] == 0x5A && _buf[3] == 0x5A && _buf[4] == 0x55 && _buf[5] == 0xAA)
            {
                GarbageBytes += 4;
                _buf.RemoveRange(0, 4);
                continue;
            }
            // A partial frame stays in the buffer and is finished by the next Push.
            if (_buf.Count < 24) return decoded;
            // On a bad tail only the two header bytes are dropped, so a real header anywhere
            // inside the rejected 24 bytes can still be found.
            if (_buf[20] != 0x5A || _buf[21] != 0x5A || _buf[22] != 0x5A || _buf[23] != 0x5A)
            {
                FramesBad++;
                GarbageBytes += 2;
                _buf.RemoveRange(0, 2);
                continue;
            }
            // The frame is copied out before it is removed, so the parsers work on their own
            // array.
            var frame = _buf.GetRange(0, 24).ToArray();
            _buf.RemoveRange(0, 24);
            bool ok;
            // A parser exception counts the frame as bad and the loop goes on with the rest of the
            // buffer.
            try
            {
                ok = Apply(frame);
            }
            catch
            {
                ok = false;
                FramesBad++;
            }
            // An unknown tag gives false. That frame counts as neither good nor bad, but Apply has
            // already tallied it in FrameCounts.
            if (ok)
            {
                FramesOk++;
                decoded++;
            }
        }
    }

    private void Count(int tag)
        => FrameCounts[tag] = FrameCounts.TryGetValue(tag, out var c) ? c + 1 : 1;

    /// <summary>Decode one complete frame. Returns false on an unknown tag.</summary>
    private bool Apply(byte[] f)
    {
        // Byte 18 holds the tag, and ParseCells reads byte 19 as its block index.
        var tag = f[18];
        Count(tag);
        switch (tag)
        {
            case TagLive:
                ParseLive(f);
                return true;
            case TagTotals:
                ParseTotals(f);
                return true;
            case TagExtra:
                SeenExtra = true;
                ParseExtra(f);
                return true;
            case TagBms:
                ParseBms(f);
                return true;
            case TagCells1:
            case TagCells2:
                // Tag 2 becomes BMS 1 and tag 3 becomes BMS 2.
                ParseCells(f, tag - 1);
                return true;
            case TagPid:
                // Once set, SeenBf keeps Recognized false until Reset.
                SeenBf = true;
                return true;
            default:
                return false;        // not a Begode tag
        }
    }

    private void ParseLive(byte[] f)
    {
        var now = Clock();
        var scale = State.ScaleCells;
        if (scale != _scaleSeen)
        {
            // A change of cell scale after the first one makes the guard forget its last reading
            // and bumps the epoch, so old and new scales are never compared.
            if (_scaleSeen != 0) { Volts.ForgetLast(); State.ScaleEpoch++; }
            _scaleSeen = scale;
        }
        // Bytes 2-3 hold the raw voltage, which is divided by the divisor SvDecoder gives for the
        // current scale.
        var raw = Wire.U16BE(f, 2);
        var v = raw / SvDecoder.DivisorFor(scale);
        // If the guard rejects the voltage, the whole live frame is dropped: speed, trip,
        // currents, temperature and HasLive are left as they were.
        if (!Volts.Accept(v, scale, now)) return;
        _lastLiveRaw = raw; _lastLiveRawUtc = now;
        State.VoltageV = v;
        // Raw units times 0.036, so a raw 1000 reads as 36 km/h. The value is signed and can be
        // negative.
        State.SpeedKmh = Wire.I16BE(f, 4) * 0.036;
        var trip = Wire.U16BE(f, 6);
        var lo = Wire.U16BE(f, 8);
        // A high word from 1 to 255 is joined with the low word into 32 bits: high 1 and low 16
        // give 65552 m. Any other high word leaves just the low word.
        TripMetersFromWheel = (trip > 0 && trip < 256) ? ((long)trip << 16) | lo : lo;
        State.PhaseA = Wire.I16BE(f, 10) / 100.0;
        var tempRaw = Wire.I16BE(f, 12);
        // Uses one scale and offset for an MPU6500 IMU and another for all other cases, so a raw 0
        // reads 21 °C or 36.53 °C.
        State.TempC = Imu.StartsWith("MPU6500") ? tempRaw / 333.87 + 21 : tempRaw / 340.0 + 36.53;
        // Freestyl3r firmware takes PWM from bytes 14-15 in tenths of a percent until a tag 7
        // frame has given a nonzero PWM.
        if (Firmware == BegodeFirmware.Freestyl3r && !_pwmFromExtra)
            State.PwmPercent = Math.Abs(Wire.I16BE(f, 14)) / 10.0;
        if (!SeenExtra)
            State.BatteryA = State.PwmPercent > 0 ? State.PhaseA * State.PwmPercent / 100d : 0;
        State.LiveUtc = now;
        State.HasLive = true;
    }

    private void ParseTotals(byte[] f)
    {
        var meters = Wire.U32BE(f, 2);
        State.TotalMeters = meters; State.HasOdometer = true;
        // StartMeters is set only while it is negative, so the first totals frame after a State
        // reset fixes the starting odometer.
        if (State.StartMeters < 0) State.StartMeters = meters;
        var flags = Wire.U16BE(f, 6);
        // Flag bits 13-14 hold pedals, 10-11 alarms, 7-8 roll and bit 0 miles. For flags 0x4001,
        // the raw pedal value 2 becomes mode 0 and miles is 1. A raw pedal value of 3 gives -1.
        Pedals     = PedalsFromFrame((flags >> 13) & 3);
        AlarmMode  = (flags >> 10) & 3;
        Roll       = (flags >> 7) & 3;
        Miles      =  flags       & 1;
            PowerOffMin = Wire.U16BE(f, 8);
        var tb = Wire.U16BE(f, 10);
        // A tiltback of 100 or more is stored as 0, the same value Command writes as its disable
        // sequence.
        TiltbackKmh = tb >= 100 ? 0 : tb;
        State.TiltbackKmh = TiltbackKmh;
        // Bytes 13-15 hold the LED mode, the alert bits and the light mode. Only the low two bits
        // of the light byte are kept.
        LedMode = f[13];
        Alerts  = f[14];
        Light   = f[15] & 3;
        State.SleepSeconds = PowerOffMin * 60;
    }

    /// <summary>
    /// Becomes true with the first nonzero PWM in a tag 7 frame, and only Reset clears it.
    /// </summary>
    private bool _pwmFromExtra;

    private void ParseExtra(byte[] f)
    {
        // Battery current is bytes 2-3 with the sign flipped, in hundredths of an ampere.
        State.BatteryA = -Wire.I16BE(f, 2) / 100.0;
        MotorTempC = Wire.I16BE(f, 6);
        var pwm = Wire.I16BE(f, 8);
        if (pwm != 0) _pwmFromExtra = true;
        // Once the flag is latched, later zero PWM values from this frame are written too, while
        // live frames stop writing PWM.
        if (_pwmFromExtra) State.PwmPercent = Math.Abs(pwm);
    }

    private static double BegodeTempC(int raw)
        => raw is < -30 or > 110 ? double.NaN : raw;

    // ---------------------------------------------------------------------
    // Cell voltages
    // ---------------------------------------------------------------------

    /// <summary>Tag 2 carries BMS 1 and tag 3 BMS 2: a block index at byte 19
    /// and eight cell voltages in millivolts.</summary>
    private void ParseCells(byte[] f, int bms)
    {
        var block = f[19];
        // The pack is null when this BMS number is beyond State.BmsPacks. Cells are then still
        // counted but not stored.
        var pack = bms >= 1 && bms <= State.BmsPacks.Length ? State.BmsPacks[bms - 1] : null;
        for (var i = 0; i < 8; i++)
        {
            var mv = Wire.U16BE(f, 2 + i * 2);
            var slot = bms * 100 + block * 8 + i;
            // A zero reading removes the slot, so BmsCellsSeen counts cells that currently report
            // a voltage.
            if (mv > 0) _cellsSeen.Add(slot); else _cellsSeen.Remove(slot);
            // Only blocks 0-5 reach the pack, so pack indexes stay between 0 and 47. Invalid
            // voltages are stored as 0.
            if (pack != null && block < 6)
            {
                var v = mv / 1000.0;
                pack.SetCell(block * 8 + i, BmsPackState.IsValidCell(v) ? v : 0);
            }
        }
        BmsCellsSeen = _cellsSeen.Count;
    }

    /// <summary>Series cell count suggested by the model name alone; 0 when
    /// the name is not known.</summary>
    public static int SuggestedCells(string model)
    {
        // Uppercases the name, strips spaces, underscores, dashes and dots, then leading ':' or
        // '='. The checks below run in order and the first match wins, so a longer prefix must
        // stay above any shorter prefix it starts with. A name beginning EX20 returns 24 before
        // the later EX2 and EX checks are reached.
        var m = (model ?? "").ToUpperInvariant().Replace(" ", "").Replace("_", "")
                .Replace("-", "").Replace(".", "").TrimStart(':', '=');
        if (m.Length == 0) return 0;
        if (m.StartsWith("MTEN5")) return 24;
        if (m.StartsWith("MTEN"))  return 20;
        if (m.StartsWith("MCM5"))  return 16;
        if (m.StartsWith("A2"))    return 20;
        if (m.StartsWith("ETMAX")) return 40;
        if (m.StartsWith("COMMANDERPRO") || m.StartsWith("COMMANDERMINI")) return 32;
        if (m.StartsWith("EX20"))  return 24;
        if (m.StartsWith("EX30"))  return 32;
        if (m.StartsWith("EX2"))   return 36;
        if (m.StartsWith("EXN") || m == "EX") return 24;
        if (m.StartsWith("T4") || m.StartsWith("FALCON") || m.StartsWith("HERO")) return 24;
        if (m.StartsWith("MASTER") || m.StartsWith("EX") || m.StartsWith("T3") || m.StartsWith("RSHT")) return 32;
        if (m.StartsWith("MSP") || m.StartsWith("NIKOLA100") || m.StartsWith("MSX100") || m.StartsWith("MSUPERX100")) return 24;
        if (m.StartsWith("MSX") || m.StartsWith("MSUPERX") || m.StartsWith("NIKOLA") || m.StartsWith("TESLA")) return 20;
        if (m.StartsWith("RS"))    return 24;
        return 0;
    }

    public IReadOnlyList<WheelCommand> OnRecognized()
    {
        // Asks for the model name once, with no gap, and only if no NAME banner has arrived yet.
        return ModelName.Length > 0 ? Array.Empty<WheelCommand>()
            : new[] { new WheelCommand(CharFfe1, new[] { (byte)'N' }, 0) };
    }

    /// <summary>
    /// Time and count of banner requests. Reset sets both back to their defaults.
    /// </summary>
    private System.DateTime _lastBannerReqUtc;
    private int _bannerReqs;
    public IReadOnlyList<WheelCommand> Periodic(System.DateTime nowUtc)
    {
        // Ask for the banners only until both have arrived: at most 10
        // attempts, one every 2 s.
        if (!Recognized) return Array.Empty<WheelCommand>();
        if (ModelName.Length > 0 && Firmware != BegodeFirmware.Unknown) return Array.Empty<WheelCommand>();
        // The first call always sends, because the default last time is far in the past. After
        // that it sends at most every 2 s and at most 10 times in total.
        if (_bannerReqs >= 10 || (nowUtc - _lastBannerReqUtc).TotalSeconds < 2)
            return Array.Empty<WheelCommand>();
        _lastBannerReqUtc = nowUtc; _bannerReqs++;
        var list = new List<WheelCommand>();
        // Only the missing banners are asked for: 'V' for firmware and 'N' for the model name.
        if (Firmware == BegodeFirmware.Unknown)
            list.Add(new WheelCommand(CharFfe1, new[] { (byte)'V' }, GapMs));
        if (ModelName.Length == 0)
            list.Add(new WheelCommand(CharFfe1, new[] { (byte)'N' }, 0));
        return list;
    }

    public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;
    public void OnLinkResumed() { }

    public string? TakeNote() => null;

    /// <summary>
    /// Clears framing, counters, banners, settings, cell tracking and request throttling, then
    /// resets State and the voltage guard. BleName and Clock are kept.
    /// </summary>
    public void Reset()
    {
        _buf.Clear();
        FramesOk = FramesBad = 0;
        GarbageBytes = BytesIn = 0;
        FrameCounts.Clear();
        Firmware = BegodeFirmware.Unknown; FirmwareText = ModelName = Imu = "";
        SeenExtra = SeenBf = false;
        _pwmFromExtra = false;
        Pedals = AlarmMode = Roll = Miles = PowerOffMin = TiltbackKmh = LedMode = Light = Alerts = -1;
        BmsVolts = BmsAmps = 0; BmsCellsSeen = 0; _cellsSeen.Clear();
        MotorTempC = double.NaN;
        TripMetersFromWheel = -1;
        _lastBannerReqUtc = default; _bannerReqs = 0;
        _scaleSeen = 0; _lastLiveRaw = 0; _lastLiveRawUtc = default;
        _bmsRatios.Clear();
        State.Reset();
        Volts.Reset();
    }

    // ---------------------------------------------------------------------
    // Settings — groups + writes
    // ---------------------------------------------------------------------

    public static string GroupRide => L.T("begode.group.ride");
    public static string GroupLight => L.T("begode.group.light");
    public static string GroupActions => L.T("begode.group.actions");

    public IReadOnlyList<string> Groups => [GroupRide, GroupLight, GroupActions];

    /// <summary>
    /// A new list is built on every read. Max runs from 0 to 99, and Command treats 0 as disable.
    /// Volume and both actions have no Read mapping.
    /// </summary>
    public IReadOnlyList<WheelParam> Params
    {
        get
        {
            var list = new List<WheelParam>();
            list.Add(new(PMax, L.T("begode.p.max.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Number, 0, 99, L.T("unit.kmh"), GroupRide,
                L.T("begode.p.max.note"), Identified: true));
            list.Add(new(PPedals, L.T("begode.p.pedals.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Mode, 0, 2, "", GroupRide,
                L.T("begode.p.pedals.note"), Identified: true,
                Options: [L.T("begode.opt.pedal.firm"), L.T("begode.opt.pedal.medium"), L.T("begode.opt.pedal.soft")],
                Verified: true));
            list.Add(new(PAlarms, L.T("begode.p.alarms.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Mode, 0, 3, "", GroupRide,
                L.T("begode.p.alarms.note"), Identified: true,
                Options: [L.T("begode.opt.alarm.both"), L.T("begode.opt.alarm.first"), L.T("begode.opt.alarm.off"), L.T("begode.opt.alarm.pwm")]));
            list.Add(new(PRoll, L.T("begode.p.roll.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Mode, 0, 2, "", GroupRide,
                L.T("begode.p.roll.note"), Identified: true,
                Options: [L.T("begode.opt.roll.low"), L.T("begode.opt.roll.medium"), L.T("begode.opt.roll.high")],
                Verified: true));
            list.Add(new(PMiles, L.T("begode.p.miles.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Toggle, 0, 1, "", GroupRide,
                L.T("begode.p.miles.note"), Identified: true,
                Verified: true));
            list.Add(new(PLight, L.T("begode.p.light.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Mode, 0, 2, "", GroupLight,
                L.T("begode.p.light.note"), Identified: true,
                Options: [L.T("begode.opt.light.off"), L.T("begode.opt.light.on"), L.T("begode.opt.light.strobe")],
                Verified: true));
            list.Add(new(PLed, L.T("begode.p.led.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Number, 0, 9, "", GroupLight,
                L.T("begode.p.led.note"), Identified: true, Verified: true));
            list.Add(new(PVolume, L.T("begode.p.volume.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Number, 1, 9, "", GroupLight,
                L.T("begode.p.volume.note"), Identified: true, Verified: true, DefaultShown: false));
            list.Add(new(AHorn, L.T("begode.a.horn.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Action, 0, 0, "", GroupActions,
                L.T("begode.a.horn.note"), Identified: true, Verified: true, DefaultShown: false));
            list.Add(new(ACalibrate, L.T("begode.a.calibrate.title"), "", WheelParamFrame.Settings, -1,
                WheelParamKind.Action, 0, 0, "", GroupActions,
                L.T("begode.a.calibrate.note"), Identified: true, Verified: true, DefaultShown: false));
            return list;
        }
    }

    /// <summary>
    /// Each setting is null until a totals frame has filled it, because the fields start at -1.
    /// Volume, actions and unknown ids always return null.
    /// </summary>
    public int? Read(WheelParam p) => p?.Id switch
    {
        PMax      => TiltbackKmh  >= 0 ? TiltbackKmh  : null,
        PPedals   => Pedals       >= 0 ? Pedals       : null,
        PAlarms   => AlarmMode    >= 0 ? AlarmMode    : null,
        PRoll     => Roll         >= 0 ? Roll         : null,
        PMiles    => Miles        >= 0 ? Miles        : null,
        PLight    => Light        >= 0 ? Light        : null,
        PLed      => LedMode      >= 0 ? LedMode      : null,
        _ => null,
    };

    public void ForgetSent(WheelParam p, int? before)
    {
    }

    public string? Blocked(WheelParam p)
        => p?.Id == PLight && AlarmMode == 3
                ? L.T("begode.blocked.strobe") : null;

    public IReadOnlyList<byte[]>? Command(WheelParam p, int value)
    {
        if (p is null || !p.Writable) return null;
        // Actions skip the range check, and values outside the range return null without writing
        // anything.
        if (!p.IsAction) { if (value < p.Min || value > p.Max) return null; }
        switch (p.Id)
        {
            case PMax:
            {
                // 0 sends b " b. Any other value is sent as two decimal digits, so 25 sends b W Y
                // 2 5 b.
                if (value == 0) return new[] { A('b'), A('"'), A('b') };    // disable
                return new[] { A('b'), A('W'), A('Y'), Digit(value / 10), Digit(value % 10), A('b') };
            }
            case PPedals:
                // Mode 0 sends 'h', 1 sends 'f' and 2 sends 's', which is the reverse of the raw
                // order that PedalsFromFrame decodes.
                return new[] { A(value == 1 ? 'f' : (value == 0 ? 'h' : 's')) };
            case PAlarms:
                // Alarm mode 3 is offered only on Freestyl3r firmware. On any other firmware it
                // returns null.
                if (value == 3 && Firmware != BegodeFirmware.Freestyl3r) return null;
                return new[] { A(value == 2 ? 'i' : (value == 1 ? 'u' : (value == 0 ? 'o' : 'I'))) };
            case PRoll:
                return new[] { A(value == 1 ? '=' : (value == 0 ? '>' : '<')) };
            case PMiles:
                return new[] { A(value != 0 ? 'm' : 'g') };
            case PLight:
                return new[] { A(value == 1 ? 'Q' : (value == 0 ? 'E' : 'T')) };
            case PLed:
                // The LED and volume values go out as a single digit between W-letter and b bytes.
                return new[] { A('W'), A('M'), Digit(value), A('b') };
            case PVolume:
                return new[] { A('W'), A('B'), Digit(value), A('b') };
            case AHorn:
                return new[] { A('b') };
            case ACalibrate:
                return new[] { A('c'), A('y') };
            default:
                return null;
        }
    }

    private static byte[] A(char c) => new[] { (byte)c };
    /// <summary>
    /// Digit keeps only the last decimal digit. A wraps one character as a one-byte write.
    /// </summary>
    private static byte[] Digit(int d) => new[] { (byte)('0' + d % 10) };

    // ---------------------------------------------------------------------
    // Diagnostics
    // ---------------------------------------------------------------------

    public string Describe()
    {
        // Adds the protocol title, model and firmware, then the cell count with its source. A
        // count from the model table or from the BMS is added only when it differs from the
        // current count.
        var s = L.T("begode.desc.proto") + Title;
        if (ModelName.Length > 0) s += ", " + ModelName;
        if (FirmwareText.Length > 0) s += " v" + FirmwareText;
        var tableCells = SuggestedCells(ModelName);
        if (State.Cells > 0)
            s += L.F("begode.desc.cells", State.Cells,
                WheelCells.SourceText(State.CellsSourceNow));
        else
            s += L.T("begode.desc.cells_unknown");
        if (tableCells > 0 && tableCells != State.Cells)
            s += L.F("begode.desc.cells_table", tableCells);
        if (BmsCellsSeen > 0 && BmsCellsSeen != State.Cells)
            s += L.F("begode.desc.bms_cells", BmsCellsSeen);
        // Notes missing PWM when there is neither a tag 7 frame nor Freestyl3r firmware, the two
        // sources ParseExtra and ParseLive take PWM from.
        if (!SeenExtra && Firmware != BegodeFirmware.Freestyl3r)
            s += L.T("begode.desc.no_pwm");
        return s;
    }

    /// <summary>One-line packet accounting for the diagnostics dump.</summary>
    public string Stats()
        => $"кадров {FramesOk}, битых {FramesBad}, мусора {GarbageBytes} из {BytesIn} байт" +
           (SeenExtra ? ", есть кадр 07" : "") +
           (BmsVolts > 0 ? $", BMS {BmsVolts:F1} В" : "") +
           (ModelName.Length > 0 ? ", " + ModelName : "");
}
