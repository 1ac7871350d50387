/*
 * Implements the wheel adapter for the older InMotion protocol. Commands are 16-byte CAN-style
 * records wrapped in AA AA … 55 55 frames, with A5 escaping and a one-byte sum. Push reassembles
 * notification bytes into frames and Parse dispatches them by message id to parsers that fill
 * State and the adapter's properties. Periodic drains any queued writes, then emits at most one
 * poll per FastMs: the PIN until it is acknowledged, slow info when due, otherwise fast info. The
 * model decoded from the slow reply gates Blocked and Command. Reset clears everything except Pin
 * and the static WritesOpen switch.
 */
using System.Text;
using System.Globalization;
using System.Text.RegularExpressions;

using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

public sealed class InMotionV1Adapter : IWheelAdapter
{
    /// <summary>
    /// Hint compares the two service UUIDs case-insensitively against the advertised services.
    /// Every command built here is addressed to CharWrite, which WriteChar and Probe expose.
    /// </summary>
    public const string ServiceNotify = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string ServiceWrite = "0000ffe5-0000-1000-8000-00805f9b34fb";
    public const string CharNotify = "0000ffe4-0000-1000-8000-00805f9b34fb";
    public const string CharWrite = "0000ffe9-0000-1000-8000-00805f9b34fb";

    /// <summary>
    /// These ids occupy the first four bytes of each record, little-endian. Parse matches replies
    /// against the same values the requests use.
    /// </summary>
    public const uint IdFast = 0x0F550113;
    public const uint IdSlow = 0x0F550114;
    public const uint IdRideMode = 0x0F550115;
    public const uint IdRemote = 0x0F550116;
    public const uint IdCalibrate = 0x0F550119;
    public const uint IdLight = 0x0F55010D;
    public const uint IdHandle = 0x0F55012E;
    public const uint IdSound = 0x0F550609;
    public const uint IdVolume = 0x0F55060A;
    public const uint IdPin = 0x0F550307;
    public const uint IdAlert = 0x0F780101;

    /// <summary>
    /// DefaultPin is sent whenever Pin is not exactly six characters. PinHexPrefix is the hex text
    /// of a framed PIN command's start: AA AA, then IdPin as 07 03 55 0F, with 55 escaped to A5 55.
    /// MaskPin searches for it.
    /// </summary>
    public const string DefaultPin = "000000";
    public const int FastMs = 250;
    public const int SlowSec = 5;
    public const int PinTries = 6;
    public const string PinHexPrefix = "AAAA0703A5550F";

    /// <summary>
    /// These ids key Params, Read, Blocked and Command; the P ids are settings and the A ids are
    /// one-shot actions.
    /// </summary>
    public const string PMax = "i1_max";
    public const string PTilt = "i1_tilt";
    public const string PSens = "i1_sens";
    public const string PRide = "i1_ride";
    public const string PLight = "i1_light";
    public const string PLed = "i1_led";
    public const string PVolume = "i1_volume";
    public const string PHandle = "i1_handle";
    public const string PLock = "i1_lock";
    public const string PPin = "i1_pin";
    public const string AHorn = "i1_horn";
    public const string ACalibrate = "i1_calibrate";
    public const string APowerOff = "i1_poweroff";

    /// <summary>
    /// FindModel searches this table by Code. A code that is not listed leaves Model null, which
    /// makes Blocked and Command refuse every write except the PIN.
    /// </summary>
    public static readonly InMotionV1Model[] Models = new[]
    {
        new InMotionV1Model(50, "InMotion V5", false, false, false, false, 20),
        new InMotionV1Model(51, "InMotion V5 Plus", false, false, false, false, 20),
        new InMotionV1Model(52, "InMotion V5F", false, false, false, false, 20),
        new InMotionV1Model(53, "InMotion V5D", false, false, false, false, 20),
        new InMotionV1Model(60, "InMotion L6", false, false, false, false, 0),
        new InMotionV1Model(61, "InMotion Lively", false, false, false, false, 0),
        new InMotionV1Model(80, "InMotion V8", true, false, false, false, 20),
        new InMotionV1Model(85, "Solowheel Glide 3", true, true, true, false, 20),
        new InMotionV1Model(86, "InMotion V8F", true, true, true, true, 20),
        new InMotionV1Model(87, "InMotion V8S", true, true, true, true, 20),
        new InMotionV1Model(100, "InMotion V10S", true, true, true, true, 20),
        new InMotionV1Model(101, "InMotion V10SF", true, true, true, true, 20),
        new InMotionV1Model(140, "InMotion V10", true, true, true, true, 20),
        new InMotionV1Model(141, "InMotion V10F", true, true, true, true, 20),
        new InMotionV1Model(142, "InMotion V10T", true, true, true, true, 20),
        new InMotionV1Model(143, "InMotion V10FT", true, true, true, true, 20),
    };

    /// <summary>
    /// Concatenates the two numbers as decimal text, for example series 8 and variant 6 give 86,
    /// and series 14 and variant 3 give 143. A non-positive series returns the variant alone. A
    /// parse failure, such as a minus sign under NumberStyles.None or overflow, returns -1.
    /// </summary>
    public static int CodeOf(int series, int variant)
    {
        if (series <= 0) return variant;
        return int.TryParse(
            series.ToString(CultureInfo.InvariantCulture) + variant.ToString(CultureInfo.InvariantCulture),
            NumberStyles.None, CultureInfo.InvariantCulture, out int code) ? code : -1;
    }

    /// <summary>
    /// Linear search that returns the first entry with a matching Code, or null.
    /// </summary>
    public static InMotionV1Model? FindModel(int code)
    {
        foreach (var m in Models) if (m.Code == code) return m;
        return null;
    }

    /// <summary>
    /// MinValue means no request has been made yet; NextPoll treats that as due immediately.
    /// </summary>
    private DateTime _lastReqUtc = DateTime.MinValue;
    private DateTime _lastSlowReqUtc = DateTime.MinValue;

    public string Id => "inmotion1";
    public string Title => "InMotion V5–V10";
    public WheelProtocolKind Kind => WheelProtocolKind.InMotionV1;
    public bool Verified => false;

    /// <summary>
    /// FramesOk counts only frames whose id Parse handled, so Recognized turns true on the first
    /// such frame and from then on lets Periodic poll.
    /// </summary>
    public int FramesOk { get; private set; }
    public int FramesBad { get; private set; }
    public long GarbageBytes { get; private set; }
    public long BytesIn { get; private set; }
    public InMotionV1Model? Model { get; private set; }
    public bool Locked { get; private set; }
    public bool PinAcked { get; private set; }
    public bool Recognized => FramesOk > 0;
    /// <summary>
    /// Divisor for the raw speed words in ParseFast. For example, with factor 3812, raw values of
    /// 38120 on both words give 10, and 10 × 3.6 is 36 km/h.
    /// </summary>
    public double SpeedFactor => ModelCode is 1 or 5 or 30 ? 1000.0 : 3812.0;

    /// <summary>
    /// Returns 0 unless both services are advertised, 2 when the trimmed name starts with one of
    /// the listed prefixes, and 1 otherwise. A null name is treated as empty.
    /// </summary>
    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        bool notify = serviceUuids.Any(u => string.Equals(u, ServiceNotify, StringComparison.OrdinalIgnoreCase));
        bool write = serviceUuids.Any(u => string.Equals(u, ServiceWrite, StringComparison.OrdinalIgnoreCase));
        if (!notify || !write) return 0;
        string n = (bleName ?? "").Trim();
        if (n.StartsWith("V5", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("V8", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("V10", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Inmotion", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("IM", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("L6", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Glide", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Solowheel", StringComparison.OrdinalIgnoreCase))
            return 2;
        return 1;
    }

    /// <summary>
    /// Sends the PIN before the slow-info request, each built with FastMs as the third argument,
    /// while polls from NextPoll use 0.
    /// </summary>
    public IReadOnlyList<WheelCommand> Probe => new[]
    {
        new WheelCommand(CharWrite, PinCommand(PinToSend), FastMs),
        new WheelCommand(CharWrite, GetSlowInfo(), FastMs),
    };
    /// <summary>
    /// Only the length is checked, so any six-character Pin is sent as is.
    /// </summary>
    public string PinToSend => Pin.Length == 6 ? Pin : DefaultPin;

    public WheelLinkNeeds LinkNeeds => Needs;
    private static readonly WheelLinkNeeds Needs = new(20, 6, 250);
    public string WriteChar => CharWrite;

    /// <summary>
    /// Eight 0xFF bytes used as the data of both info requests.
    /// </summary>
    private static readonly byte[] AllFf = { 255, 255, 255, 255, 255, 255, 255, 255 };

    // LE id + up to 8 data bytes + DLC + flags + remote flag.
    public static byte[] Can(uint id, byte[] data8, bool remote = false)
    {
        // Data shorter than eight bytes leaves the remaining slots zero, and longer data is cut to
        // eight. Byte 12 is the type byte that Parse reads back, where 0xFE in a reply marks
        // extended data.
        var f = new byte[16];
        f[0] = (byte)id;
        f[1] = (byte)(id >> 8);
        f[2] = (byte)(id >> 16);
        f[3] = (byte)(id >> 24);
        Array.Copy(data8, 0, f, 4, Math.Min(8, data8.Length));
        f[12] = 8;
        f[13] = 5;
        f[14] = 0;
        f[15] = (byte)(remote ? 1 : 0);
        return Frame(f);
    }

    // aa aa [escaped payload] [checksum] 55 55; aa, 55 and a5 are escaped with a5.
    public static byte[] Frame(byte[] can)
    {
        // The sum covers the unescaped record bytes modulo 256. It is escaped like any other byte
        // if it equals a marker, and Push checks it the same way after unescaping.
        int sum = 0;
        foreach (var b in can) sum = (sum + b) & 0xFF;
        var o = new List<byte>(can.Length + 8) { 0xAA, 0xAA };
        foreach (var b in can) Escape(o, b);
        Escape(o, (byte)sum);
        o.Add(0x55); o.Add(0x55);
        return o.ToArray();
    }

    /// <summary>
    /// Prefixing A5 makes the decoder take the next byte literally, so a data byte can never be
    /// mistaken for a start or end marker.
    /// </summary>
    private static void Escape(List<byte> o, byte b)
    {
        if (b == 0xAA || b == 0x55 || b == 0xA5) o.Add(0xA5);
        o.Add(b);
    }

    public static byte[] GetFastInfo() => Can(IdFast, AllFf);
    public static byte[] GetSlowInfo() => Can(IdSlow, AllFf, remote: true);

    private readonly List<byte> _buf = new(512);
    private readonly Queue<WheelCommand> _pending = new();

    /// <summary>
    /// Appends the chunk to _buf and extracts frames until none is complete. It returns the number
    /// parsed in this call, and a partial frame stays buffered for the next call.
    /// </summary>
    public int Push(byte[] data)
    {
        if (data == null || data.Length == 0) return 0;
        BytesIn += data.Length;
        int ok = 0;
        _buf.AddRange(data);
        while (true)
        {
            int start = -1;
            // A frame starts at the first AA AA pair.
            for (int i = 0; i + 1 < _buf.Count; i++)
                if (_buf[i] == 0xAA && _buf[i + 1] == 0xAA) { start = i; break; }
            if (start < 0)
            {
                // With no start found, everything is discarded except a trailing AA, which may be
                // the first half of a start marker split across notifications.
                int keep = (_buf.Count > 0 && _buf[^1] == 0xAA) ? 1 : 0;
                GarbageBytes += _buf.Count - keep;
                _buf.RemoveRange(0, _buf.Count - keep);
                return ok;
            }
            if (start > 0) { GarbageBytes += start; _buf.RemoveRange(0, start); }

            var payload = new List<byte>(160);
            // Decoding begins after the two-byte header.
            int j = 2;
            bool done = false, incomplete = false, suspect = false;
            while (true)
            {
                if (j >= _buf.Count) { incomplete = true; break; }
                byte b = _buf[j];
                // After A5, the next byte is payload even if it is AA, 55 or A5. If the escape is
                // the last buffered byte, the loop waits for more data.
                if (b == 0xA5)
                {
                    if (j + 1 >= _buf.Count) { incomplete = true; break; }
                    payload.Add(_buf[j + 1]);
                    j += 2;
                    continue;
                }
                // 55 55 ends the frame. A lone 55 falls through and is kept as data, and a 55 at
                // the buffer's end waits for the next byte.
                if (b == 0x55)
                {
                    if (j + 1 >= _buf.Count) { incomplete = true; break; }
                    if (_buf[j + 1] == 0x55) { j += 2; done = true; break; }
                }
                // An unescaped AA AA inside a frame means a new frame began, so the current one is
                // abandoned.
                if (b == 0xAA && j + 1 < _buf.Count && _buf[j + 1] == 0xAA) { suspect = true; break; }
                payload.Add(b);
                j++;
                // Payloads over 400 bytes stop decoding with done still false, so the check below
                // rejects them.
                if (payload.Count > 400) break;
            }
            // Incomplete data is kept for the next call, but beyond 2048 bytes the whole buffer is
            // dropped so that it cannot grow without bound.
            if (incomplete)
            {
                if (_buf.Count > 2048) { GarbageBytes += _buf.Count; _buf.Clear(); }
                return ok;
            }
            // Only the AA AA header is removed and the buffer rescanned, so a real frame starting
            // inside the rejected bytes is still found. The minimum of 17 is the 16-byte record
            // plus the checksum.
            if (suspect || !done || payload.Count < 17)
            {
                FramesBad++;
                GarbageBytes += 2;
                _buf.RemoveRange(0, 2);
                continue;
            }
            // Consumes the frame, including its 55 55 trailer, before checksum and parse, so even
            // a rejected frame is not rescanned.
            _buf.RemoveRange(0, j);

            int sum = 0;
            // The last payload byte is the checksum over all bytes before it.
            for (int k = 0; k < payload.Count - 1; k++) sum = (sum + payload[k]) & 0xFF;
            if (sum != payload[^1]) { FramesBad++; continue; }

            var can = payload.GetRange(0, payload.Count - 1).ToArray();
            bool parsed;
            // An exception while parsing counts as a bad frame. A plain false result, such as an
            // unknown id, counts as neither good nor bad.
            try { parsed = Parse(can); }
            catch { parsed = false; FramesBad++; }
            if (parsed) ok++;
        }
    }

    private bool Parse(byte[] can)
    {
        // The id is read from bytes 0–3 and the type from byte 12. With type 0xFE, bytes 4–7 hold
        // the data length and the data starts at 16, so 64 data bytes need a record of at least
        // 80. A length with its high bit set turns negative on the cast and is rejected.
        uint id = Wire.U32LE(can, 0);
        byte typeByte = can[12];
        byte[]? data = null;
        if (typeByte == 0xFE)
        {
            int len = (int)Wire.U32LE(can, 4);
            if (len < 0 || 16 + len > can.Length) return false;
            data = new byte[len];
            Array.Copy(can, 16, data, 0, len);
        }

        switch (id)
        {
            case IdFast:
                // Fast replies need 64 data bytes and slow replies 108. Shorter data, or a record
                // without the 0xFE type, returns false without being counted.
                if (data == null || data.Length < 64) return false;
                Count(id); FramesOk++;
                ParseFast(data);
                return true;
            case IdSlow:
                if (data == null || data.Length < 108) return false;
                Count(id); FramesOk++;
                ParseSlow(data);
                return true;
            case IdAlert:
                Count(id); FramesOk++;
                return true;
            // The note is added only on the first acknowledgement. PinAcked then stops NextPoll
            // from resending the PIN.
            case IdPin:
                Count(id); FramesOk++;
                if (!PinAcked) _notes.Add("InMotion: PIN принят" + (Pin.Length == 6 ? " (заданный на экране параметров)" : " (заводской 000000)"));
                PinAcked = true;
                return true;
            // Replies to setting writes carry a status in record byte 4, and only the value 1 sets
            // LastAckOk.
            case IdLight:
            case IdRideMode:
            case IdRemote:
            case IdCalibrate:
            case IdHandle:
            case IdSound:
            case IdVolume:
                Count(id); FramesOk++;
                LastAckOk = can[4] == 1;
                return true;
            default:
                return false;
        }
    }

    public bool LastAckOk { get; private set; }

    /// <summary>
    /// Per-id counts of handled frames; an absent key means zero.
    /// </summary>
    public readonly Dictionary<uint, int> FrameCounts = new();
    private void Count(uint id) => FrameCounts[id] = FrameCounts.TryGetValue(id, out int n) ? n + 1 : 1;

    public SvState State { get; } = new SvState();
    /// <summary>
    /// Supplies the time stamped on live data and on slow replies.
    /// </summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public VoltageGuard Volts { get; } = new VoltageGuard();

    /// <summary>
    /// -1, an empty string and int.MinValue mean "not reported yet", which Read turns into null.
    /// Tilt uses int.MinValue because negative tilts are valid.
    /// </summary>
    public int ModelCode { get; private set; } = -1;
    public string Serial { get; private set; } = "";
    public string Firmware { get; private set; } = "";
    public int WorkMode { get; private set; } = -1;
    public int MaxSpeedKmh { get; private set; } = -1;
    public int PedalTiltTenths { get; private set; } = int.MinValue;
    public int Light { get; private set; } = -1;
    public int PedalSens { get; private set; } = -1;
    public int Volume { get; private set; } = -1;
    public int Led { get; private set; } = -1;
    public int RideMode { get; private set; } = -1;
    public int HandleButton { get; private set; } = -1;
    public long TripMetersFromWheel { get; private set; } = -1;

    private void ParseFast(byte[] p)
    {
        var s = State;
        var now = Clock();

        // Two signed 32-bit speed words at offsets 12 and 16 are averaged and then scaled. Abs
        // makes reverse travel read as positive.
        double speedMs = (int)Wire.U32LE(p, 12);
        double speedMs2 = (int)Wire.U32LE(p, 16);
        double kmh = Math.Abs((speedMs + speedMs2) / (2.0 * SpeedFactor)) * 3.6;

        // Current is signed and voltage unsigned, both in hundredths, so a voltage of 8400 gives
        // 84.00 V. Temperature is the single byte at 32.
        double current = (int)Wire.U32LE(p, 20) / 100.0;
        double voltage = Wire.U32LE(p, 24) / 100.0;
        double temp = p[32];
        long totalCm = Wire.U32LE(p, 44);
        long tripCm = Wire.U32LE(p, 48);
        int mode = (int)Wire.U32LE(p, 60);

        // When the voltage guard rejects a reading, nothing else from this frame is applied
        // either, including odometer, mode and lock.
        if (!Volts.Accept(voltage, s.CellsOverride, now)) return;

        s.VoltageV = voltage;
        s.SpeedKmh = kmh;
        s.BatteryA = current;
        // Phase current and PWM are not read from this frame and are set to zero.
        s.PhaseA = 0;
        s.TempC = temp;
        s.PwmPercent = 0;
        s.LiveUtc = now;
        s.HasLive = true;

        // For model codes 60 and 61, the raw odometer value is multiplied by 100. Until a model is
        // known, the odometer is zeroed and the trip set to -1, so HasOdometer stays false and
        // StartMeters is not taken from an unscaled value.
        if (ModelCode is 60 or 61) totalCm = Wire.U32LE(p, 44) * 100L;
        if (Model is null) { totalCm = 0; tripCm = -1; }
        s.TotalMeters = totalCm;
        s.HasOdometer = totalCm > 0;
        // StartMeters is captured once, from the first positive reading, while it is still
        // negative.
        if (s.StartMeters < 0 && totalCm > 0) s.StartMeters = totalCm;

        TripMetersFromWheel = tripCm;
        WorkMode = mode;
        // Byte 61 is the second byte of the mode word at 60, and its bit 1 is the lock flag.
        // Charging needs a Modern model and the upper nibble of the low byte equal to 3, as in
        // mode 0x35.
        Locked = (p[61] & 2) != 0;
        s.Charging = Model?.Modern == true && ((mode >> 4) & 0x0F) == 3;
    }

    private void ParseSlow(byte[] p)
    {
        // The serial is the hex of bytes 0–7. Firmware is byte 27, then byte 26, then the 16-bit
        // value at 24, joined with dots.
        var uuid = new StringBuilder();
        for (int i = 0; i < 8; i++) uuid.Append(p[i].ToString("X2"));
        Serial = uuid.ToString();
        Firmware = $"{p[27]}.{p[26]}.{Wire.U16LE(p, 24)}";
        // 6553.6 is 65536/10, so raw 131072 gives 20 tenths. Max speed is the 16-bit value at 60
        // divided by 1000 with integer division, so 25000 gives 25. Command writes both back with
        // the inverse scaling.
        PedalTiltTenths = (int)Math.Round((int)Wire.U32LE(p, 56) / 6553.6);
        MaxSpeedKmh = Wire.U16LE(p, 60) / 1000;
        if (p.Length > 80) Light = p[80] == 1 ? 1 : 0;

        // Series comes from byte 107 and variant from byte 104. A failed CodeOf becomes
        // int.MaxValue, which stops NextPoll forcing slow polls while FindModel still returns
        // null. The note is logged only when the code changes.
        int oldCode = ModelCode;
        ModelCode = CodeOf(p[107], p[104]);
        if (ModelCode < 0) ModelCode = int.MaxValue;
        Model = FindModel(ModelCode);
        if (ModelCode != oldCode)
            _notes.Add($"InMotion: модель {Model?.Name ?? "неизвестна"}, код {ModelCode} (байты {p[107]} и {p[104]}), прошивка {Firmware}");
        State.ModelName = Model?.Name ?? $"InMotion, код модели {ModelCode}";
        State.FirmwareText = Firmware;
        // The cell count also reaches the voltage guard through CellsOverride in ParseFast. An
        // unknown model gives 0.
        State.CellsOverride = Model?.Cells ?? 0;

        // Fields past byte 108 are read only if the reply is long enough; otherwise they keep
        // their earlier values. Sensitivity subtracts 28 and wraps to 0–255, volume divides by
        // 100, and the handle byte is inverted so that 1 reads as 0.
        if (p.Length > 124) PedalSens = (p[124] - 28) & 0xFF;
        if (p.Length > 126) Volume = Wire.U16LE(p, 125) / 100;
        if (p.Length > 129) HandleButton = p[129] != 1 ? 1 : 0;
        if (p.Length > 130) Led = p[130] == 1 ? 1 : 0;
        if (p.Length > 132) RideMode = p[132] == 1 ? 1 : 0;

        // NextPoll measures the slow interval from the later of this time and the last slow
        // request.
        _slowUtc = Clock();
    }

    public IReadOnlyList<WheelCommand> OnRecognized() => Array.Empty<WheelCommand>();

    /// <summary>
    /// Queued writes are emitted first, then at most one poll.
    /// </summary>
    public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc)
    {
        var o = new List<WheelCommand>();
        while (_pending.Count > 0) o.Add(_pending.Dequeue()); // queued writes go out regardless of recognition
        if (!Recognized) return o;                            // but polls need to know who answers
        var p = NextPoll(nowUtc);
        if (p != null) o.Add(p);
        return o;
    }

    private WheelCommand? NextPoll(DateTime nowUtc)
    {
        // Allows at most one poll per FastMs milliseconds, and the first call always passes. The
        // timestamp is taken before choosing which poll to send.
        if (_lastReqUtc != DateTime.MinValue && (nowUtc - _lastReqUtc).TotalMilliseconds < FastMs) return null;
        _lastReqUtc = nowUtc;

        // After PinTries unanswered sends, polling moves on to info requests without an
        // acknowledgement.
        if (!PinAcked && _pinSent < PinTries)
        {
            _pinSent++;
            return new WheelCommand(CharWrite, PinCommand(PinToSend), 0);
        }

        // The slow reply carries the settings and the model code; re-read it
        // every few seconds, not once.
        DateTime lastInfo = _lastSlowReqUtc > _slowUtc ? _lastSlowReqUtc : _slowUtc;
        // While ModelCode is negative, every poll is a slow request. After that, one is sent when
        // SlowSec has passed since the later of the last slow request and the last slow reply. For
        // example, if the reply to a request at t+5 s is lost, the next one goes out at t+10 s.
        if (ModelCode < 0 || (nowUtc - lastInfo).TotalSeconds >= SlowSec)
        {
            _lastSlowReqUtc = nowUtc;
            return new WheelCommand(CharWrite, GetSlowInfo(), 0);
        }
        return new WheelCommand(CharWrite, GetFastInfo(), 0);
    }

    /// <summary>
    /// _pinSent counts PIN sends since the link started. _ledSent holds the last LED value written,
    /// or -1, and Read falls back to it until a slow reply reports the LED.
    /// </summary>
    private DateTime _slowUtc = DateTime.MinValue;
    private int _pinSent;
    private int _ledSent = -1;

    /// <summary>
    /// Restarts the PIN handshake and makes the next poll immediate. Model, counters and the
    /// receive buffer are kept.
    /// </summary>
    public void OnLinkResumed()
    {
        PinAcked = false;
        _pinSent = 0;
        _lastReqUtc = DateTime.MinValue;
    }

    private readonly AdapterNotes _notes = new();
    public string? TakeNote() => _notes.Take();

    /// <summary>
    /// Command(PPin) stores six zero-padded digits here; any other length makes PinToSend use the
    /// default.
    /// </summary>
    public string Pin { get; set; } = "";

    /// <summary>
    /// The ordinal Contains check avoids running the regex on lines without the prefix. The match
    /// replaces the prefix and the hex digits that follow it.
    /// </summary>
    public static string MaskPin(string line)
    {
        if (!string.IsNullOrEmpty(line) && line.Contains(PinHexPrefix, StringComparison.Ordinal))
            return PinHexRe.Replace(line, PinHexPrefix + "…(PIN скрыт)");
        return line;
    }

    private static readonly Regex PinHexRe = new(@"AAAA0703A5550F[0-9A-F]*", RegexOptions.CultureInvariant);

    /// <summary>
    /// Each PIN character becomes its character code in data bytes 0–5, so "123456" gives 0x31 to
    /// 0x36. A shorter PIN is zero-padded and a longer one is cut to six.
    /// </summary>
    public static byte[] PinCommand(string pin)
    {
        var data = new byte[8];
        for (int i = 0; i < 6 && i < pin.Length; i++) data[i] = (byte)pin[i];
        return Can(IdPin, data);
    }

    /// <summary>
    /// Pin and the static WritesOpen are deliberately left untouched.
    /// </summary>
    public void Reset()
    {
        _buf.Clear();
        _pending.Clear();
        FramesOk = FramesBad = 0;
        GarbageBytes = BytesIn = 0;
        FrameCounts.Clear();
        Model = null;
        ModelCode = -1;
        Serial = Firmware = "";
        Locked = false;
        WorkMode = -1;
        MaxSpeedKmh = -1;
        PedalTiltTenths = int.MinValue;
        Light = PedalSens = Volume = Led = RideMode = HandleButton = -1;
        PinAcked = false;
        _pinSent = 0;
        TripMetersFromWheel = -1;
        LastAckOk = false;
        _lastReqUtc = DateTime.MinValue;
        _slowUtc = DateTime.MinValue;
        _lastSlowReqUtc = DateTime.MinValue;
        _ledSent = -1;
        _notes.Clear();
        State.Reset();
        Volts.Reset();
    }

    public static string GroupRide => L.T("imv1.group.ride");
    public static string GroupLight => L.T("imv1.group.light");
    public static string GroupPower => L.T("imv1.group.power");
    public static string GroupActions => L.T("imv1.group.actions");

    public IReadOnlyList<string> Groups => new[] { GroupRide, GroupLight, GroupPower, GroupActions };

    /// <summary>
    /// A new list is built on each access. The Min and Max given here are the bounds Command
    /// enforces, for example 5–60 km/h, −100 to 100 tenths of tilt, and 0–999999 for the PIN.
    /// </summary>
    public IReadOnlyList<WheelParam> Params => new List<WheelParam>
    {
        new(PMax, L.T("imv1.p.max.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 5, 60, L.T("unit.kmh"), GroupRide, L.T("imv1.p.max.note")),
        new(PTilt, L.T("imv1.p.tilt.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, -100, 100, "×0,1°", GroupRide, L.T("imv1.p.tilt.note")),
        new(PSens, L.T("imv1.p.sens.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Percent, 0, 100, "%", GroupRide, L.T("imv1.p.sens.note")),
        new(PRide, L.T("imv1.p.ride.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Mode, 0, 1, "", GroupRide, L.T("imv1.p.ride.note"), options: new[] { L.T("imv1.opt.ride.comfort"), L.T("imv1.opt.ride.classic") }),
        new(PLight, L.T("imv1.p.light.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupLight, L.T("imv1.p.light.note")),
        new(PLed, L.T("imv1.p.led.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupLight, L.T("imv1.p.led.note"), requestable: false),
        new(PVolume, L.T("imv1.p.volume.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Percent, 0, 100, "%", GroupLight, L.T("imv1.p.volume.note")),
        new(PHandle, L.T("imv1.p.handle.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupPower, L.T("imv1.p.handle.note")),
        new(PLock, L.T("imv1.p.lock.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupPower, L.T("imv1.p.lock.note")),
        new(PPin, L.T("imv1.p.pin.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 999999, "", GroupPower, L.T("imv1.p.pin.note"), requestable: false),
        new(AHorn, L.T("imv1.a.horn.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("imv1.a.horn.note"), requestable: false, isAction: true),
        new(ACalibrate, L.T("imv1.a.calibrate.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("imv1.a.calibrate.note"), requestable: false, isAction: true),
        new(APowerOff, L.T("imv1.a.poweroff.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("imv1.a.poweroff.note"), requestable: false, isAction: true),
    };

    /// <summary>
    /// Returns null for any value not yet reported. Lock counts as known only once live data has
    /// arrived, and the PIN is never read back.
    /// </summary>
    public int? Read(WheelParam? p)
    {
        if (p is null) return null;
        switch (p.Id)
        {
            case PMax: return MaxSpeedKmh < 0 ? null : MaxSpeedKmh;
            case PTilt: return PedalTiltTenths == int.MinValue ? null : PedalTiltTenths;
            case PSens: return PedalSens < 0 ? null : PedalSens;
            case PRide: return RideMode < 0 ? null : RideMode;
            case PLight: return Light < 0 ? null : Light;
            case PLed: return Led < 0 ? (_ledSent >= 0 ? _ledSent : null) : Led;
            case PVolume: return Volume < 0 ? null : Volume;
            case PHandle: return HandleButton < 0 ? null : HandleButton;
            case PLock: return State.HasLive ? (Locked ? 1 : 0) : null;
            case PPin: return null;
            default: return null;
        }
    }

    /// <summary>
    /// Only the LED parameter is affected; a null before resets it to -1.
    /// </summary>
    public void ForgetSent(WheelParam p, int? before) { if (p?.Id == PLed) _ledSent = before ?? -1; }

    /// <summary>
    /// Static, so the switch is shared by every adapter instance, and it defaults to false.
    /// </summary>
    public static bool WritesOpen { get; set; }
    public static string WritesClosedText => L.T("imv1.blocked.writes_closed");

    /// <summary>
    /// Checks run in order: the PIN is always allowed, then a known model is required, then the
    /// writes switch applies to writable parameters, then per-model capabilities. A null result
    /// means allowed.
    /// </summary>
    public string? Blocked(WheelParam p)
    {
        if (p is null) return null;
        if (p.Id == PPin) return null;
        if (Model is null) return L.T("imv1.blocked.no_model");
        if (!WritesOpen && p.Writable) return WritesClosedText;
        if (p.Id == PVolume && !Model.HasVolume) return L.T("imv1.blocked.no_volume");
        if (p.Id == PRide && !Model.HasRideMode) return L.T("imv1.blocked.no_ridemode");
        if (p.Id == PLed && !Model.Modern) return L.T("imv1.blocked.no_led");
        return null;
    }

    public IReadOnlyList<byte[]>? Command(WheelParam p, int value)
    {
        // Actions skip the range check. The PIN is handled before the model and switch checks, so
        // it can be set before a model is known.
        if (p is null || !p.Writable) return null;
        if (!p.IsAction && (value < p.Min || value > p.Max)) return null;

        if (p.Id == PPin)
        {
            // A value of 42 becomes "000042". Setting _pinSent to 1 counts this send, and stamping
            // _lastReqUtc holds off the next poll for FastMs.
            Pin = value.ToString("D6");
            PinAcked = false;
            _pinSent = 1;
            _lastReqUtc = Clock();
            return One(PinCommand(Pin));
        }

        // These checks repeat Blocked's gates, so a direct call still cannot write without a model
        // and an open switch.
        var m = Model;
        if (m is null) return null;
        if (!WritesOpen) return null;

        switch (p.Id)
        {
            // IdRideMode selects its setting by data byte 0: 1 for max speed, 0 for tilt, 6 for
            // sensitivity and 0x0A for ride mode. For example, 25 km/h becomes 25000, or 0x61A8,
            // sent as A8 61.
            case PMax:
            {
                int t = value * 1000;
                return One(Can(IdRideMode, new byte[] { 1, 0, 0, 0, (byte)t, (byte)(t >> 8), 0, 0 }));
            }
            case PTilt:
            {
                // Integer division truncates, so 5 tenths gives 32768. Negative values go out as
                // two's complement: −20 gives 0xFFFE0000, sent as 00 00 FE FF.
                int t = value * 65536 / 10;
                return One(Can(IdRideMode, new byte[] { 0, 0, 0, 0, (byte)t, (byte)(t >> 8), (byte)(t >> 16), (byte)(t >> 24) }));
            }
            case PSens:
            {
                // For example, 50 gives 78 << 5 = 2496 = 0x09C0, sent as C0 09.
                int t = (value + 28) << 5;
                return One(Can(IdRideMode, new byte[] { 6, 0, 0, 0, (byte)t, (byte)(t >> 8), 0, 0 }));
            }
            case PRide:
                return One(Can(IdRideMode, new byte[] { 0x0A, 0, 0, 0, (byte)value, 0, 0, 0 }));
            case PLight:
                return One(Can(IdLight, new byte[] { (byte)value, 0, 0, 0, 0, 0, 0, 0 }));
            case PLed:
                // The IdRemote commands with 0xB2 use byte 4 as the action code. Here that is 15
                // for LED on and 16 for off; below, 3 and 4 lock and unlock, 17 sounds the
                // dedicated horn and 5 powers off.
                _ledSent = value; // remember what was sent
                return One(Can(IdRemote, new byte[] { 0xB2, 0, 0, 0, (byte)(value != 0 ? 15 : 16), 0, 0, 0 }));
            case PVolume:
            {
                // For example, 80 becomes 8000, or 0x1F40, sent as 40 1F.
                int t = value * 100;
                return One(Can(IdVolume, new byte[] { (byte)t, (byte)(t >> 8), 0, 0, 0, 0, 0, 0 }));
            }
            case PHandle:
                // Inverted like the slow reply: a value of 0 sends 1.
                return One(Can(IdHandle, new byte[] { (byte)(value == 0 ? 1 : 0), 0, 0, 0, 0, 0, 0, 0 }));
            case PLock:
                return One(Can(IdRemote, new byte[] { 0xB2, 0, 0, 0, (byte)(value != 0 ? 3 : 4), 0, 0, 0 }));
            case AHorn:
                return One(m.DedicatedHorn
                    ? Can(IdRemote, new byte[] { 0xB2, 0, 0, 0, 17, 0, 0, 0 })
                    : Can(IdSound, new byte[] { 4, 0, 0, 0, 0, 0, 0, 0 }));
            case ACalibrate:
                return One(Can(IdCalibrate, new byte[] { 50, 84, 118, 152, 0, 0, 0, 0 }));
            case APowerOff:
                return One(Can(IdRemote, new byte[] { 0xB2, 0, 0, 0, 5, 0, 0, 0 }));
            default:
                return null;
        }
    }

    /// <summary>
    /// Wraps a single frame as the one-element list Command returns.
    /// </summary>
    private static IReadOnlyList<byte[]> One(byte[] b) => new[] { b };

    /// <summary>
    /// Shows the model name if one is known. Otherwise it shows the code, which may be int.MaxValue
    /// after a failed decode, then the firmware and the PIN state.
    /// </summary>
    public string Describe()
    {
        string s = $"{L.T("imv1.desc.proto")}{Title}";
        if (Model != null) s += ", " + Model.Name;
        else if (ModelCode >= 0) s += L.F("imv1.desc.code_model", ModelCode);
        if (Firmware.Length > 0) s += " v" + Firmware;
        if (PinAcked) s += L.T("imv1.desc.pin_ok");
        else if (_pinSent > 0) s += L.T("imv1.desc.pin_pending");
        return s;
    }

    /// <summary>
    /// One-line summary of frame counters, plus the model name and serial when known.
    /// </summary>
    public string Stats() =>
        $"кадров {FramesOk}, битых {FramesBad}, мусора {GarbageBytes} из {BytesIn} байт" +
        (Model != null ? ", " + Model.Name : "") +
        (Serial.Length > 0 ? ", s/n " + Serial : "");
}
