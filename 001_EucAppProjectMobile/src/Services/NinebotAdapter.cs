using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Ninebot One / S2 / Mini (legacy) and the Ninebot Z family, decoded by one adapter.
///
/// Legacy frames: 55 AA [len] [src] [dst] [param] [data..] [ck ck], len = data length + 2.
///
/// Z frames: 5A A5 [len] [src] [dst] [cmd] [param] [data..] [ck ck].
///
/// Check-sum for both: inverted 16-bit sum from byte 2 up to the check bytes.
/// Once the key generator has sent its 16-byte gamma, Z frames are XORed from
/// byte 3 on with gamma[(i - 3) mod 16].
/// </summary>

/// <summary>Which sub-family pins the frame layer; resolved from the first valid deframe.</summary>
public enum NinebotFamily { Unknown, Legacy, Z }
public enum NinebotVariant { Default, S2, Mini }

public sealed class NinebotAdapter : IWheelAdapter
{
    // ---------------------------------------------------------------- UUIDs --
    public const string ServiceNus = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
    /// <summary>
    /// Nordic UART service: with it present, Hint scores the device and Probe writes every trial
    /// frame to CharWriteNus.
    /// </summary>
    public const string CharWriteNus = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
    public const string CharNotifyNus = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
    /// <summary>
    /// The FFE0 service only counts when NUS is absent; then only the legacy probe goes out, on
    /// CharFfe1.
    /// </summary>
    public const string ServiceFfe0 = "0000ffe0-0000-1000-8000-00805f9b34fb";
    public const string CharFfe1 = "0000ffe1-0000-1000-8000-00805f9b34fb";

    /// <summary>
    /// Z bus addresses. ParseZ accepts replies to AddrApp only from the controller or either BMS,
    /// plus the key frame from AddrKeyGen.
    /// </summary>
    public const byte AddrBms1 = 0x11;   // Z: main BMS
    public const byte AddrBms2 = 0x12;   // Z: second BMS
    public const byte AddrController = 0x14;
    public const byte AddrKeyGen = 0x16;   // gamma source
    public const byte AddrApp = 0x3E;

    /// <summary>
    /// Legacy addresses: replies must come from LegacyController and go to one of the three app
    /// addresses, and the address answered also tells the variant.
    /// </summary>
    public const byte LegacyController = 0x01;
    public const byte LegacyAppDefault = 0x09;
    public const byte LegacyAppS2 = 0x11;   // One S2
    public const byte LegacyAppMini = 0x0A;   // Mini

    /// <summary>
    /// Z command bytes, carried at frame index 5; CmdGetKey marks the frame that delivers the
    /// gamma.
    /// </summary>
    public const byte CmdRead = 0x01;
    public const byte CmdWrite = 0x03;
    public const byte CmdGet = 0x04;
    public const byte CmdGetKey = 0x5B;

    /// <summary>
    /// Parameter bytes. Reads come back in groups: PLockMode returns 32 bytes holding lock, limit
    /// and alarms, and PLedMode returns 28 holding colours, pedal and drive flags, so Command
    /// follows each single write with a read of its group.
    /// </summary>
    public const byte PSerial = 0x10;   // 14 bytes
    public const byte PFirmware = 0x1A;
    public const byte PBleVersion = 0x68;
    public const byte PActivation = 0x69;
    public const byte PLockMode = 0x70;   // 32 bytes: lock, limit, alarms
    public const byte PLimited = 0x72;   // speed limit on/off
    public const byte PLimitSpeed = 0x74;   // speed limit, km/h x100
    public const byte PCalibration = 0x75;
    public const byte PAlarms = 0x7C;   // alarm enable bits
    public const byte PAlarm1 = 0x7D;
    public const byte PAlarm2 = 0x7E;
    public const byte PAlarm3 = 0x7F;
    public const byte PLive = 0xB0;   // 32: see ParseLive
    public const byte PLedMode = 0xC6;   // 28
    public const byte PLedColor1 = 0xC8;   // color n at PLedColor1 + 2n
    public const byte PPedal = 0xD2;
    public const byte PDriveFlags = 0xD3;   // bits: DRL, tail, head, handle, brake
    public const byte PVolume = 0xF5;   // wheel value = volume << 3

    // ---------------------------------------------------------- identity ---
    bool _variantFromName;

    /// <summary>
    /// Time the gamma arrived; Periodic uses it for the two-second fallback to plain frames.
    /// </summary>
    DateTime _keyUtc;
    /// <summary>
    /// Set by the last Hint: NUS seen, or FFE0 seen without NUS. They pick the probe set and
    /// WriteChar, and Reset leaves them alone.
    /// </summary>
    bool _hintNus, _hintFfe1;
    /// <summary>
    /// _okSeq counts accepted controller and BMS Z frames; _okSeqAtKey snapshots it when the key
    /// arrives, so an unchanged count means nothing has decoded since.
    /// </summary>
    long _okSeq, _okSeqAtKey;
    /// <summary>
    /// A live request is due once the previous one is answered (live time not older than request
    /// time) and LiveMs has passed, or after a full second in any case.
    /// </summary>
    DateTime _lastLiveUtc, _lastLiveReqUtc;
    DateTime _lastSettingsReqUtc;
    DateTime _params1Utc, _params2Utc, _params3Utc;  // per-group poll freshness
    /// <summary>
    /// Settings group Periodic reads next: 0 lock and limits, 1 LED and flags, 2 volume.
    /// </summary>
    int _settingsCursor;
    /// <summary>
    /// Also the delay given to each startup read in OnRecognized.
    /// </summary>
    public const int LiveMs = 150;
    public const int SettingsSec = 5;

    // ------------------------------------------------------- param ids ------
    public const string PLimitedOn = "nb_limited";
    /// <summary>
    /// Setting ids that Read, Blocked and Command switch on; Command takes the colour slot from the
    /// last character of the colour ids, 1 to 4.
    /// </summary>
    public const string PLimit = "nb_max";
    public const string PPedalSens = "nb_pedal";
    public const string PAlarm1On = "nb_alarm1_on";
    public const string PAlarm2On = "nb_alarm2_on";
    public const string PAlarm3On = "nb_alarm3_on";
    public const string PAlarm1Kmh = "nb_alarm1";
    public const string PAlarm2Kmh = "nb_alarm2";
    public const string PAlarm3Kmh = "nb_alarm3";
    public const string PDrl = "nb_drl";
    public const string PTail = "nb_tail";
    public const string PHead = "nb_light";
    public const string PLed = "nb_led";
    public const string PColor1 = "nb_color1";
    public const string PColor2 = "nb_color2";
    public const string PColor3 = "nb_color3";
    public const string PColor4 = "nb_color4";
    public const string PVol = "nb_volume";
    public const string PLock = "nb_lock";
    public const string PHandle = "nb_handle";
    public const string PBrake = "nb_brake";
    public const string ACalibrate = "nb_calibrate";

    public string Id => "ninebot";
    /// <summary>
    /// An Unknown family reports the Z title and kind, and Verified is true for both Z and Unknown.
    /// </summary>
    public string Title => Family == NinebotFamily.Legacy
        ? "Ninebot One / S2 / Mini" : "Ninebot Z";
    public WheelProtocolKind Kind => Family == NinebotFamily.Legacy
        ? WheelProtocolKind.NinebotLegacy : WheelProtocolKind.NinebotZ;
    public bool Verified => Family != NinebotFamily.Legacy;
    /// <summary>
    /// FramesBad counts checksum failures, legacy lengths under two and parser exceptions;
    /// Recognized turns true with the first accepted frame.
    /// </summary>
    public int FramesOk { get; private set; }
    public int FramesBad { get; private set; }
    public long GarbageBytes { get; private set; }
    public long BytesIn { get; private set; }

    // ------------------------------------------------------- decoded state --
    public NinebotFamily Family { get; private set; }
    public NinebotVariant Variant { get; private set; }
    public string Serial { get; private set; } = "";
    public string Firmware { get; private set; } = "";
    public int ErrorCode { get; private set; }
    public int WarnCode { get; private set; }
    /// <summary>
    /// 16-byte XOR key from the key generator. It stays until Reset, while KeyActive follows
    /// whether the latest accepted frame needed it.
    /// </summary>
    public byte[]? Gamma { get; private set; }
    public bool KeyActive { get; private set; }
    public bool Recognized => FramesOk > 0;

    public SvState State { get; } = new();
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
    public VoltageGuard Volts { get; } = new();
    /// <summary>
    /// Accepted frames per parameter byte; key frames count under CmdGetKey.
    /// </summary>
    public readonly Dictionary<int, int> FrameCounts = new();

    // ------------------------------------------------------- param cache ---
    public int Locked { get; private set; } = -1;
    /// <summary>
    /// Setting cache decoded from PLockMode, PLedMode and PVolume replies. -1 means not read yet;
    /// Read turns it into null and Reset restores it.
    /// </summary>
    public int Limited { get; private set; } = -1;
    public int LimitKmh { get; private set; } = -1;
    public int Alarms { get; private set; } = -1;      // bitmask bit0..2 = alarm 1..3
    public int Alarm1Kmh { get; private set; } = -1;
    public int Alarm2Kmh { get; private set; } = -1;
    public int Alarm3Kmh { get; private set; } = -1;
    public int LedMode { get; private set; } = -1;
    /// <summary>
    /// The four LED colours, one byte each from the PLedMode reply.
    /// </summary>
    public int[] LedColor { get; } = { -1, -1, -1, -1 };
    public int Pedal { get; private set; } = -1;
    public int DriveFlags { get; private set; } = -1;
    public int Volume { get; private set; } = -1;
    /// <summary>
    /// Model label taken from the BLE name and copied into State.ModelName on recognition; Reset
    /// keeps it.
    /// </summary>
    string _nameModel = "";

    /// <summary>
    /// Holds partial frames between Push calls; it is cleared when an incomplete frame sits behind
    /// more than 1024 buffered bytes.
    /// </summary>
    readonly List<byte> _buf = new(512);
    public long TripMetersFromWheel { get; private set; } = -1;
    /// <summary>
    /// Drained at the start of every Periodic call; Reset clears it.
    /// </summary>
    readonly Queue<WheelCommand> _pending = new();

    // ----------------------------------------------------------- Hint ------
    public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
    {
        // Case-insensitive comparison, so lower- and upper-case UUID strings both match.
        bool nus = serviceUuids.Any(u => string.Equals(u, ServiceNus, StringComparison.OrdinalIgnoreCase));
        bool ffe0 = serviceUuids.Any(u => string.Equals(u, ServiceFfe0, StringComparison.OrdinalIgnoreCase));
        // FFE1 is hinted only without NUS, so a device offering both services is probed as NUS.
        _hintNus = nus; _hintFfe1 = ffe0 && !nus;
        // Each Hint starts afresh, clearing variant, name flag and model before NoteName reads the
        // new name.
        Variant = NinebotVariant.Default; _variantFromName = false; _nameModel = "";
        string n = (bleName ?? "").Trim();
        // Matches Ninebot, Segway or MiniPLUS prefixes, or ZN followed by a digit: "ZN1234"
        // matches, "ZNX" does not.
        bool name = n.StartsWith("Ninebot", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Segway", StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("MiniPLUS", StringComparison.OrdinalIgnoreCase)
            || (n.Length >= 3 && n.StartsWith("ZN", StringComparison.OrdinalIgnoreCase)
                && char.IsDigit(n[2]));
        NoteName(n);
        // Score 2 for a known service plus a matching name, 1 for NUS alone, 0 for FFE0 alone or
        // no service.
        if (nus) return name ? 2 : 1;
        if (ffe0) return name ? 2 : 0;
        return 0;
    }
    void NoteName(string n)
    {
        // Substring matching on the lower-cased name, so "NinebotS2-1234" sets S2 and marks the
        // variant as fixed by name.
        string l = n.ToLowerInvariant();
        // Mini Plus is tested before plain "mini" so it is not pinned to the Mini variant; its
        // variant is left to the frames.
        if (l.Contains("s2")) { Variant = NinebotVariant.S2; _variantFromName = true; }
        else if (l.Contains("miniplus") || l.Contains("mini plus")) _variantFromName = false;
        else if (l.Contains("mini")) { Variant = NinebotVariant.Mini; _variantFromName = true; }
        // First match wins, so "one e+" precedes "one e" and "mini pro" and "mini plus" precede
        // "mini"; an unmatched name leaves the model empty.
        if (l.Contains("z10")) _nameModel = "Ninebot Z10";
        else if (l.Contains("z6")) _nameModel = "Ninebot Z6";
        else if (l.Contains("z8")) _nameModel = "Ninebot Z8";
        else if (l.Contains("one e+") || l.Contains("one e plus")) _nameModel = "Ninebot One E+";
        else if (l.Contains("one e")) _nameModel = "Ninebot One E";
        else if (l.Contains("s2")) _nameModel = "Ninebot One S2";
        else if (l.Contains("mini pro")) _nameModel = "Ninebot Mini Pro";
        else if (l.Contains("miniplus") || l.Contains("mini plus")) _nameModel = "Ninebot Mini Plus";
        else if (l.Contains("mini")) _nameModel = "Ninebot Mini";
    }

    // ------------------------------------------------------- probe (C6) ----
    public IReadOnlyList<WheelCommand> Probe
    {
        get
        {
            var u = new List<WheelCommand>();
            // With NUS, or with no service hint at all, three trial frames go out on the NUS write
            // characteristic (Z after 400, each legacy one after 300); whichever layout answers
            // sets Family. The Z trial is plain, as no gamma exists yet.
            if (_hintNus || !_hintFfe1)
            {
                // Ninebot Z class
                u.Add(new WheelCommand(CharWriteNus, ZFrame(AddrApp, AddrController, CmdRead, PBleVersion, new byte[] { 0x02 }), 400));
                // Legacy, as One S2 and as Mini app
                u.Add(new WheelCommand(CharWriteNus, LegacyFrame(LegacyAppS2, LegacyController, PSerial, new byte[] { 0x0E }), 300));
                // The Mini trial uses the Mini app address, so a Mini's reply comes back to it and
                // ParseLegacy takes the variant from that destination.
                u.Add(new WheelCommand(CharWriteNus, LegacyFrame(LegacyAppMini, LegacyController, PSerial, new byte[] { 0x0E }), 300));
            }
            else // FFE1: legacy only
                u.Add(new WheelCommand(CharFfe1, LegacyFrame(LegacyAppDefault, LegacyController, PSerial, new byte[] { 0x0E }), 300));
            return u;
        }
    }
    /// <summary>Legacy wheels seen only on FFE1 take their writes there.</summary>
    public string WriteChar => Family == NinebotFamily.Legacy && !_hintNus && _hintFfe1 ? CharFfe1 : CharWriteNus;

    /// <summary>
    /// Source address for legacy requests, chosen by variant; ParseLegacy accepts replies to any of
    /// the three app addresses.
    /// </summary>
    byte LegacyApp => Variant == NinebotVariant.S2 ? LegacyAppS2
        : Variant == NinebotVariant.Mini ? LegacyAppMini : LegacyAppDefault;

    // ---------------------------------------------------- frame layer ------
    /// <summary>Ninebot check-sum: 16-bit sum over [from, toExclusive), inverted.</summary>
    public static int Check16(byte[] b, int from, int toExclusive)
    {
        // Example: the Z probe bytes from index 2 are 01 3E 14 01 68 02, summing to 0xBE; inverted
        // that is 0xFF41, stored low byte first as 41 FF.
        int s = 0;
        // Masking at each step keeps the sum to 16 bits, so long frames wrap instead of growing.
        for (int i = from; i < toExclusive; i++) s = (s + b[i]) & 0xFFFF;
        return s ^ 0xFFFF;
    }

    /// <summary>Z-class bare frame: 5A A5 [len] [src] [dst] [cmd] [param] [data..] [chk ck]</summary>
    public static byte[] ZFrame(byte src, byte dst, byte cmd, byte param, byte[] data)
    {
        // Nine bytes of overhead: header pair, length, source, destination, command, parameter and
        // two check bytes; one data byte gives a 10-byte frame.
        var f = new byte[data.Length + 9];
        // The Z length byte is the data length alone, so data must stay under 256 bytes.
        f[0] = 0x5A; f[1] = 0xA5; f[2] = (byte)data.Length; f[3] = src; f[4] = dst; f[5] = cmd; f[6] = param;
        Array.Copy(data, 0, f, 7, data.Length);
        // The checksum spans the length byte through the last data byte, leaving out the header
        // and the check bytes.
        int chk = Check16(f, 2, 7 + data.Length);
        f[7 + data.Length] = (byte)(chk & 0xFF); f[8 + data.Length] = (byte)(chk >> 8);
        return f;
    }

    /// <summary>Legacy frame: 55 AA [datalen+2] [src] [dst] [param] [data..] [chk ck]</summary>
    public static byte[] LegacyFrame(byte src, byte dst, byte param, byte[] data)
    {
        // Eight bytes of overhead; the length byte counts data plus two, so one data byte gives
        // length 3 and a 9-byte frame.
        var f = new byte[data.Length + 8];
        f[0] = 0x55; f[1] = 0xAA; f[2] = (byte)(data.Length + 2);
        f[3] = src; f[4] = dst; f[5] = param;
        Array.Copy(data, 0, f, 6, data.Length);
        int chk = Check16(f, 2, 6 + data.Length);
        f[6 + data.Length] = (byte)(chk & 0xFF); f[7 + data.Length] = (byte)(chk >> 8);
        return f;
    }

    public static byte[] Xor(byte[] frame, byte[] gamma)
    {
        // Works on a copy, so a failed XOR trial in Push leaves the raw frame intact for the plain
        // check.
        var o = (byte[])frame.Clone();
        // Header and length stay clear; index 3 uses gamma[0], index 18 gamma[15], index 19 wraps
        // to gamma[0]. XOR undoes itself, so one call both encrypts and decrypts.
        for (int i = 3; i < o.Length; i++) o[i] ^= gamma[(i - 3) % 16];
        return o;
    }
    /// <summary>
    /// Outgoing frames are XORed only while KeyActive; after the key is found idle, frames go plain
    /// even though Gamma stays set.
    /// </summary>
    byte[] Tx(byte[] plain) => KeyActive && Gamma != null ? Xor(plain, Gamma) : plain;
    /// <summary>
    /// Z read request whose single data byte is the number of bytes wanted.
    /// </summary>
    WheelCommand ZRead(byte param, byte want, int delay = 0)
        => new(CharWriteNus, Tx(ZFrame(AddrApp, AddrController, CmdRead, param, new byte[] { want })), delay);
    byte[] ZWrite(byte param, byte[] data) => Tx(ZFrame(AddrApp, AddrController, CmdWrite, param, data));
    /// <summary>
    /// LegacyFrame takes source, destination, parameter and data; here the destination byte is
    /// CmdRead, whose value 0x01 equals LegacyController, and the frame goes out via WriteChar.
    /// </summary>
    WheelCommand LegacyRead(byte param, byte want, int delay = 0)
        => new(WriteChar, LegacyFrame(LegacyApp, CmdRead, param, new byte[] { want }), delay);

    /// <summary>
    /// Returns how many frames were accepted in this call; bytes of an unfinished frame stay in
    /// _buf for the next notification.
    /// </summary>
    public int Push(byte[] data)
    {
        // Null or empty input is ignored without touching any counter.
        if (data == null || data.Length == 0) return 0;
        BytesIn += data.Length;
        _buf.AddRange(data);
        int ok = 0;
        while (true)
        {
            int start = -1; bool z = false;
            // Whichever header appears first wins, so a legacy frame ahead of a Z header is
            // handled first.
            for (int i = 0; i + 1 < _buf.Count; i++)
                if (_buf[i] == 0x5A && _buf[i + 1] == 0xA5) { start = i; z = true; break; }
                else if (_buf[i] == 0x55 && _buf[i + 1] == 0xAA) { start = i; z = false; break; }
            // No header found: everything is counted as garbage except a trailing 0x5A or 0x55,
            // which may be half of a header split across notifications.
            if (start < 0)
            {
                // keep a dangling leader byte for the next notification
                int keep = _buf.Count > 0 && (_buf[^1] == 0x5A || _buf[^1] == 0x55) ? 1 : 0;
                GarbageBytes += _buf.Count - keep; _buf.RemoveRange(0, _buf.Count - keep); return ok;
            }
            if (start > 0) { GarbageBytes += start; _buf.RemoveRange(0, start); }
            // The length byte must be present before the frame size is known.
            if (_buf.Count < 3) return ok;
            int len = _buf[2];
            // Z total is data + 9; the legacy length already counts two, so data + 8: a legacy
            // length of 0x22 gives 40 bytes.
            int total = z ? len + 9 : len + 6;
            // A legacy length under two cannot hold its own fields; dropping only the header pair
            // lets the scan find a header inside it.
            if (!z && len < 2) { FramesBad++; GarbageBytes += 2; _buf.RemoveRange(0, 2); continue; }
            // An incomplete frame waits for more bytes, but past 1024 buffered bytes everything is
            // discarded so decoding can restart.
            if (_buf.Count < total) { if (_buf.Count > 1024) { GarbageBytes += _buf.Count; _buf.Clear(); } return ok; }
            var frame = _buf.GetRange(0, total).ToArray();
            byte[]? plain = null; bool viaKey = false;
            // Z frames ride gamma-XORed as soon as a gamma is in hand; legacy frames are never XORed
            if (z && Gamma != null)
            {
                // With a gamma known, the XORed reading is tried first; if its checksum fails the
                // raw bytes are tried, since key frames and a wheel not yet XORing arrive plain.
                var dx = Xor(frame, Gamma);
                if (CheckOk(dx)) { plain = dx; viaKey = true; }
            }
            if (plain == null && CheckOk(frame)) plain = frame;
            // On a checksum failure only the header pair is dropped, so a real frame that begins
            // inside the bad one is still found.
            if (plain == null) { FramesBad++; GarbageBytes += 2; _buf.RemoveRange(0, 2); continue; }
            // Removed before parsing, so a frame that is rejected or throws is still consumed and
            // the loop moves on.
            _buf.RemoveRange(0, total);
            bool accepted;
            // viaKey tells ParseZ whether this frame was XORed. Parser exceptions are caught and
            // counted bad, so one malformed frame does not end the stream.
            try { accepted = z ? ParseZ(plain, viaKey) : ParseLegacy(plain); }
            catch { accepted = false; FramesBad++; }
            if (accepted) ok++;
        }
    }
    static bool CheckOk(byte[] f)
    {
        int len = f.Length;
        // Eight bytes is the shortest legacy frame; anything shorter cannot hold fields and check.
        if (len < 8) return false;
        // The check is stored little-endian in the last two bytes.
        int chk = f[len - 2] | (f[len - 1] << 8);
        return chk == Check16(f, 2, len - 2);
    }
    /// <summary>
    /// Increments the per-parameter counter, starting at 1 on first sight.
    /// </summary>
    void Count(int p) => FrameCounts[p] = FrameCounts.TryGetValue(p, out int c) ? c + 1 : 1;

    bool ParseZ(byte[] f, bool viaKey)
    {
        // The checksum already matched over this length, so the copy stays inside the frame.
        int len = f[2]; byte src = f[3], dst = f[4], cmd = f[5], param = f[6];
        var d = new byte[len];
        Array.Copy(f, 7, d, 0, len);
        // Gamma arrives clear from the key generator
        if (src == AddrKeyGen && cmd == CmdGetKey)
        {
            // The key frame is taken before the address checks and whatever its destination; only
            // a 16-byte payload is accepted, any other length leaves the old gamma.
            if (len != 16) return false;
            Gamma = (byte[])d.Clone();
            // Snapshotting _okSeq lets Periodic see whether anything decodes under the key within
            // two seconds.
            KeyActive = true; _keyUtc = Clock(); _okSeqAtKey = _okSeq;
            Count(CmdGetKey);
            return true;
        }
        if (dst != AddrApp) return false;
        if (src != AddrController && src != AddrBms1 && src != AddrBms2) return false;
        // With a gamma known, each accepted frame decides KeyActive again: an XORed frame turns it
        // on, a plain one off, so outgoing frames follow the wheel.
        if (Gamma != null) KeyActive = viaKey;
        // Counted before the BMS split, so BMS frames also confirm the current key state.
        _okSeq++;
        if (src != AddrController)
        {
            // BMS frames are only counted
            Count(param); FramesOk++; return true;
        }
        switch (param)
        {
            // A reply to the probe only needs to mark the family.
            case PBleVersion: MarkZ(param); return true;
            case PSerial:
                MarkZ(param);
                // The whole payload is read as text up to the first zero byte.
                Serial = AsciiZ(d, 0, d.Length);
                return true;
            case PFirmware:
                if (len < 2) return false;
                MarkZ(param);
                // d[1] low nibble is the major version, d[0] high and low nibbles minor and patch:
                // d = 23 01 gives "1.2.3".
                Firmware = ((d[1] & 0xF) + "." + ((d[0] >> 4) & 15) + "." + (d[0] & 15));
                State.FirmwareText = Firmware;
                // The first non-zero of each byte pair wins: 00 05 gives 5, 00 00 gives 0.
                if (len >= 4) ErrorCode = d[2] != 0 ? d[2] : d[3];
                if (len >= 6) WarnCode = d[4] != 0 ? d[4] : d[5];
                return true;
            // Shorter payloads are rejected before ParseLive reads offsets up to 27.
            case PLive: if (len < 28) return false; MarkZ(param); ParseLive(d, true); return true;
            case PLockMode:
                if (len < 32) return false;
                MarkZ(param);
                // Any non-zero word counts as on; speeds arrive in hundredths of km/h and are
                // truncated, so 2550 reads as 25.
                Locked = Wire.U16LE(d, 0) != 0 ? 1 : 0;
                Limited = Wire.U16LE(d, 4) != 0 ? 1 : 0;
                LimitKmh = Wire.U16LE(d, 8) / 100;
                // Raw enable mask whose bits 0..2 are alarms 1..3 in Read and Command.
                Alarms = Wire.U16LE(d, 24);
                Alarm1Kmh = Wire.U16LE(d, 26) / 100; Alarm2Kmh = Wire.U16LE(d, 28) / 100; Alarm3Kmh = Wire.U16LE(d, 30) / 100;
                _params1Utc = Clock();
                return true;
            case PLedMode:
                if (len < 28) return false;
                MarkZ(param);
                LedMode = Wire.U16LE(d, 0);
                // Each colour is bits 16..23, the third byte, of a little-endian word at offsets
                // 4, 8, 12 and 16.
                for (int i = 0; i < 4; i++) LedColor[i] = (int)Wire.U32LE(d, 4 + 4 * i) >>> 16 & 0xFF;
                Pedal = Wire.U16LE(d, 24);
                DriveFlags = Wire.U16LE(d, 26);
                _params2Utc = Clock();
                return true;
            case PVolume:
                if (len < 2) return false;
                // The wheel stores volume shifted left by three, so a raw 80 reads as 10.
                MarkZ(param); Volume = Wire.U16LE(d, 0) >> 3;
                _params3Utc = Clock();
                return true;
            // Unknown parameters are rejected without marking the family, so they cannot make the
            // wheel recognized.
            default: return false;
        }
    }
    /// <summary>
    /// Runs only after a Z frame passed every check; it pins the family and fills defaults State
    /// has not set yet.
    /// </summary>
    void MarkZ(int param)
    {
        Family = NinebotFamily.Z; Count(param); FramesOk++;
        // A model already in State wins; otherwise the name-derived model, else a generic label.
        if (State.ModelName.Length == 0) State.ModelName = _nameModel.Length > 0 ? _nameModel : "Ninebot Z";
        // 14 cells for Z unless State already holds a cell count.
        if (State.CellsOverride == 0) State.CellsOverride = 14;
    }

    bool ParseLegacy(byte[] f)
    {
        // dl is the data length: the length byte minus the two it always includes.
        int dl = f[2] - 2; byte src = f[3], dst = f[4], param = f[5];
        // Addresses are checked first so unrelated traffic never changes Family or Variant.
        if (src != LegacyController) return false;
        if (dst != LegacyAppDefault && dst != LegacyAppS2 && dst != LegacyAppMini) return false;
        var d = new byte[dl];
        Array.Copy(f, 6, d, 0, dl);
        switch (param)
        {
            // Only these parameters recognize a legacy wheel; others are rejected before any state
            // changes.
            case PSerial: case PFirmware: case PBleVersion: case PActivation: case PLive: break;
            default: return false;
        }
        Family = NinebotFamily.Legacy;
        // The app address answered gives the variant (a reply to 0x0A means Mini) unless the
        // advertised name already fixed it.
        if (!_variantFromName) Variant = dst == LegacyAppS2 ? NinebotVariant.S2
            : dst == LegacyAppMini ? NinebotVariant.Mini : NinebotVariant.Default;
        Count(param); FramesOk++;
        // The fallback label follows the variant, with One E when nothing else is known.
        if (State.ModelName.Length == 0) State.ModelName = _nameModel.Length > 0 ? _nameModel : Variant == NinebotVariant.S2 ? "Ninebot One S2"
            : Variant == NinebotVariant.Mini ? "Ninebot Mini" : "Ninebot One E";
        // 15 cells for legacy unless State already holds a cell count.
        if (State.CellsOverride == 0) State.CellsOverride = 15;
        switch (param)
        {
            case PSerial:
                // Only a full 14-byte serial replaces the old one; other lengths still count the
                // frame.
                if (dl == 14) Serial = AsciiZ(d, 0, dl);
                break;
            case PFirmware:
                // An S2 keeps the major in the high nibble of d[1], other variants in its low
                // nibble: d = 23 14 gives "1.2.3" on an S2 and "4.2.3" otherwise.
                if (dl >= 2) Firmware = Variant == NinebotVariant.S2
                    ? (((d[1] >> 4) & 15) + "." + ((d[0] >> 4) & 15) + "." + (d[0] & 15))
                    : ((d[1] & 15) + "." + ((d[0] >> 4) & 15) + "." + (d[0] & 15));
                State.FirmwareText = Firmware;
                break;
            case PLive:
                // A live payload of any other length is still accepted but changes no readings.
                if (dl == 32) ParseLive(d, false);
                break;
        }
        return true;
    }

    void ParseLive(byte[] d, bool zFamily)
    {
        // Offsets shared by both families: 8 percent, 14 odometer, 22 temperature, 24 voltage, 26
        // current; speed depends on family and variant.
        var s = State; var now = Clock();
        double speed;
        // Z speed is unsigned hundredths at 10; S2 speed is unsigned hundredths at 28, or 0 when
        // the payload is shorter than 30; other legacy speed is signed thousandths at 10, made
        // positive, so -12345 gives 12.345 km/h.
        if (zFamily)
        {
            // 1234 gives 12.34 km/h.
            speed = Wire.U16LE(d, 10) / 100d;
        }
        else if (Variant == NinebotVariant.S2) { speed = d.Length >= 30 ? Wire.U16LE(d, 28) / 100d : 0; }
        else { speed = Math.Abs(Wire.I16LE(d, 10)) / 1000d; }

        // 6720 gives 67.2 V; current and temperature are signed, in hundredths of amps and tenths
        // of degrees.
        double volts = Wire.U16LE(d, 24) / 100d;
        // A legacy Mini's voltage is forced to 0, which also skips the voltage guard.
        if (!zFamily && Variant == NinebotVariant.Mini) volts = 0;
        double amps = Wire.I16LE(d, 26) / 100d;
        double temp = Wire.I16LE(d, 22) / 10d;
        int percent = Wire.U16LE(d, 8);
        long total = Wire.U32LE(d, 14);
        // A rejected voltage discards the whole frame, so its speed and odometer are not applied
        // either.
        if (volts > 0 && !Volts.Accept(volts, 0, now)) return;  // implausible voltage: drop the frame
        s.VoltageV = volts;
        s.BatteryA = amps;
        s.SpeedKmh = speed;
        s.PhaseA = 0;
        s.TempC = temp;
        // Percent is clamped to 0..100 before it reaches State.
        s.BatteryPercentFromWheel = Math.Clamp(percent, 0, 100);
        s.LiveUtc = now; s.HasLive = true; _lastLiveUtc = now;
        s.TotalMeters = total; s.HasOdometer = true;
        // The first odometer value after a reset becomes the trip start.
        if (s.StartMeters < 0) s.StartMeters = total;
        // Z also sends trip distance at offset 18 in tens of metres, so 150 means 1500 m.
        if (zFamily) TripMetersFromWheel = Wire.U16LE(d, 18) * 10;
    }
    static string AsciiZ(byte[] d, int off, int len)
    {
        // Stops at a zero byte, skips bytes outside printable ASCII, trims spaces, and the off + i
        // bound keeps len from reading past d.
        var sb = new StringBuilder();
        for (int i = 0; i < len && off + i < d.Length; i++)
        {
            byte c = d[off + i];
            if (c == 0) break;
            if (c >= 0x20 && c < 0x7F) sb.Append((char)c);
        }
        return sb.ToString().Trim();
    }

    // --------------------------------------------------- Startup() port ----
    public IReadOnlyList<WheelCommand> OnRecognized()
    {
        // Startup reads once the family is known, each with a LiveMs delay; Z also reads all three
        // settings groups so the cache fills before the rotation reaches them.
        var l = new List<WheelCommand>();
        if (Family == NinebotFamily.Legacy)
        {
            l.Add(LegacyRead(PSerial, 14, LiveMs));
            l.Add(LegacyRead(PFirmware, 2, LiveMs));
        }
        else
        {
            l.Add(ZRead(PSerial, 14, LiveMs));
            // Six bytes are asked for so error and warning codes arrive with the version.
            l.Add(ZRead(PFirmware, 6, LiveMs));
            l.Add(ZRead(PLockMode, 32, LiveMs));
            l.Add(ZRead(PLedMode, 28, LiveMs));
            l.Add(ZRead(PVolume, 2, LiveMs));
        }
        return l;
    }
    public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc)
    {
        // Queued commands go out even before recognition.
        var l = new List<WheelCommand>();
        while (_pending.Count > 0) l.Add(_pending.Dequeue());
        if (!Recognized) return l;
        // Two seconds after the key with no frame accepted since, outgoing frames revert to plain.
        if (KeyActive && (nowUtc - _keyUtc).TotalSeconds >= 2 && _okSeq == _okSeqAtKey)
            KeyActive = false;   // no frame accepted since the key arrived: talk plain again
        bool live = _lastLiveUtc >= _lastLiveReqUtc;
        double ms = (nowUtc - _lastLiveReqUtc).TotalMilliseconds;
        // Example: request at 0 ms, answer at 80 ms, next request at 150 ms; with no answer the
        // next one goes at 1000 ms.
        if ((live && ms >= LiveMs) || ms >= 1000)
        {
            _lastLiveReqUtc = nowUtc;
            l.Add(Family == NinebotFamily.Legacy ? LegacyRead(PLive, 32) : ZRead(PLive, 32));
        }
        // Settings polling is for Z only, one group per SettingsSec period.
        if (Family == NinebotFamily.Z && (nowUtc - _lastSettingsReqUtc).TotalSeconds >= SettingsSec)
        {
            // One group per period, rotating
            _lastSettingsReqUtc = nowUtc;
            l.Add(_settingsCursor switch
            {
                0 => ZRead(PLockMode, 32),
                1 => ZRead(PLedMode, 28),
                _ => ZRead(PVolume, 2),
            });
            // The cursor wraps 0, 1, 2, 0, so each group is refreshed every 15 seconds.
            _settingsCursor = (_settingsCursor + 1) % 3;
        }
        return l;
    }

    public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;
    /// <summary>
    /// Nothing is redone on resume, and TakeNote always returns null.
    /// </summary>
    public void OnLinkResumed() { }

    public string? TakeNote() => null;


    // ---------------------------------------------------------------- Reset
    public void Reset()
    {
        // Clears what was learned from the wheel; the service hints, the name-derived model and a
        // name-derived variant survive.
        _buf.Clear(); _pending.Clear();
        FramesOk = FramesBad = 0; BytesIn = GarbageBytes = 0; FrameCounts.Clear();
        Family = NinebotFamily.Unknown;
        if (!_variantFromName) Variant = NinebotVariant.Default;
        Serial = Firmware = ""; ErrorCode = WarnCode = 0;
        Gamma = null; KeyActive = false; _keyUtc = default;
        Locked = Limited = LimitKmh = Alarms = Alarm1Kmh = Alarm2Kmh = Alarm3Kmh = LedMode = Pedal = DriveFlags = Volume = -1;
        for (int i = 0; i < 4; i++) LedColor[i] = -1;
        // Default timestamps make the first Periodic after recognition send a live and a settings
        // request at once.
        TripMetersFromWheel = -1; _okSeqAtKey = _okSeq = 0; _lastLiveUtc = _lastLiveReqUtc = _lastSettingsReqUtc = _params1Utc = _params2Utc = _params3Utc = default; _settingsCursor = 0;
        State.Reset(); Volts.Reset();
    }

    // =========================================================== Params =====
    public static string GroupRide   => L.T("ninebot.group.ride");
    /// <summary>
    /// Group titles and option lists are computed on each access rather than stored.
    /// </summary>
    public static string GroupAlarms => L.T("ninebot.group.alarms");
    public static string GroupLight  => L.T("ninebot.group.light");
    public static string GroupLed    => L.T("ninebot.group.led");
    public static string GroupPower  => L.T("ninebot.group.power");
    public static string GroupActions => L.T("ninebot.group.actions");

    /// <summary>
    /// Eight labels, indexed by the mode value Read clamps to 0..7.
    /// </summary>
    static string[] LedModes => new[]
    {
        L.T("ninebot.opt.led.off"), L.T("ninebot.opt.led.flash"), L.T("ninebot.opt.led.two"),
        L.T("ninebot.opt.led.color_flash"), L.T("ninebot.opt.led.breath"), L.T("ninebot.opt.led.shimmer"),
        L.T("ninebot.opt.led.color_wave"), L.T("ninebot.opt.led.color_breath"),
    };

    static IReadOnlyList<string> ZGroups => new[] { GroupRide, GroupAlarms, GroupLight, GroupLed, GroupPower, GroupActions };
    /// <summary>
    /// Built anew on each access; Params exposes this list for Z and Unknown, an empty one for
    /// legacy.
    /// </summary>
    static IReadOnlyList<WheelParam> ZParams => new List<WheelParam>
    {
        new(PLimitedOn,  L.T("ninebot.p.limited.title"),  "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupRide,   L.T("ninebot.p.limited.note"),  true, 0, 0, 1, null, true, true),
        new(PLimit,  L.T("ninebot.p.limit.title"),  "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 1, 65, L.T("unit.kmh"), GroupRide, L.T("ninebot.p.limit.note"), true, 0, 0, 1, null, true, true),
        new(PPedalSens,  L.T("ninebot.p.pedal.title"),  "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 4, "",            GroupRide,   L.T("ninebot.p.pedal.note"),  true, 0, 0, 1, null, true),
        new WheelParam(PAlarm1On, L.T("ninebot.p.alarm1on.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupAlarms, L.T("ninebot.p.alarm1on.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PAlarm1Kmh, L.T("ninebot.p.alarm1.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 100, L.T("unit.kmh"), GroupAlarms, L.T("ninebot.p.alarm1.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PAlarm2On, L.T("ninebot.p.alarm2on.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupAlarms, L.T("ninebot.p.alarm2on.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PAlarm2Kmh, L.T("ninebot.p.alarm2.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 100, L.T("unit.kmh"), GroupAlarms, L.T("ninebot.p.alarm2.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PAlarm3On, L.T("ninebot.p.alarm3on.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupAlarms, L.T("ninebot.p.alarm3on.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PAlarm3Kmh, L.T("ninebot.p.alarm3.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 100, L.T("unit.kmh"), GroupAlarms, L.T("ninebot.p.alarm3.note"), true, 0, 0, 1, null, true, true),
        new WheelParam(PDrl,     L.T("ninebot.p.drl.title"),      "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupLight,  L.T("ninebot.p.drl.note"),     true, 0, 0, 1, null, true, true),
        new WheelParam(PTail,    L.T("ninebot.p.tail.title"),     "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupLight,  L.T("ninebot.p.tail.note"),     true, 0, 0, 1, null, true, true),
        new WheelParam(PHead,    L.T("ninebot.p.head.title"),     "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupLight,  L.T("ninebot.p.head.note"),    true, 0, 0, 1, null, true),
        new WheelParam(PLed,     L.T("ninebot.p.ledmode.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Mode,   0, 7,   "",            GroupLed,    L.T("ninebot.p.ledmode.note"),   true, 0, 0, 1, LedModes, true, true),
        new WheelParam(PColor1,  L.T("ninebot.p.color1.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 256, "",            GroupLed,    L.T("ninebot.p.color1.note"),   true, 0, 0, 1, null, false, false, true),
        new WheelParam(PColor2,  L.T("ninebot.p.color2.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 256, "",            GroupLed,    L.T("ninebot.p.color2.note"),   true, 0, 0, 1, null, false, false, true),
        new WheelParam(PColor3,  L.T("ninebot.p.color3.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 256, "",            GroupLed,    L.T("ninebot.p.color3.note"),   true, 0, 0, 1, null, false, false, true),
        new WheelParam(PColor4,  L.T("ninebot.p.color4.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 256, "",            GroupLed,    L.T("ninebot.p.color4.note"),   true, 0, 0, 1, null, false, false, true),
        new WheelParam(PVol,     L.T("ninebot.p.vol.title"),      "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 0, 127, "",            GroupLed,    L.T("ninebot.p.vol.note"),      true, 0, 0, 1, null, true, true),
        new WheelParam(PLock,    L.T("ninebot.p.lock.title"),    "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupPower,  L.T("ninebot.p.lock.note"),    true, 0, 0, 1, null, true, true),
        new WheelParam(PHandle,  L.T("ninebot.p.handle.title"),   "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupPower,  L.T("ninebot.p.handle.note"),   true, 0, 0, 1, null, true),
        new WheelParam(PBrake,    L.T("ninebot.p.brake.title"),  "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1,   "",            GroupPower,  L.T("ninebot.p.brake.note"),  true, 0, 0, 1, null, true),
        new WheelParam(ACalibrate, L.T("ninebot.a.calibrate.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("ninebot.a.calibrate.note"), true, 0, 0, 1, null, false, true),
    };

    /// <summary>
    /// Legacy wheels get no groups or params; Unknown is treated like Z.
    /// </summary>
    public IReadOnlyList<string> Groups => Family == NinebotFamily.Legacy ? Array.Empty<string>() : ZGroups;
    public IReadOnlyList<WheelParam> Params => Family == NinebotFamily.Legacy ? Array.Empty<WheelParam>() : ZParams;

    // ----------------------------------------------------------- values ------
    int? Bit(int flags, int bit, bool inverted)
    {
        // A negative mask means not read yet and yields null; for flags 0b01001, bit 3 gives 1, or
        // 0 when inverted.
        if (flags < 0) return null;
        int v = (flags >> bit) & 1;
        return inverted ? 1 - v : v;
    }

    /// <summary>
    /// Returns the cached value in setting terms, or null for an unread group or an unknown id.
    /// </summary>
    public int? Read(WheelParam p)
    {
        if (p == null) return null;
        switch (p.Id)
        {
            case PLimitedOn: return Limited < 0 ? null : Limited;
            case PLimit: return LimitKmh < 0 ? null : LimitKmh;
            case PPedalSens: return Pedal < 0 ? null : Pedal;
            case PAlarm1On: return Bit(Alarms, 0, false);
            case PAlarm2On: return Bit(Alarms, 1, false);
            case PAlarm3On: return Bit(Alarms, 2, false);
            case PAlarm1Kmh: return Alarm1Kmh < 0 ? null : Alarm1Kmh;
            case PAlarm2Kmh: return Alarm2Kmh < 0 ? null : Alarm2Kmh;
            case PAlarm3Kmh: return Alarm3Kmh < 0 ? null : Alarm3Kmh;
            case PDrl: return Bit(DriveFlags, 0, false);
            case PTail: return Bit(DriveFlags, 1, false);
            case PHead: return Bit(DriveFlags, 2, false);
            // Clamped so an out-of-range wheel value still maps to a listed mode.
            case PLed: return LedMode < 0 ? null : Math.Clamp(LedMode, 0, 7);
            case PColor1: return LedColor[0] < 0 ? null : LedColor[0];
            case PColor2: return LedColor[1] < 0 ? null : LedColor[1];
            case PColor3: return LedColor[2] < 0 ? null : LedColor[2];
            case PColor4: return LedColor[3] < 0 ? null : LedColor[3];
            case PVol: return Volume < 0 ? null : Volume;
            case PLock: return Locked < 0 ? null : Locked;
            case PHandle: return Bit(DriveFlags, 3, true);             // semantic on/off, wire bit is inverted
            case PBrake: return Bit(DriveFlags, 4, true);
            default: return null;
        }
    }

    /// <summary>
    /// Nothing is tracked per send, so there is nothing to forget.
    /// </summary>
    public void ForgetSent(WheelParam p, int? before) { }
    /// <summary>
    /// Returns a reason text when the setting cannot be changed now, or null when it can; Command
    /// repeats the mask checks itself.
    /// </summary>
    public string Blocked(WheelParam p)
    {
        if (p == null) return null;
        // Every setting is blocked for legacy and while the family is Unknown.
        if (Family != NinebotFamily.Z) return L.T("ninebot.blocked.legacy");
        // Bit settings are written as whole masks, so the current mask must be known first.
        if ((p.Id == PDrl || p.Id == PTail || p.Id == PHead || p.Id == PHandle || p.Id == PBrake) && DriveFlags < 0)
            return L.T("ninebot.blocked.flags");
        if ((p.Id == PAlarm1On || p.Id == PAlarm2On || p.Id == PAlarm3On) && Alarms < 0)
            return L.T("ninebot.blocked.alarms");
        // Locking is refused above 0.5 km/h live speed; without live data it is allowed.
        if (p.Id == PLock && State.HasLive && Math.Abs(State.SpeedKmh) > 0.5) return L.T("ninebot.blocked.lock_moving");
        return null;
    }

    /// <summary>
    /// Returns the write frame followed by a read of the group holding the value, so the cache
    /// updates from the wheel's answer; null means nothing to send.
    /// </summary>
    public IReadOnlyList<byte[]> Command(WheelParam p, int value)
    {
        if (p == null || !p.Writable) return null;
        // Actions skip the range check; otherwise a value outside Min..Max yields null.
        if (!p.IsAction && (value < p.Min || value > p.Max)) return null;
        if (Family != NinebotFamily.Z) return null;
        byte[] d; byte rp; byte rw;
        switch (p.Id)
        {
            case PLimitedOn: d = ZWrite(PLimited, Le2(value)); rp = PLockMode; rw = 32; break;
            // Speeds go out in hundredths: 25 km/h becomes 2500, bytes C4 09.
            case PLimit: d = ZWrite(PLimitSpeed, Le2(value * 100)); rp = PLockMode; rw = 32; break;
            case PPedalSens: d = ZWrite(PPedal, Le2(value)); rp = PLedMode; rw = 28; break;
            // The whole alarm mask is rewritten with one bit changed: mask 5 with alarm 2 on
            // becomes 7.
            case PAlarm1On: d = ZWrite(PAlarms, Le2(SetBit(Alarms, 0, value))); rp = PLockMode; rw = 32; break;
            case PAlarm2On: d = ZWrite(PAlarms, Le2(SetBit(Alarms, 1, value))); rp = PLockMode; rw = 32; break;
            case PAlarm3On: d = ZWrite(PAlarms, Le2(SetBit(Alarms, 2, value))); rp = PLockMode; rw = 32; break;
            case PAlarm1Kmh: d = ZWrite(PAlarm1, Le2(value * 100)); rp = PLockMode; rw = 32; break;
            case PAlarm2Kmh: d = ZWrite(PAlarm2, Le2(value * 100)); rp = PLockMode; rw = 32; break;
            case PAlarm3Kmh: d = ZWrite(PAlarm3, Le2(value * 100)); rp = PLockMode; rw = 32; break;
            case PDrl: d = ZWrite(PDriveFlags, Le2(SetBit(DriveFlags, 0, value))); rp = PLedMode; rw = 28; break;
            case PTail: d = ZWrite(PDriveFlags, Le2(SetBit(DriveFlags, 1, value))); rp = PLedMode; rw = 28; break;
            case PHead: d = ZWrite(PDriveFlags, Le2(SetBit(DriveFlags, 2, value))); rp = PLedMode; rw = 28; break;
            // Handle and brake bits are inverted on the wire, so turning the setting on clears the
            // bit.
            case PHandle: d = ZWrite(PDriveFlags, Le2(SetBit(DriveFlags, 3, 1 - value))); rp = PLedMode; rw = 28; break;
            case PBrake: d = ZWrite(PDriveFlags, Le2(SetBit(DriveFlags, 4, 1 - value))); rp = PLedMode; rw = 28; break;
            case PLed: d = ZWrite(PLedMode, Le2(value)); rp = PLedMode; rw = 28; break;
            case PColor1: case PColor2: case PColor3: case PColor4:
                // "nb_color3" gives slot 2, so the parameter byte is 0xC8 + 4 = 0xCC.
                int ci = p.Id[^1] - '1';                 // 0..3
                // Values under 256 become F0, the value and two zero bytes; 256 sends four zero
                // bytes.
                var c = value < 256 ? new byte[] { 0xF0, (byte)value, 0, 0 } : new byte[4];
                d = ZWrite((byte)(PLedColor1 + ci * 2), c); rp = PLedMode; rw = 28; break;
            // Sent shifted left by three: volume 10 goes out as 80.
            case PVol: d = ZWrite(PVolume, Le2(value << 3)); rp = PVolume; rw = 2; break;
            case PLock: d = ZWrite(PLockMode, Le2(value)); rp = PLockMode; rw = 32; break;
            case ACalibrate:
                // Calibration is one write with no read-back.
                d = ZWrite(PCalibration, Le2(1)); return new[] { d };
            default: return null;
        }
        // Checked after the switch, so no frame is returned while the mask being changed is
        // unknown.
        if ((p.Id == PDrl || p.Id == PTail || p.Id == PHead || p.Id == PHandle || p.Id == PBrake) && DriveFlags < 0)
            return null;
        if ((p.Id == PAlarm1On || p.Id == PAlarm2On || p.Id == PAlarm3On) && Alarms < 0)
            return null;
        // The read-back goes through Tx like the write and asks for the group size: 32, 28 or 2
        // bytes.
        return new[] { d, Tx(ZFrame(AddrApp, AddrController, CmdRead, rp, new byte[] { rw })) };
    }
    /// <summary>
    /// An unread (negative) mask counts as 0 before the bit is set or cleared.
    /// </summary>
    static int SetBit(int flags, int bit, int value)
        => value == 0 ? Math.Max(flags, 0) & ~(1 << bit) : Math.Max(flags, 0) | (1 << bit);
    /// <summary>
    /// Little-endian low 16 bits; higher bits are dropped, so 70000 wraps to 4464.
    /// </summary>
    public static byte[] Le2(int v) => new byte[] { (byte)(v & 0xFF), (byte)((v >> 8) & 0xFF) };

    // --------------------------------------------- diagnostics on Service ----
    public string Describe()
    {
        // One status line: title, model, firmware, the key state for Z and any error code.
        var t = L.T("ninebot.desc.proto") + Title;
        if (State.ModelName.Length > 0) t += ", " + State.ModelName;
        if (Firmware.Length > 0) t += " v" + Firmware;
        // Shown only for Z with a gamma: one text while frames are XORed, another while the key is
        // known but frames go plain.
        if (Family == NinebotFamily.Z && Gamma != null) t += KeyActive ? L.T("ninebot.desc.encrypt_on") : L.T("ninebot.desc.key_open");
        if (ErrorCode != 0) t += L.T("ninebot.desc.error") + ErrorCode;
        return t;
    }
    /// <summary>
    /// Diagnostic summary of frame, bad-frame, garbage and byte counts; legacy adds the variant,
    /// and the serial appears once known.
    /// </summary>
    public string Stats() => $"кадров {FramesOk}, битых {FramesBad}, мусора {GarbageBytes} из {BytesIn} байт"
        + (Family == NinebotFamily.Legacy ? ", вариант " + Variant : "")
        + (Serial.Length > 0 ? ", s/n " + Serial : "");
}
