/*
 * Drives a wheel over a BLE service with one write characteristic. Hint scores an advertised
 * device and sets P6Mode, which picks the probe, start-up and polling frames. Push buffers
 * received bytes and finds frames that start with two 0xAA bytes. It strips the 0xA5 escapes,
 * checks the XOR checksum and passes each payload to Parse. Parse dispatches by command into
 * ParseMainInfo, ParseRealtime and ParseSettings, which fill State and the settings properties.
 * Periodic first sends the replies queued during parsing, then re-requests live, settings and
 * stats frames on timers once a frame has parsed; Command, Read and Blocked expose editable
 * parameters through the Model found from the main-info reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// All mutable state lives in instance members, so one instance follows one wheel. Reset clears
    /// it for reuse, though P6Mode is left as Hint last set it.
    /// </summary>
    public sealed class InMotionV2Adapter : IWheelAdapter
    {
        /// <summary>
        /// Hint matches ServiceNus case-insensitively against the advertised service UUIDs. Every
        /// WheelCommand built in this class targets CharWrite.
        /// </summary>
        public const string ServiceNus = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        public const string CharWrite = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        public const string CharNotify = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";

        /// <summary>
        /// First payload byte of a frame. A FlagExtended frame carries two extra bytes before the
        /// command, so Parse reads its command at index 4 instead of 2. FlagAuth is used only by
        /// BuildAuth.
        /// </summary>
        public const byte FlagInitial = 0x11;
        public const byte FlagDefault = 0x14;
        public const byte FlagExtended = 0x16;
        public const byte FlagAuth = 0x13;

        /// <summary>
        /// Command bytes. Parse clears the high bit of a received command before comparing, so a
        /// reply carrying 0x84 still matches CmdRealtime.
        /// </summary>
        public const byte CmdMainInfo = 0x02;
        public const byte CmdRealtime = 0x04;
        public const byte CmdSomething = 0x10;
        public const byte CmdStats = 0x11;
        public const byte CmdSettings = 0x20;
        public const byte CmdControl = 0x60;

        /// <summary>
        /// Sub-commands are the first data byte of a CmdControl frame built by Ctl. They select
        /// which setting the bytes after them change.
        /// </summary>
        public const byte SubMaxSpeed = 0x21;
        public const byte SubPedalTilt = 0x22;
        public const byte SubClassic = 0x23;
        public const byte SubFancier = 0x24;
        public const byte SubPedalSens = 0x25;
        public const byte SubVolume = 0x26;
        public const byte SubStandby = 0x28;
        public const byte SubMute = 0x2C;
        public const byte SubDrl = 0x2D;
        public const byte SubLock = 0x31;
        public const byte SubTransport = 0x32;
        public const byte SubAlarmV12 = 0x3E;
        public const byte SubLight = 0x50;
        public const byte SubSound = 0x51;

        /// <summary>P6: собственные команды. 0x06 — описание аппарата,
        /// 0x07 — живой кадр, 0x20 — настройки.</summary>
        public const byte P6Info = 0x06;
        public const byte P6Realtime = 0x07;
        public const byte P6Settings = 0x20;
        /// <summary>
        /// NoteP6 dumps at most this many payload bytes into a note. A longer payload gets a suffix
        /// holding its full length.
        /// </summary>
        public const int P6NoteMaxBytes = 128;

        /// <summary>
        /// default(DateTime) means never. So the first Periodic after recognition is due for every
        /// request at once.
        /// </summary>
        private DateTime _lastLiveUtc;
        private DateTime _lastRtReqUtc;
        private DateTime _lastSettingsReqUtc;
        private DateTime _lastStatsReqUtc;
        private DateTime _settingsUtc;

        /// <summary>
        /// Live frames are asked for every 200 ms while replies keep up, otherwise every 1000 ms
        /// (five times RealtimeMs). Settings are asked for every 5 s and stats every 30 s.
        /// </summary>
        public const int RealtimeMs = 200;
        public const int SettingsSec = 5;
        public const int StatsSec = 30;

        /// <summary>
        /// Model is looked up from ModelId when the main-info reply arrives. While it is null,
        /// Layout is Unknown, live frames are not decoded, stats are ignored and Command builds
        /// nothing.
        /// </summary>
        public InMotionV2Model? Model { get; private set; }
        public int ModelId { get; private set; }
        public bool Authed { get; private set; }
        public string Serial { get; private set; } = "";
        public string MainVersion { get; private set; } = "";
        public string DriverVersion { get; private set; } = "";
        public string BleVersion { get; private set; } = "";
        public bool LightOn { get; private set; }
        /// <summary>
        /// -1 marks a mode not yet read from a live frame that has a state byte.
        /// </summary>
        public int PcMode { get; private set; } = -1;

        /// <summary>
        /// -1 marks a setting not yet read from a settings frame. The tilt uses int.MinValue
        /// instead because it can be negative. Read turns either marker into null.
        /// </summary>
        public int MaxSpeedKmh { get; private set; } = -1;
        public int AlarmKmh { get; private set; } = -1;
        public int PedalTiltTenths { get; private set; } = int.MinValue;
        public int PedalSens { get; private set; } = -1;
        public int StandbyMin { get; private set; } = -1;
        public int Volume { get; private set; } = -1;
        public int Mute { get; private set; } = -1;
        public int Transport { get; private set; } = -1;
        public int Drl { get; private set; } = -1;
        public int Locked { get; private set; } = -1;
        public int Classic { get; private set; } = -1;
        public int Fancier { get; private set; } = -1;

        /// <summary>
        /// Holds the raw 16-bit mileage field of the last accepted live frame times 10, or -1
        /// before one arrives.
        /// </summary>
        public long TripMetersFromWheel { get; private set; } = -1;

        /// <summary>
        /// Parse, the parsers and the notes take their timestamps from Clock, while Periodic
        /// compares them with its own nowUtc argument. Volts judges each live voltage, and a
        /// rejected value drops the whole live frame.
        /// </summary>
        public SvState State { get; } = new();
        public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;
        public VoltageGuard Volts { get; } = new();

        /// <summary>
        /// _buf keeps unconsumed received bytes between Push calls, because a frame can be split
        /// across notifications. _pending holds replies produced during parsing until the next
        /// Periodic.
        /// </summary>
        private readonly List<byte> _buf = new(512);
        private readonly Queue<WheelCommand> _pending = new();
        public int FramesOk { get; private set; }
        public int FramesBad { get; private set; }
        public long GarbageBytes { get; private set; }
        public long BytesIn { get; private set; }
        /// <summary>
        /// Keys are command bytes, with 128 for auth frames and 0x100 | cmd for P6 frames, so P6
        /// counts never collide with V2 counts.
        /// </summary>
        public readonly Dictionary<int, int> FrameCounts = new();

        /// <summary>
        /// Returns 0 without the service, 2 for a known name prefix or a P6 name, and 1 for any
        /// other device with the service. P6Mode is assigned before the early return, so a device
        /// without the service always clears it. Example: "P6-01" with the service gives P6Mode
        /// true and returns 2.
        /// </summary>
        public int Hint(string bleName, IReadOnlyCollection<string> serviceUuids)
        {
            bool nus = serviceUuids.Any(u => string.Equals(u, ServiceNus, StringComparison.OrdinalIgnoreCase));
            // A null name becomes empty and so matches no prefix.
            string name = (bleName ?? "").Trim();
            // P6 носит ту же NUS-службу.
            P6Mode = nus && name.StartsWith("P6-", StringComparison.OrdinalIgnoreCase);
            if (!nus) return 0;
            if (name.StartsWith("V9", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("V11", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("V12", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("V13", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("V14", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Adventure", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Inmotion", StringComparison.OrdinalIgnoreCase))
                return 2;
            return P6Mode ? 2 : 1;
        }

        /// <summary>
        /// A single main-info request with data byte 0x01 and 0 as the last argument; its reply
        /// goes through ParseMainInfo.
        /// </summary>
        private static readonly IReadOnlyList<WheelCommand> ProbeV2 = new[]
        {
            new WheelCommand(CharWrite, Build(FlagInitial, CmdMainInfo, new byte[] { 0x01 }), 0),
        };

        private static readonly IReadOnlyList<WheelCommand> ProbeP6 = new[]
        {
            // Описание аппарата и настройки.
            new WheelCommand(CharWrite, BuildExtended(P6Info, Array.Empty<byte>()), 0),
            new WheelCommand(CharWrite, BuildExtended(P6Settings, new byte[] { 32 }), 0),
        };

        /// <summary>
        /// Depends on P6Mode, so Hint has to run before Probe is read.
        /// </summary>
        public IReadOnlyList<WheelCommand> Probe => P6Mode ? ProbeP6 : ProbeV2;

        public bool P6Mode { get; private set; }

        public string WriteChar => CharWrite;

        /// <summary>
        /// Payload is flags, length, command, data. The length byte counts the command plus the
        /// data. Example: Build(0x14, 0x04, empty) gives payload 14 01 04, and XOR 14^01^04 = 0x11
        /// makes the frame AA AA 14 01 04 11.
        /// </summary>
        public static byte[] Build(byte flags, byte cmd, byte[] data)
        {
            byte[] payload = new byte[3 + data.Length];
            payload[0] = flags;
            payload[1] = (byte)(data.Length + 1);
            payload[2] = cmd;
            Array.Copy(data, 0, payload, 3, data.Length);
            return Frame(payload);
        }

        /// <summary>
        /// Payload is 0x16, length, 0x02, 33, command, data. The length counts the three bytes
        /// after it plus the data, which is why Parse reads the command of such frames at index 4.
        /// </summary>
        public static byte[] BuildExtended(byte cmd, byte[] data)
        {
            byte[] payload = new byte[5 + data.Length];
            payload[0] = FlagExtended;
            payload[1] = (byte)(data.Length + 3);
            payload[2] = CmdMainInfo;
            payload[3] = 33;
            payload[4] = cmd;
            Array.Copy(data, 0, payload, 5, data.Length);
            return Frame(payload);
        }

        /// <summary>
        /// Same shape as BuildExtended, but flagged FlagAuth with two zero bytes before the data. A
        /// reply built this way reads in Parse as CmdMainInfo, with the auth marker as its first
        /// data byte.
        /// </summary>
        public static byte[] BuildAuth(byte[] data)
        {
            byte[] payload = new byte[5 + data.Length];
            payload[0] = FlagAuth;
            payload[1] = (byte)(data.Length + 3);
            payload[2] = CmdMainInfo;
            payload[3] = 0;
            payload[4] = 0;
            Array.Copy(data, 0, payload, 5, data.Length);
            return Frame(payload);
        }

        /// <summary>
        /// The XOR checksum covers the unescaped payload. Then every payload byte and the checksum
        /// go through Escape, while the two 0xAA header bytes are added unescaped.
        /// </summary>
        public static byte[] Frame(byte[] payload)
        {
            byte sum = 0;
            foreach (byte b in payload) sum ^= b;
            var o = new List<byte>(payload.Length + 6) { 0xAA, 0xAA };
            foreach (byte b in payload) Escape(o, b);
            Escape(o, sum);
            return o.ToArray();
        }

        private static void Escape(List<byte> o, byte b)
        {
            // Each 0xAA or 0xA5 inside a frame gets a 0xA5 prefix. Only the header can then hold a
            // bare 0xAA, and Push undoes this by keeping the byte after each 0xA5.
            if (b == 0xAA || b == 0xA5)
            {
                o.Add(0xA5);
            }
            o.Add(b);
        }

        /// <summary>
        /// Appends data to the buffer and parses as many complete frames as it holds. It returns
        /// how many Parse accepted in this call, and any incomplete tail stays buffered for the
        /// next call.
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
                // Finds the first 0xAA 0xAA pair, which marks a frame start.
                for (int i = 0; i + 1 < _buf.Count; i++)
                {
                    if (_buf[i] == 0xAA && _buf[i + 1] == 0xAA) { start = i; break; }
                }
                if (start < 0)
                {
                    // Without a header everything is garbage except a trailing 0xAA. That byte may
                    // be the first half of a header split across two notifications.
                    int keep = _buf.Count > 0 && _buf[^1] == 0xAA ? 1 : 0;
                    GarbageBytes += _buf.Count - keep;
                    _buf.RemoveRange(0, _buf.Count - keep);
                    return ok;
                }
                if (start > 0) { GarbageBytes += start; _buf.RemoveRange(0, start); }

                var raw = new List<byte>(96);
                // Reading starts past the two header bytes. raw receives unescaped bytes: flags,
                // length, body and checksum.
                int i2 = 2;
                int expected = -1;
                bool needMore = false;
                bool invalid = false;
                while (expected < 0 || raw.Count < expected)
                {
                    if (i2 >= _buf.Count) { needMore = true; break; }
                    byte b = _buf[i2];
                    // A bare 0xAA inside a frame means another header began, so this frame is
                    // abandoned.
                    if (b == 0xAA) { invalid = true; break; }
                    if (b == 0xA5)
                    {
                        // A 0xA5 at the very end of the buffer leaves its escaped byte unknown, so
                        // the frame waits for more data.
                        if (i2 + 1 >= _buf.Count) { needMore = true; break; }
                        raw.Add(_buf[i2 + 1]);
                        i2 += 2;
                    }
                    else
                    {
                        raw.Add(b);
                        i2++;
                    }
                    // Once flags and length are in, the total follows as flags, length byte, len
                    // bytes and checksum. Example: len 1 gives expected 4.
                    if (expected < 0 && raw.Count >= 2)
                    {
                        int len = raw[1];
                        if (len < 1 || len > 200) { invalid = true; break; }
                        expected = 2 + len + 1;
                    }
                }

                if (needMore)
                {
                    // A partial frame waits for more data. A buffer that has grown past 1024 bytes
                    // is dropped whole and counted as garbage, so it cannot grow without bound.
                    if (_buf.Count > 1024) { GarbageBytes += _buf.Count; _buf.Clear(); }
                    return ok;
                }
                if (invalid)
                {
                    // Only the two header bytes are dropped, so a header lying inside the rejected
                    // bytes is found on the next pass.
                    FramesBad++;
                    GarbageBytes += 2;
                    _buf.RemoveRange(0, 2);
                    continue;
                }

                byte sum = 0;
                // Checksum covers everything except its own last byte.
                for (int k = 0; k < expected - 1; k++) sum ^= raw[k];
                // Consumed bytes are removed before the checksum test, so a frame that fails it is
                // discarded entirely.
                _buf.RemoveRange(0, i2);
                if (sum != raw[expected - 1]) { FramesBad++; continue; }
                var payload = raw.GetRange(0, expected - 1).ToArray();
                bool parsed;
                // An exception from any parser counts the frame as bad without stopping the loop
                // over the remaining buffer.
                try { parsed = Parse(payload); }
                catch { parsed = false; FramesBad++; }
                if (parsed) ok++;
            }
        }

        /// <summary>
        /// Returns true when the payload was recognized and counted. It returns false for a payload
        /// too short to hold a command or for an unknown command.
        /// </summary>
        private bool Parse(byte[] p)
        {
            // A frame counts as extended by its flag byte. In P6Mode it also counts as extended
            // when bytes 2 and 3 are 33 and CmdMainInfo.
            bool ext = p[0] == FlagExtended || (P6Mode && p.Length > 4 && p[2] == 33 && p[3] == CmdMainInfo);
            int at = ext ? 4 : 2;
            if (p.Length <= at) return false;
            byte cmd = (byte)(p[at] & 0x7F);
            // Data is everything after the command byte. Because p.Length > at, it can be empty
            // but never negative.
            var data = new byte[p.Length - at - 1];
            Array.Copy(p, at + 1, data, 0, data.Length);

            // P6 шлёт собственные команды: 0x07 — живой кадр, 0x20 — настройки.
            bool p6 = P6Mode && ext && (cmd == P6Realtime || cmd == P6Info || cmd == P6Settings
                                        || cmd == CmdStats || cmd == CmdSomething || cmd == CmdRealtime);
            // P6 frames are only counted and noted, and nothing beyond the model name reaches
            // State. Only a P6 live reply updates _lastLiveUtc, which keeps the fast polling in
            // Periodic going.
            if (p6)
            {
                Count(0x100 | cmd);
                FramesOk++;
                State.ModelName = "InMotion P6";
                NoteP6(cmd, p);
                if (cmd == P6Realtime) { _lastLiveUtc = Clock(); }
                return true;
            }

            // Auth exchange, marked by 128 as the first data byte. Sub-byte 0x02 with 16 more
            // bytes is answered by echoing those bytes behind 130 in an auth frame. A 130 followed
            // by 1 sets Authed.
            if (cmd == CmdMainInfo && data.Length >= 2 && data[0] == 128)
            {
                Count(128);
                if (data[1] == 0x02 && data.Length >= 18)
                {
                    var key = new byte[16];
                    Array.Copy(data, 2, key, 0, 16);
                    var rsp = new byte[17];
                    rsp[0] = 130;
                    Array.Copy(key, 0, rsp, 1, 16);
                    // Push cannot send anything, so the reply is queued and Periodic sends it
                    // ahead of any polling frame.
                    _pending.Enqueue(new WheelCommand(CharWrite, BuildAuth(rsp), 0));
                }
                else if (data[1] == 130 && data.Length >= 3 && data[2] == 1)
                {
                    Authed = true;
                }
                FramesOk++;
                return true;
            }

            switch (cmd)
            {
                case CmdMainInfo:
                    // ParseMainInfo switches on data[0], so at least one data byte is required.
                    if (data.Length < 1) return false;
                    Count(cmd);
                    FramesOk++;
                    ParseMainInfo(data);
                    return true;
                case CmdRealtime:
                    Count(cmd);
                    FramesOk++;
                    ParseRealtime(data);
                    return true;
                case CmdSettings:
                    Count(cmd);
                    FramesOk++;
                    ParseSettings(data);
                    return true;
                case CmdStats:
                    Count(cmd);
                    FramesOk++;
                    // Stats are taken only once a model is known. The first four bytes times 10
                    // become TotalMeters, and StartMeters keeps the first such value seen while it
                    // is still negative.
                    if (Model != null && data.Length >= 4)
                    {
                        long m = (long)Wire.U32LE(data, 0) * 10;
                        State.TotalMeters = m;
                        State.HasOdometer = true;
                        if (State.StartMeters < 0) State.StartMeters = m;
                    }
                    return true;
                // Counted only. It still makes Recognized true, which starts the polling.
                case CmdSomething:
                    Count(cmd);
                    FramesOk++;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Adds one to the counter for the key, creating it at 1 when it is missing.
        /// </summary>
        private void Count(int cmd)
            => FrameCounts[cmd] = FrameCounts.TryGetValue(cmd, out int n) ? n + 1 : 1;

        /// <summary>
        /// Switches on the sub-request byte in d[0]. Other sub-bytes, or ones too short for their
        /// case, are ignored.
        /// </summary>
        private void ParseMainInfo(byte[] d)
        {
            switch (d[0])
            {
                case 0x01:
                    if (d.Length >= 4)
                    {
                        // Example: d[2] = 7 and d[3] = 1 give ModelId 71, found in Models as the
                        // V12 HS.
                        ModelId = d[2] * 10 + d[3];
                        Model = FindModel(ModelId);
                        // An unknown code still sets a name that holds the code. CellsOverride
                        // becomes 0 when no model matches.
                        State.ModelName = Model?.Name ?? "InMotion, код модели " + ModelId;
                        State.CellsOverride = Model?.Cells ?? 0;
                        // The note is added once per distinct unknown code, so repeated main-info
                        // replies do not flood the notes.
                        if (Model == null && ModelId != _unknownModelNoted)
                        {
                            _unknownModelNoted = ModelId;
                            _notes.Add($"InMotion: кода модели {ModelId} нет в таблице — связь держу, модель и прошивку покажу, а скорость и батарею не разбираю (раскладки живого кадра этой модели не знаю); кадры — в журнал");
                        }
                    }
                    break;
                case 0x02:
                    // Reads up to 16 bytes from index 1 and stops at a zero byte. Only printable
                    // ASCII is kept, and the result is trimmed.
                    Serial = AsciiZ(d, 1, Math.Min(16, d.Length - 1));
                    break;
                case 0x06:
                    // Three versions start at offsets 2, 11 and 20, and Ver reads up to patchAt +
                    // 3, so 24 bytes cover the last one.
                    if (d.Length >= 24)
                    {
                        DriverVersion = Ver(d, 2);
                        MainVersion = Ver(d, 11);
                        BleVersion = Ver(d, 20);
                        State.FirmwareText = MainVersion;
                        // V11 (модель 61): раскладка живого кадра зависит от версии основной прошивки.
                        if (Model != null && Model.Id == 61)
                        {
                            // Both bytes belong to the main version read from offset 11: d[14] is
                            // its first printed number and d[13] its second. Example: 1.3.x keeps
                            // V11Old, while 1.4.x or 2.0.x selects V11New.
                            byte mv = d[14], pwm = d[13];
                            var layout = mv >= 2 || pwm >= 4 ? InMotionV2Layout.V11New : InMotionV2Layout.V11Old;
                            // The with-expression makes a modified copy, so the shared Models
                            // table entry keeps its own layout.
                            Model = Model with { Layout = layout };
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Formats the version as the byte at patchAt + 3, then the byte at patchAt + 2, then the
        /// 16-bit value read by Wire.U16LE at patchAt.
        /// </summary>
        private static string Ver(byte[] d, int patchAt)
            => $"{d[patchAt + 3]}.{d[patchAt + 2]}.{Wire.U16LE(d, patchAt)}";

        private void ParseRealtime(byte[] d)
        {
            var layout = Layout;
            // Without a layout the frame only feeds the unknown-model note, and no reading
            // changes.
            if (layout == InMotionV2Layout.Unknown) { NoteUnknownRealtime(d); return; }
            var rt = Layouts[layout];
            // A frame shorter than the layout needs is ignored silently, leaving the previous
            // readings in place.
            if (d.Length < rt.MinLen) return;
            SvState s = State;
            DateTime now = Clock();
            // Voltage and current sit at offsets 0 and 2 in every layout, both scaled by 1/100.
            double v = Wire.U16LE(d, 0) / 100.0;
            double a = Wire.I16LE(d, 2) / 100.0;
            double speed = Wire.I16LE(d, rt.Speed) / 100.0;
            // PWM is unsigned only where the layout says so. The signed reading lets a negative
            // value come through.
            double pwm = (rt.PwmU16 ? (double)Wire.U16LE(d, rt.Pwm) : Wire.I16LE(d, rt.Pwm)) / 100.0;
            long mileage = (long)Wire.U16LE(d, rt.Mileage) * 10;
            // A one-byte battery reading drops bit 7. A second field gives the mean of the two:
            // raw 8000 and 8200 give 81.0.
            double battery = rt.BatU8
                ? d[rt.Bat] & 0x7F
                : rt.Bat2 >= 0
                    ? (Wire.U16LE(d, rt.Bat) + Wire.U16LE(d, rt.Bat2)) / 200.0
                    : Wire.U16LE(d, rt.Bat) / 100.0;
            // Example: a raw byte of 216 gives 40.
            double temp = d[rt.TempMos] - 176;

            // A rejected voltage discards the whole frame. Even _lastLiveUtc stays old, so polling
            // falls back to the slow rate.
            if (!Volts.Accept(v, 0, now)) return;
            s.VoltageV = v;
            s.BatteryA = a;
            s.SpeedKmh = speed;
            // Live frames carry no phase current here, so it is reported as 0.
            s.PhaseA = 0;
            s.PwmPercent = pwm;
            s.TempC = temp;
            s.BatteryPercentFromWheel = battery;
            s.LiveUtc = now;
            s.HasLive = true;
            _lastLiveUtc = now;
            TripMetersFromWheel = mileage;
            // Low three bits of the state byte give PcMode, and bit 7 gives Charging.
            if (rt.State >= 0 && d.Length > rt.State)
            {
                PcMode = d[rt.State] & 0x07;
                s.Charging = (d[rt.State] & 0x80) != 0;
            }
            // Models 91 and 92 take the light from bit 1 of byte 76 instead of the layout's light
            // byte. Frames of 76 bytes or fewer leave LightOn unchanged.
            bool withLightInTemp = Model != null && (Model.Id == 91 || Model.Id == 92);
            if (withLightInTemp)
            {
                if (d.Length > 76) LightOn = (d[76] & 0x02) != 0;
            }
            else if (rt.Light >= 0 && d.Length > rt.Light)
            {
                LightOn = (d[rt.Light] & (1 << rt.LightBit)) != 0;
            }
        }

        /// <summary>
        /// Reads settings by layout. A frame too short for its layout returns early without
        /// touching _settingsUtc or SettleSent. An Unknown layout reads nothing but still reaches
        /// both.
        /// </summary>
        private void ParseSettings(byte[] d)
        {
            if (d.Length < 2) return;
            switch (Layout)
            {
                case InMotionV2Layout.V11Old:
                case InMotionV2Layout.V11New:
                    if (d.Length < 25) return;
                    // Speeds are stored ×100 and standby in seconds, so integer division
                    // truncates: 2590 gives 25 km/h.
                    MaxSpeedKmh = Wire.U16LE(d, 1) / 100;
                    PedalTiltTenths = Wire.I16LE(d, 3);
                    Classic = d[5] & 0x0F;
                    PedalSens = d[6];
                    Volume = d[8];
                    StandbyMin = Wire.U16LE(d, 13) / 60;
                    // On V11 the lock and transport fields are two bits wide. Read reports any
                    // nonzero value as 1.
                    Locked = (d[22] >> 2) & 0x03;
                    Transport = (d[22] >> 4) & 0x03;
                    break;
                case InMotionV2Layout.V12:
                    if (d.Length < 42) return;
                    MaxSpeedKmh = Wire.U16LE(d, 9) / 100;
                    AlarmKmh = Wire.I16LE(d, 13) / 100;
                    PedalTiltTenths = Wire.I16LE(d, 15);
                    StandbyMin = Wire.U16LE(d, 17) / 60;
                    // On V12 and V14, classic and fancier share one byte, in bits 0 and 4.
                    Classic = d[19] & 0x01;
                    Fancier = (d[19] >> 4) & 0x01;
                    PedalSens = d[20];
                    Volume = d[22];
                    Mute = d[39] & 0x01;
                    Transport = (d[39] >> 6) & 0x01;
                    break;
                case InMotionV2Layout.V14:
                    if (d.Length < 36) return;
                    MaxSpeedKmh = Wire.U16LE(d, 1) / 100;
                    AlarmKmh = Wire.U16LE(d, 3) / 100;
                    PedalTiltTenths = Wire.I16LE(d, 9);
                    Classic = d[11] & 0x01;
                    Fancier = (d[11] >> 4) & 0x01;
                    PedalSens = d[12];
                    StandbyMin = Wire.U16LE(d, 21) / 60;
                    Mute = d[31] & 0x01;
                    Drl = (d[31] >> 2) & 0x01;
                    Locked = (d[32] >> 2) & 0x01;
                    Transport = (d[32] >> 4) & 0x01;
                    break;
            }
            // Receiving settings clears any sent speed or alarm that is at least SentSettleMs old.
            _settingsUtc = Clock();
            SettleSent();
        }

        /// <summary>
        /// Copies up to len bytes from off, stopping at a zero byte or the array end. Non-printable
        /// bytes are skipped, and the result is trimmed.
        /// </summary>
        private static string AsciiZ(byte[] d, int off, int len)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < len && off + i < d.Length; i++)
            {
                byte b = d[off + i];
                if (b == 0) break;
                if (b >= 0x20 && b < 0x7F) sb.Append((char)b);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Start-up frames for a recognized link, each with 150 as the last argument where probes
        /// use 0.
        /// </summary>
        public IReadOnlyList<WheelCommand> OnRecognized()
        {
            // P6: описание аппарата, настройки, авторизация.
            if (P6Mode)
            {
                return new[]
                {
                    new WheelCommand(CharWrite, BuildExtended(P6Info, Array.Empty<byte>()), 150),
                    new WheelCommand(CharWrite, BuildExtended(P6Settings, new byte[] { 32 }), 150),
                    new WheelCommand(CharWrite, BuildAuth(new byte[] { CmdMainInfo }), 150),
                };
            }
            // The model code is asked for before the versions, because the 0x06 reply adjusts the
            // V11 layout only when Model is already set. The auth request goes last.
            return new[]
            {
                new WheelCommand(CharWrite, Build(FlagInitial, CmdMainInfo, new byte[] { 0x01 }), 150),
                new WheelCommand(CharWrite, Build(FlagInitial, CmdMainInfo, new byte[] { 0x02 }), 150),
                new WheelCommand(CharWrite, Build(FlagInitial, CmdMainInfo, new byte[] { 0x06 }), 150),
                new WheelCommand(CharWrite, Build(FlagDefault, CmdSettings, new byte[] { 32 }), 150),
                new WheelCommand(CharWrite, Build(FlagDefault, CmdSomething, new byte[] { 0x00, 0x01 }), 150),
                new WheelCommand(CharWrite, Build(FlagDefault, CmdStats, Array.Empty<byte>()), 150),
                new WheelCommand(CharWrite, BuildAuth(new byte[] { CmdMainInfo }), 150),
            };
        }

        /// <summary>
        /// Returns frames to send now. Queued replies come first and go out even before
        /// recognition, while timed requests start only after a frame parsed.
        /// </summary>
        public IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc)
        {
            var list = new List<WheelCommand>();
            while (_pending.Count > 0) list.Add(_pending.Dequeue());

            if (!Recognized) return list;

            if (P6Mode)
            {
                // Fast when a live frame arrived since the last request. Example: request at 0 ms,
                // reply at 80 ms, next request at 200 ms; with no reply, the next goes at 1000 ms.
                bool fast = _lastLiveUtc >= _lastRtReqUtc;
                double age = (nowUtc - _lastRtReqUtc).TotalMilliseconds;
                if ((fast && age >= RealtimeMs) || age >= RealtimeMs * 5)
                {
                    _lastRtReqUtc = nowUtc;
                    list.Add(new WheelCommand(CharWrite, BuildExtended(P6Realtime, Array.Empty<byte>()), 0));
                }
                // P6 is polled for live frames and settings only, never for stats.
                if ((nowUtc - _lastSettingsReqUtc).TotalSeconds >= SettingsSec)
                {
                    _lastSettingsReqUtc = nowUtc;
                    list.Add(new WheelCommand(CharWrite, BuildExtended(P6Settings, new byte[] { 32 }), 0));
                }
                return list;
            }

            bool fast2 = _lastLiveUtc >= _lastRtReqUtc;
            double age2 = (nowUtc - _lastRtReqUtc).TotalMilliseconds;
            // After 1000 ms without a reply a request goes out anyway, so one lost reply cannot
            // stall live data.
            bool dead = age2 >= RealtimeMs * 5;
            if ((fast2 && age2 >= RealtimeMs) || dead)
            {
                _lastRtReqUtc = nowUtc;
                list.Add(new WheelCommand(CharWrite, Build(FlagDefault, CmdRealtime, Array.Empty<byte>()), 0));
            }
            if ((nowUtc - _lastSettingsReqUtc).TotalSeconds >= SettingsSec)
            {
                _lastSettingsReqUtc = nowUtc;
                list.Add(new WheelCommand(CharWrite, Build(FlagDefault, CmdSettings, new byte[] { 32 }), 0));
            }
            if ((nowUtc - _lastStatsReqUtc).TotalSeconds >= StatsSec)
            {
                _lastStatsReqUtc = nowUtc;
                list.Add(new WheelCommand(CharWrite, Build(FlagDefault, CmdStats, Array.Empty<byte>()), 0));
            }

            return list;
        }

        public WheelLinkNeeds LinkNeeds => WheelLinkNeeds.Default;

        /// <summary>
        /// Nothing is re-requested on resume; the timers in Periodic pick up again on their own.
        /// </summary>
        public void OnLinkResumed()
        {
        }

        private readonly AdapterNotes _notes = new();

        /// <summary>
        /// Hands the next collected note to the caller, drawing from the notes gathered while
        /// parsing.
        /// </summary>
        public string TakeNote() => _notes.Take();

        /// <summary>
        /// Adds a note for a P6 reply with up to P6NoteMaxBytes of the payload in hex. Info replies
        /// go through UnknownDataRule.HexMaskAscii, and the rest go through Convert.ToHexString.
        /// </summary>
        private void NoteP6(byte cmd, byte[] p)
        {
            int n = Math.Min(p.Length, P6NoteMaxBytes);
            string hex = cmd == P6Info ? UnknownDataRule.HexMaskAscii(p, n) : Convert.ToHexString(p, 0, n);
            hex += p.Length <= n ? "" : $"…({p.Length})";
            switch (cmd)
            {
                case P6Info:
                    // Info and settings replies are each noted only for the first one. The counter
                    // keeps rising, so later replies are skipped.
                    if (_p6InfoNoted++ == 0) _notes.Add($"InMotion P6: сведения (0x{cmd:X2}), {p.Length} байт: {hex}");
                    break;
                case P6Settings:
                    if (_p6SettingsNoted++ == 0) _notes.Add($"InMotion P6: настройки (0x{cmd:X2}), {p.Length} байт: {hex}");
                    break;
                case P6Realtime:
                    // Не больше UnknownRtNotesMax записей; после первых двух — не чаще раза в минуту.
                    DateTime tt = Clock();
                    // Shares its count and time with NoteUnknownRealtime: at most ten notes in
                    // all, and after the first two at most one per UnknownRtEverySec.
                    if (_rtUnknownNoted >= UnknownRtNotesMax) break;
                    if (_rtUnknownNoted >= 2 && (tt - _rtUnknownUtc).TotalSeconds < UnknownRtEverySec) break;
                    _rtUnknownNoted++;
                    _rtUnknownUtc = tt;
                    _notes.Add($"InMotion P6: живой кадр (0x{cmd:X2}), {p.Length} байт (не разбираю — раскладку сверим по журналу): {hex}");
                    break;
                default:
                    // Up to five replies of any other command are noted.
                    if (_p6OtherNoted++ < 5) _notes.Add($"InMotion P6: ответ 0x{cmd:X2}, {p.Length} байт: {hex}");
                    break;
            }
        }

        /// <summary>
        /// Notes a live frame only when a model code arrived but matched no entry in Models, under
        /// the same cap and pacing as the P6 live notes.
        /// </summary>
        private void NoteUnknownRealtime(byte[] d)
        {
            if (ModelId == 0 || Model != null) return;
            DateTime now = Clock();
            if (_rtUnknownNoted >= UnknownRtNotesMax) return;
            if (_rtUnknownNoted >= 2 && (now - _rtUnknownUtc).TotalSeconds < UnknownRtEverySec) return;
            _rtUnknownNoted++;
            _rtUnknownUtc = now;
            // Up to UnknownRtMaxBytes bytes go into the note, with an ellipsis when the frame is
            // longer.
            int n = Math.Min(d.Length, UnknownRtMaxBytes);
            _notes.Add($"InMotion, код модели {ModelId}: живой кадр {d.Length} байт (раскладки не знаю, не разбираю): {Convert.ToHexString(d, 0, n)}{(d.Length > n ? "…" : "")}");
        }

        /// <summary>
        /// _unknownModelNoted holds the last unknown model code already noted, with 0 meaning none.
        /// </summary>
        private int _unknownModelNoted;
        private int _rtUnknownNoted;
        private DateTime _rtUnknownUtc;
        public const int UnknownRtNotesMax = 10;
        public const double UnknownRtEverySec = 60;
        public const int UnknownRtMaxBytes = 96;

        private int _p6InfoNoted, _p6SettingsNoted, _p6OtherNoted;

        /// <summary>
        /// Returns every counter, reading, timer, sent value and note to its starting marker, and
        /// resets State and Volts.
        /// </summary>
        public void Reset()
        {
            _buf.Clear();
            _pending.Clear();
            FramesOk = FramesBad = 0;
            GarbageBytes = BytesIn = 0;
            FrameCounts.Clear();
            Model = null;
            ModelId = 0;
            Serial = MainVersion = DriverVersion = BleVersion = "";
            Authed = false;
            LightOn = false;
            PcMode = -1;
            MaxSpeedKmh = AlarmKmh = -1;
            PedalTiltTenths = int.MinValue;
            PedalSens = StandbyMin = Volume = Mute = Transport = Drl = Locked = Classic = Fancier = -1;
            TripMetersFromWheel = -1;
            _lastLiveUtc = _lastRtReqUtc = _lastSettingsReqUtc = _lastStatsReqUtc = _settingsUtc = default;
            _lightSent = _drlSent = _sentMaxKmh = _sentAlarmKmh = -1;
            _notes.Clear();
            _unknownModelNoted = 0;
            _rtUnknownNoted = 0;
            _rtUnknownUtc = default;
            _p6InfoNoted = _p6SettingsNoted = _p6OtherNoted = 0;
            State.Reset();
            Volts.Reset();
        }

        /// <summary>
        /// Searched by FindModel. The constructor arguments are positional, with the last one read
        /// back as Cells in ParseMainInfo.
        /// </summary>
        public static readonly InMotionV2Model[] Models =
        {
            new(61, "InMotion V11", InMotionV2Layout.V11New, false, false, false, false, 20),
            new(62, "InMotion V11y", InMotionV2Layout.V14, true, true, false, true, 24),
            new(71, "InMotion V12 HS", InMotionV2Layout.V12, false, false, true, false, 24),
            new(72, "InMotion V12 HT", InMotionV2Layout.V12, false, false, true, false, 24),
            new(73, "InMotion V12 Pro", InMotionV2Layout.V12, false, false, true, false, 24),
            new(81, "InMotion V13", InMotionV2Layout.V14, true, true, false, true, 30),
            new(82, "InMotion V13 Pro", InMotionV2Layout.V14, true, true, false, true, 30),
            new(91, "InMotion V14 50GB", InMotionV2Layout.V14, true, true, false, true, 32),
            new(92, "InMotion V14 50S", InMotionV2Layout.V14, true, true, false, true, 32),
            new(111, "InMotion V12S", InMotionV2Layout.V14, true, false, false, false, 24),
            new(121, "InMotion V9", InMotionV2Layout.V14, true, false, false, false, 20),
        };

        /// <summary>
        /// Linear scan that returns the first entry with the id, or null.
        /// </summary>
        public static InMotionV2Model? FindModel(int id)
        {
            foreach (var m in Models) if (m.Id == id) return m;
            return null;
        }

        /// <summary>
        /// Offsets into the live data after the command byte. -1 means the field is absent, and
        /// Bat2 -1 means a single battery field. MinLen is the shortest frame decoded.
        /// </summary>
        private sealed record Rt(
            int Speed,
            int Pwm,
            bool PwmU16,
            int Mileage,
            int Bat,
            int Bat2,
            bool BatU8,
            int TempMos,
            int State,
            int Light,
            int LightBit,
            int MinLen);

        /// <summary>
        /// Has no entry for Unknown; ParseRealtime returns before indexing with that value.
        /// </summary>
        private static readonly Dictionary<InMotionV2Layout, Rt> Layouts = new()
        {
            [InMotionV2Layout.V11Old] = new Rt(
                Speed: 4, Pwm: 36, PwmU16: true, Mileage: 12, Bat: 16, Bat2: -1, BatU8: true,
                TempMos: 17, State: -1, Light: -1, LightBit: 0, MinLen: 38),
            [InMotionV2Layout.V11New] = new Rt(
                Speed: 4, Pwm: 8, PwmU16: false, Mileage: 26, Bat: 28, Bat2: -1, BatU8: false,
                TempMos: 42, State: 56, Light: 57, LightBit: 0, MinLen: 58),
            [InMotionV2Layout.V12] = new Rt(
                Speed: 4, Pwm: 8, PwmU16: false, Mileage: 22, Bat: 24, Bat2: -1, BatU8: false,
                TempMos: 40, State: 54, Light: 55, LightBit: 0, MinLen: 56),
            [InMotionV2Layout.V14] = new Rt(
                Speed: 8, Pwm: 14, PwmU16: false, Mileage: 28, Bat: 34, Bat2: 36, BatU8: false,
                TempMos: 58, State: 74, Light: 75, LightBit: 0, MinLen: 65),
        };

        /// <summary>
        /// Parameter ids that Read, Blocked, Command and ForgetSent switch on.
        /// </summary>
        public const string PMax = "im_max";
        public const string PAlarm = "im_alarm";
        public const string PTilt = "im_tilt";
        public const string PSens = "im_sens";
        public const string PClassic = "im_classic";
        public const string PFancier = "im_fancier";
        public const string PLight = "im_light";
        public const string PDrl = "im_drl";
        public const string PVolume = "im_volume";
        public const string PMute = "im_mute";
        public const string PStandby = "im_standby";
        public const string PTransport = "im_transport";
        public const string PLock = "im_lock";
        public const string AHorn = "im_horn";

        public static string GroupRide => L.T("imv2.group.ride");
        public static string GroupLight => L.T("imv2.group.light");
        public static string GroupPower => L.T("imv2.group.power");
        public static string GroupActions => L.T("imv2.group.actions");

        public IReadOnlyList<string> Groups => new[] { GroupRide, GroupLight, GroupPower, GroupActions };

        /// <summary>
        /// A new list is built on each access.
        /// </summary>
        public IReadOnlyList<WheelParam> Params => new List<WheelParam>
        {
            new(PMax, L.T("imv2.p.max.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 5, 99, L.T("unit.kmh"), GroupRide, L.T("imv2.p.max.note")),
            new(PAlarm, L.T("imv2.p.alarm.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 5, 99, L.T("unit.kmh"), GroupRide, L.T("imv2.p.alarm.note")),
            new(PTilt, L.T("imv2.p.tilt.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, -100, 100, "×0,1°", GroupRide, L.T("imv2.p.tilt.note")),
            new(PSens, L.T("imv2.p.sens.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Percent, 0, 100, "%", GroupRide, L.T("imv2.p.sens.note")),
            new(PClassic, L.T("imv2.p.classic.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupRide, L.T("imv2.p.classic.note")),
            new(PFancier, L.T("imv2.p.fancier.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupRide, L.T("imv2.p.fancier.note")),
            new(PLight, L.T("imv2.p.light.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupLight, L.T("imv2.p.light.note")),
            new(PDrl, L.T("imv2.p.drl.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupLight, L.T("imv2.p.drl.note"), true, 0, 0, 1, null, false, false, false),
            new(PVolume, L.T("imv2.p.volume.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Percent, 0, 100, "%", GroupLight, L.T("imv2.p.volume.note")),
            new(PMute, L.T("imv2.p.mute.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupLight, L.T("imv2.p.mute.note")),
            new(PStandby, L.T("imv2.p.standby.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Number, 1, 720, L.T("unit.min"), GroupPower, L.T("imv2.p.standby.note")),
            new(PTransport, L.T("imv2.p.transport.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupPower, L.T("imv2.p.transport.note")),
            new(PLock, L.T("imv2.p.lock.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Toggle, 0, 1, "", GroupPower, L.T("imv2.p.lock.note")),
            new(AHorn, L.T("imv2.a.horn.title"), "", WheelParamFrame.Settings, -1, WheelParamKind.Action, 0, 0, "", GroupActions, L.T("imv2.a.horn.note"), true, 0, 0, 1, null, false, true, false),
        };

        /// <summary>
        /// Returns null for a parameter that is not yet known. Mute is reported inverted, so a
        /// stored 0 reads as 1. Before any live frame the light reports the last value sent, and
        /// DRL does the same until settings report it.
        /// </summary>
        public int? Read(WheelParam? p)
        {
            if (p == null) return null;
            return p.Id switch
            {
                PMax => MaxSpeedKmh < 0 ? null : MaxSpeedKmh,
                PAlarm => AlarmKmh < 0 ? null : AlarmKmh,
                PTilt => PedalTiltTenths == int.MinValue ? null : PedalTiltTenths,
                PSens => PedalSens < 0 ? null : PedalSens,
                PClassic => Classic < 0 ? null : Classic != 0 ? 1 : 0,
                PFancier => Fancier < 0 ? null : Fancier,
                PLight => State.HasLive ? (LightOn ? 1 : 0) : (_lightSent >= 0 ? _lightSent : null),
                PDrl => Drl < 0 ? (_drlSent >= 0 ? _drlSent : null) : Drl,
                PVolume => Volume < 0 ? null : Volume,
                PMute => Mute < 0 ? null : (Mute == 0 ? 1 : 0),
                PStandby => StandbyMin < 0 ? null : StandbyMin,
                PTransport => Transport < 0 ? null : (Transport != 0 ? 1 : 0),
                PLock => Locked < 0 ? null : (Locked != 0 ? 1 : 0),
                _ => null,
            };
        }

        /// <summary>
        /// Light and DRL go back to the given earlier value, or -1 for null. A forgotten speed or
        /// alarm stops serving as the partner of the next paired command.
        /// </summary>
        public void ForgetSent(WheelParam? p, int? before)
        {
            if (p?.Id == PLight) { _lightSent = before ?? -1; return; }
            if (p?.Id == PDrl) { _drlSent = before ?? -1; return; }
            if (p?.Id == PMax) { _sentMaxKmh = -1; return; }
            if (p?.Id == PAlarm) _sentAlarmKmh = -1;
        }

        /// <summary>Последние значения, отосланные нами самими.</summary>
        private int _lightSent = -1;
        private int _drlSent = -1;
        private int _sentMaxKmh = -1;
        private int _sentAlarmKmh = -1;

        /// <summary>
        /// A sent speed or alarm serves as the partner for up to 10 s. A settings frame arriving at
        /// least 1 s after the send clears it sooner.
        /// </summary>
        public const int SentHoldMs = 10000;
        private long _sentMaxMs;
        private long _sentAlarmMs;
        public const int SentSettleMs = 1000;

        /// <summary>
        /// Sent values are timed with this monotonic tick source, not with Clock.
        /// </summary>
        public Func<long> NowMs { get; set; } = () => Environment.TickCount64;

        /// <summary>
        /// Returns a reason string when the parameter cannot be written, or null otherwise. P6 and
        /// a missing model are checked before any per-parameter rule.
        /// </summary>
        public string? Blocked(WheelParam? p)
        {
            if (p == null) return null;
            if (P6Mode) return L.T("imv2.blocked.p6");
            // Неизвестной модели не пишем ничего.
            if (Model == null)
                return ModelId <= 0 ? L.T("imv2.blocked.model_unknown") : L.F("imv2.blocked.no_model_code", ModelId);
            bool tilt15 = p.Id == PAlarm && Model.Layout is InMotionV2Layout.V11Old or InMotionV2Layout.V11New;
            if (tilt15) return L.T("imv2.blocked.v11_alarm");
            if (p.Id == PDrl && !Model.HasDrl) return L.T("imv2.blocked.no_drl");
            // On models that send speed and alarm together, the other half must be read first.
            // Otherwise Partner would send 0 for it.
            if (p.Id == PMax && Model.MaxSpeedWithAlarm && AlarmKmh < 0) return L.T("imv2.blocked.alarm_unread");
            if (p.Id == PAlarm && Model.MaxSpeedWithAlarm && MaxSpeedKmh < 0) return L.T("imv2.blocked.tilt_unread");
            return null;
        }

        /// <summary>
        /// Records the value and when it was sent, so Partner can prefer it over the value read
        /// back.
        /// </summary>
        private void NoteSent(ref int slot, ref long at, int value)
        {
            slot = value;
            at = NowMs();
        }

        /// <summary>Пришли настройки — отосланное раньше SentSettleMs больше не держим.</summary>
        private void SettleSent()
        {
            // Example: a speed sent at 5000 ms with settings arriving at 5400 ms stays held;
            // settings at 6000 ms clear it.
            long now = NowMs();
            if (_sentMaxKmh >= 0 && now - _sentMaxMs >= SentSettleMs) _sentMaxKmh = -1;
            if (_sentAlarmKmh >= 0 && now - _sentAlarmMs >= SentSettleMs) _sentAlarmKmh = -1;
        }

        /// <summary>Вторая половина пары: недавно отосланное нами, иначе прочитанное с колеса.</summary>
        private int Partner(int sent, long at, int reported)
            => sent >= 0 && NowMs() - at < SentHoldMs ? sent : Math.Max(reported, 0);

        /// <summary>
        /// Returns null for a parameter that is not writable, a value outside Min..Max, a missing
        /// model or an unknown id. Otherwise it returns one control frame.
        /// </summary>
        public IReadOnlyList<byte[]> Command(WheelParam? p, int value)
        {
            if (p == null || !p.Writable) return null;
            if (!p.IsAction && (value < p.Min || value > p.Max)) return null;
            var m = Model;
            if (m == null) return null;
            switch (p.Id)
            {
                case PMax:
                    // Предел и тревога уходят одной командой: второе число берём из пары.
                    if (m.MaxSpeedWithAlarm)
                    {
                        NoteSent(ref _sentMaxKmh, ref _sentMaxMs, value);
                        // Example: value 45 with partner alarm 40 gives data 21 94 11 A0 0F, that
                        // is the sub-command, Le(4500) and Le(4000).
                        return One(Ctl(SubMaxSpeed, Le(value * 100), Le(Partner(_sentAlarmKmh, _sentAlarmMs, AlarmKmh) * 100)));
                    }
                    return One(Ctl(SubMaxSpeed, Le(value * 100)));
                case PAlarm:
                    if (m.MaxSpeedWithAlarm)
                    {
                        NoteSent(ref _sentAlarmKmh, ref _sentAlarmMs, value);
                        return One(Ctl(SubMaxSpeed, Le(Partner(_sentMaxKmh, _sentMaxMs, MaxSpeedKmh) * 100), Le(value * 100)));
                    }
                    // Without pairing, the alarm goes under SubAlarmV12 with the value ×100
                    // written twice.
                    return One(Ctl(SubAlarmV12, Le(value * 100), Le(value * 100)));
                case PTilt:
                    // The cast keeps the sign: -5 becomes bytes FB FF.
                    return One(Ctl(SubPedalTilt, Le((short)value)));
                case PSens:
                    // The sensitivity byte is written twice.
                    return One(Ctl(SubPedalSens, new byte[] { (byte)value, (byte)value }));
                case PClassic:
                    return One(Ctl(SubClassic, new byte[] { (byte)value }));
                case PFancier:
                    return One(Ctl(SubFancier, new byte[] { (byte)value }));
                case PLight:
                    // Remembered so Read can report the light before any live frame.
                    _lightSent = value;
                    return One(m.LightTwoBytes
                        ? Ctl(SubLight, new[] { (byte)value, (byte)value })
                        : Ctl(SubLight, new[] { (byte)value }));
                case PDrl:
                    _drlSent = value;
                    return One(Ctl(SubDrl, new[] { (byte)value }));
                case PVolume:
                    return One(Ctl(SubVolume, new[] { (byte)value }));
                case PMute:
                    // Inverts the value back, matching the inversion in Read.
                    return One(Ctl(SubMute, new[] { (byte)(value == 0 ? 1 : 0) }));
                case PStandby:
                    // Minutes become seconds: 10 sends Le(600).
                    return One(Ctl(SubStandby, Le(value * 60)));
                case PTransport:
                    return One(Ctl(SubTransport, new[] { (byte)value }));
                case PLock:
                    return One(Ctl(SubLock, new[] { (byte)value }));
                case AHorn:
                    // The horn bytes depend on the model's HornIsBeep flag.
                    return One(m.HornIsBeep ? Ctl(SubSound, new byte[] { 2, 100 }) : Ctl(SubSound, new byte[] { 0x18, 1 }));
            }
            return null;
        }

        /// <summary>
        /// Builds an extended CmdControl frame whose data is the sub-command followed by all parts
        /// in order.
        /// </summary>
        public static byte[] Ctl(byte sub, params byte[][] parts)
        {
            var data = new List<byte> { sub };
            foreach (var x in parts) data.AddRange(x);
            return BuildExtended(CmdControl, data.ToArray());
        }

        /// <summary>
        /// Two bytes, low byte first, so only the low 16 bits survive: 9900 gives AC 26.
        /// </summary>
        public static byte[] Le(int v) => new[] { (byte)(v & 0xFF), (byte)((v >> 8) & 0xFF) };

        private static IReadOnlyList<byte[]> One(byte[] b) => new[] { b };

        /// <summary>
        /// Adds the model name, or else its code, and the main version once each is known.
        /// </summary>
        public string Describe()
        {
            string s = L.T("imv2.desc.proto") + Title;
            if (Model != null) s += ", " + Model.Name;
            else if (ModelId > 0) s += L.F("imv2.desc.code_model", ModelId);
            if (MainVersion.Length > 0) s += " v" + MainVersion;
            return s;
        }

        /// <summary>
        /// Counts, then the model, serial and auth state, each added only when known.
        /// </summary>
        public string Stats()
            => $"кадров {FramesOk}, битых {FramesBad}, мусора {GarbageBytes} из {BytesIn} байт"
               + (Model != null ? ", " + Model.Name : "")
               + (Serial.Length > 0 ? ", s/n " + Serial : "")
               + (Authed ? ", авторизован" : "");

        public string Title => "InMotion V11–V14";
        public WheelProtocolKind Kind => WheelProtocolKind.InMotionV2;
        public string Id => "inmotion2";
        public bool Verified => true;
        /// <summary>
        /// Becomes true with the first parsed frame. That starts the timed requests in Periodic,
        /// and Reset clears it again.
        /// </summary>
        public bool Recognized => FramesOk > 0;

        /// <summary>
        /// Unknown whenever no model is known. This value keeps ParseRealtime from decoding and
        /// ParseSettings from reading.
        /// </summary>
        public InMotionV2Layout Layout => Model?.Layout ?? InMotionV2Layout.Unknown;
    }
}
