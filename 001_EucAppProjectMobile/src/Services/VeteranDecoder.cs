using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Расшифровка байтового потока от колеса Veteran: кадр с заголовком 220 90 92, байтом длины
/// и CRC32 в конце. Старый протокол — тот же заголовок, но без контрольной суммы.
/// </summary>
public sealed partial class VeteranDecoder
{
    /// <summary>
    /// Header bytes 0xDC 0x5A 0x5C are the 220 90 92 from the class summary; byte 3 after them
    /// holds the frame length.
    /// </summary>
    public const byte H0 = 0xDC, H1 = 0x5A, H2 = 0x5C;
    public const int HeaderLen = 4, CrcLen = 4;
    public const int MinLen = 64, MaxLen = 255;

    /// <summary>Старый протокол: тот же заголовок, те же смещения данных, но без контрольной суммы.
    /// Длина в байте 3 — от 32 до 38.</summary>
    public const int OldMinLen = 32, OldMaxLen = 38;
    /// <summary>
    /// A length in this range is read as the old format only while no CRC frame has been accepted;
    /// after that the same length is treated as garbage.
    /// </summary>
    public static bool IsOldLen(int len) => len >= OldMinLen && len <= OldMaxLen;

    /// <summary>Минимальная проверка смысла пакета без подтверждения суммой: значение берут
    /// только если напряжение, скорость (в десятых), температура, ШИМ, код модели и
    /// «пустые» байты оказались в допустимых пределах.</summary>
    public const double OldVoltsMin = 40, OldVoltsMax = 200;
    public const double OldKmhMax = 150;
    public const double OldTempMin = -40, OldTempMax = 120;
    public const double OldPwmMax = 150;
    public const int OldCodeMax = 9;
    /// <summary>
    /// An unfinished old frame left longer than this between pushes is dropped as a fragment.
    /// </summary>
    public const double OldGapMs = 150;
    public const int CommonPayload = 32;
    public const int SubSettings = 8;

    /// <summary>
    /// Set by the first CRC-checked frame and cleared only by Reset, so one good CRC frame turns
    /// old-format parsing off for the rest of the session.
    /// </summary>
    private bool _seenCrc;
    private readonly List<byte> _buf = new(256);

    public static bool OldPlausible(byte[] p)
    {
        // Reads up to offset 35 (PWM at 4+30..4+31), so anything shorter cannot be checked.
        if (p.Length < 36) return false;
        int o = HeaderLen;
        double v = U16(p, o) / 100.0;
        double kmh = S16(p, o + 2) / 10.0;
        double temp = S16(p, o + 14) / 100.0;
        double pwm = U16(p, o + 30) / 100.0;
        int code = VeteranModels.CodeOf(U16(p, o + 24));
        return v >= OldVoltsMin && v <= OldVoltsMax
            && Math.Abs(kmh) <= OldKmhMax
            && temp >= OldTempMin && temp <= OldTempMax
            && pwm <= OldPwmMax
            && code <= OldCodeMax
            && p[22] == 0 && (p[23] & 0xFE) == 0                 // пустые байты — пустые
            && (p[30] == 0 || p[30] == 7);
    }

    public int PacketsOk { get; private set; }
    public int PacketsBadCrc { get; private set; }
    public int PacketsOld { get; private set; }        // старый протокол без CRC, доверенных
    public int PacketsOldBroken { get; private set; }  // старые кадры, отброшенные как сбитые
    /// <summary>
    /// True only while old frames have been accepted and no CRC frame ever has.
    /// </summary>
    public bool OldFormat => PacketsOld > 0 && !_seenCrc;
    /// <summary>Начать кадр с чистого листа: вызывается на смене колеса, когда лента команд
    /// уже пустая — остаток фрагмента от прежнего колеса заклинил бы кадры нового.</summary>
    public void ClearAssembly()
    {
        _buf.Clear();
        // Clearing the timestamp also skips the stale-fragment check on the next Push.
        _lastPushUtc = default;
    }
    public long GarbageBytes { get; private set; }
    public long BytesIn { get; private set; }
    /// <summary>Код модели из поля «версия».</summary>
    public int ModelCode { get; private set; }
    public int VersionRaw { get; private set; }
    public string ModelName => VersionRaw > 0 ? VeteranModels.NameOf(ModelCode) : "";
    public string VersionText => VersionRaw > 0 ? VeteranModels.VersionText(VersionRaw) : "";
    public bool Recognized => PacketsOk > 0;

    public SvState State { get; } = new SvState();
    /// <summary>Часы для проверки напряжения; в проге берутся системные, в тестах подменяются.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public VoltageGuard Volts { get; } = new VoltageGuard();

    /// <summary>Настройки колеса из подкадра (тип 8): что задали приложением.</summary>
    public VeteranSettings Settings { get; } = new VeteranSettings();
    /// <summary>
    /// -1 means no frame has been parsed yet; Reset restores it.
    /// </summary>
    public int Word30 { get; private set; } = -1;

    /// <summary>Сколько раз встречалась каждая длина нагрузки.</summary>
    public readonly Dictionary<int, int> LengthCounts = new();

    /// <summary>Толкнуть байты. Возвращает, сколько настоящих пакетов распознано за один толчок.</summary>
    public int Push(byte[] data)
    {
        if (data == null || data.Length == 0) return 0;
        BytesIn += data.Length;
        int n = 0;
        var now = Clock();

        // Недополученный старый кадр, пролежавший дольше 150 мс, — обрывок: сбрасываем.
        if (_lastPushUtc != default
            && (now - _lastPushUtc).TotalMilliseconds > OldGapMs
            && _buf.Count >= HeaderLen && _buf[0] == H0 && _buf[1] == H1 && _buf[2] == H2
            && IsOldLen(_buf[3]) && !_seenCrc && _buf.Count < _buf[3] + HeaderLen)
        {
            PacketsOldBroken++;
            GarbageBytes += _buf.Count;
            _buf.Clear();
        }
        _lastPushUtc = now;

        foreach (byte b in data)
        {
            _buf.Add(b);

            // Ищем заголовок: сдвигаемся по байту, пока первые три байта не совпадут.
            while (_buf.Count >= 3 && (_buf[0] != H0 || _buf[1] != H1 || _buf[2] != H2))
            {
                _buf.RemoveAt(0);
                GarbageBytes++;
            }
            if (_buf.Count >= HeaderLen)
            {
                int dataLen = _buf[3];

                // Старый протокол: длина 32–38, суммы нет.
                if (IsOldLen(dataLen) && !_seenCrc)
                {
                    int oldTotal = dataLen + HeaderLen;
                    // An old frame has no checksum, so it is accepted only once the next header is
                    // visible right after it; the last old frame in a burst waits until more bytes
                    // arrive.
                    if (_buf.Count >= oldTotal + 3)                  // место под следующий заголовок
                    {
                        // за пакетом должен идти следующий заголовок, иначе пакет обрезан
                        if (_buf[oldTotal] != H0 || _buf[oldTotal + 1] != H1 || _buf[oldTotal + 2] != H2)
                        {
                            PacketsOldBroken++;
                            // Shifting by one byte, rather than dropping the whole frame, lets a
                            // real header inside the rejected bytes still be found.
                            _buf.RemoveAt(0);
                            GarbageBytes++;
                        }
                        else
                        {
                            var oldFrame = _buf.GetRange(0, oldTotal).ToArray();
                            if (!OldPlausible(oldFrame))
                            {
                                // не выглядит как пакет: сдвигаемся на байт
                                PacketsOldBroken++;
                                _buf.RemoveAt(0);
                                GarbageBytes++;
                            }
                            else
                            {
                                _buf.RemoveRange(0, oldTotal);
                                PacketsOk++;
                                PacketsOld++;
                                LengthCounts[dataLen] = LengthCounts.TryGetValue(dataLen, out var oc) ? oc + 1 : 1;
                                Parse(oldFrame, withCrc: false);
                                n++;
                            }
                        }
                    }
                }
                else if (dataLen < MinLen) { _buf.RemoveAt(0); GarbageBytes++; }   // мусор внутри окна заголовка
                else
                {
                    // The length byte counts the header and the payload; the CRC covers bytes
                    // 0..dataLen-1 and follows them, big-endian. Example: dataLen 70 gives a
                    // 74-byte frame with the CRC in bytes 70..73.
                    int total = dataLen + CrcLen;
                    if (_buf.Count >= total)                         // иначе ждём остаток
                    {
                        var frame = _buf.GetRange(0, total).ToArray();
                        uint expect = Crc32.Compute(frame, 0, dataLen);
                        uint got = ((uint)frame[dataLen] << 24) | ((uint)frame[dataLen + 1] << 16) | ((uint)frame[dataLen + 2] << 8) | frame[dataLen + 3];
                        if (expect != got) { PacketsBadCrc++; _buf.RemoveAt(0); GarbageBytes++; }
                        else
                        {
                            _buf.RemoveRange(0, total);
                            PacketsOk++;
                            _seenCrc = true;
                            LengthCounts[dataLen] = LengthCounts.TryGetValue(dataLen, out var c) ? c + 1 : 1;
                            Parse(frame, withCrc: true);
                            n++;
                        }
                    }
                }
            }
        }
        // Safety cap: more than 1024 bytes still held without a frame is thrown away as garbage.
        if (_buf.Count > 1024) { GarbageBytes += _buf.Count; _buf.Clear(); }
        return n;
    }

    private DateTime _lastPushUtc;

    private void Parse(byte[] p, bool withCrc)
    {
        // Смещения полей — от конца заголовка.
        int o = HeaderLen, end = p.Length - o - (withCrc ? CrcLen : 0);
        // Old frames need 32 payload bytes and CRC frames 36; shorter frames leave the state
        // unchanged.
        if (end < (withCrc ? 36 : CommonPayload)) return;
        double voltage = U16(p, o + 0) / 100.0;
        double kmh = S16(p, o + 2) / 10.0;
        // The two 16-bit halves are stored low word first: bytes 00 01 00 02 at o+8 read as
        // 0x00020001.
        long total = U32Sw(p, o + 8);
        double phaseA = S16(p, o + 12) / 10.0;
        double temp = S16(p, o + 14) / 100.0;
        int sleepSec = U16(p, o + 16);
        int charging = U16(p, o + 18);
        double alarmF = U16(p, o + 20) / 10.0;
        double tiltF = U16(p, o + 22) / 10.0;
        int versionRaw = U16(p, o + 24);
        double pitch = S16(p, o + 28) / 100.0;
        double pwm = U16(p, o + 30) / 100.0;
        // Word30 comes from offset 26 (header 4 + 26 = byte 30), not offset 30.
        int word30 = U16(p, o + 26);

        VersionRaw = versionRaw;
        ModelCode = VeteranModels.CodeOf(versionRaw);

        // Число ячеек: по модели колеса, иначе из BMS, иначе не задано.
        var state = State;
        int wheelCells = VeteranModels.CellsOf(ModelCode);
        if (wheelCells > 0)
        {
            state.CellsOverride = wheelCells;
            state.CellsOverrideSource = CellsSource.Wheel;
        }
        else if (BmsCells > 0)
        {
            state.CellsOverride = BmsCells;
            state.CellsOverrideSource = CellsSource.Bms;
        }
        else state.CellsOverride = 0;

        // Напряжение проверяем до прочих полей: отвергнутый пакет состояние не меняет.
        var now = Clock();
        if (!Volts.Accept(voltage, state.CellsOverride, now)) return;
        state.VoltageV = voltage;
        state.SpeedKmh = kmh;
        state.PhaseA = phaseA;
        state.TempC = temp;
        state.PwmPercent = pwm;
        // Battery current is estimated as phase current scaled by PWM share: 20 A at 50% gives 10
        // A.
        state.BatteryA = phaseA * pwm / 100.0;
        state.LiveUtc = now;
        state.HasLive = true;
        state.TotalMeters = total;
        state.HasOdometer = true;
        // The trip start is fixed at the first accepted odometer reading and is kept until State
        // is reset.
        if (state.StartMeters < 0) state.StartMeters = total;
        state.ModelName = ModelName;
        state.FirmwareText = VersionText;
        state.PitchDeg = pitch;
        state.SleepSeconds = sleepSec;
        state.Charging = charging != 0;
        // Old frames carry no trusted alarm or tiltback values, so they are set to zero.
        state.AlarmKmh = withCrc ? alarmF : 0;
        state.TiltbackKmh = withCrc ? tiltF : 0;
        Word30 = word30;

        // The BMS slice exists only when the payload is longer than 46 bytes.
        if (end > 46) ParseBmsSlice(p, o + end);

        // Подкадр настроек.
        if (end > MinLen && p[o + 42] == SubSettings)
        {
            Settings.Has = true;
            Settings.Byte46 = p[o + 46];
            Settings.TiltbackKmh = p[o + 48];
            Settings.PwmLimitPercent = p[o + 49];
            Settings.AlarmKmh = p[o + 50];
            Settings.BacklightPercent = p[o + 51];
            Settings.Byte58 = p[o + 58];
            Settings.VolumePercent = p[o + 59];
            Settings.AssistPercent = p[o + 62];
            Settings.AccelSoftPercent = p[o + 64];
        }
    }

    public readonly double[] BmsCellVolts = new double[42];
    public int BmsCells { get; private set; }
    public double BmsCellsSumV { get; private set; }

    private int _bmsSlices;

    /// <summary>Число ячеек из BMS принимаем, только если напряжения ячеек идут сплошной цепочкой
    /// и их сумма сходится с напряжением колеса в том же пакете с точностью до 5%.</summary>
    public const double BmsCellMinV = 2.5, BmsCellMaxV = 4.4, BmsSumTolerance = 0.05;
    private void CountBmsCells()
    {
        int n = 0;
        // Counts the unbroken run of plausible cell voltages from index 0.
        while (n < BmsCellVolts.Length && BmsCellVolts[n] >= BmsCellMinV && BmsCellVolts[n] <= BmsCellMaxV)
            n++;
        for (int i = n; i < BmsCellVolts.Length; i++)
            if (BmsCellVolts[i] >= 0.5) return;   // обрыв цепочки внутри кадра
        if (!WheelCells.Valid(n)) return;
        double sum = 0;
        for (int i = 0; i < n; i++) sum += BmsCellVolts[i];
        double wheel = State.VoltageV;
        // Example: 20 cells summing to 84.0 V are accepted only if the wheel reads between 80 and
        // 88.2 V (within 5% of the wheel).
        if (wheel <= 0 || Math.Abs(sum - wheel) > BmsSumTolerance * wheel) return;
        BmsCells = n;
        BmsCellsSumV = sum;
        // ячейки из BMS берём, когда модель их числа не знает
        if (VeteranModels.CellsOf(ModelCode) <= 0)
        {
            State.CellsOverride = n;
            State.CellsOverrideSource = CellsSource.Bms;
        }
    }

    public void Reset()
    {
        _buf.Clear();
        PacketsOk = PacketsBadCrc = 0;
        PacketsOld = PacketsOldBroken = 0;
        _seenCrc = false; _lastPushUtc = default;
        Array.Clear(BmsCellVolts, 0, BmsCellVolts.Length);
        _bmsSlices = 0; BmsCells = 0; BmsCellsSumV = 0;
        GarbageBytes = BytesIn = 0;
        LengthCounts.Clear();
        ModelCode = VersionRaw = 0; Word30 = -1;
        Settings.Has = false; State.Reset(); Volts.Reset();
    }

    public string Stats() => $"пакетов {PacketsOk}, битых по CRC {PacketsBadCrc}, " +
        (PacketsOld > 0 || PacketsOldBroken > 0 ? $"старых без CRC {PacketsOld} (сбитых {PacketsOldBroken}), " : "") +
        $"мусора {GarbageBytes} из {BytesIn} байт" + (VersionRaw > 0 ? ", " + ModelName + " " + VersionText : "");

    private static int U16(byte[] b, int o) => (b[o] << 8) | b[o + 1];
    private static int S16(byte[] b, int o) { int v = U16(b, o); return v >= 32768 ? v - 65536 : v; }
    /// <summary>
    /// Same word-swapped order as the odometer field: the high word is at o+2.
    /// </summary>
    private static long U32Sw(byte[] b, int o) => ((long)U16(b, o + 2) << 16) | (uint)U16(b, o);
}
