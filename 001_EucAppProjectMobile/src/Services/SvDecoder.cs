using System.Globalization;
using System.Text;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Разбор потока колеса с прошивкой SV168 (Begode-совместимые кадры на FFE0/FFE1).
/// Кадр — 24 байта: <c>55 AA</c>, полезные байты 2..17 (числа big-endian), класс кадра в
/// байтах 18 (группа) и 19 (номер), хвост <c>5A 5A 5A 5A</c>. Классы:
///   0x0000 — живой кадр: напряжение ×100 (в масштабе 16 банок), скорость в 0,01 м/с,
///            байт 7 — флаги SV168 (LiveUnknown7), фазный ток ×100, температура MPU,
///            ШИМ ×10;
///   0x0400 — пробег: одометр в метрах (u32);
///   0x07xx — стоковые кадры прошивок GW/JN/CF (ток батареи ×100, со знаком наоборот);
///   0xFF00 — настройки SV168, 16 байт (смещения WheelParams, кадр Settings);
///   0xFF01 — режимы SV168, 16 байт (кадр Modes).
/// Баннеры приходят отдельными ASCII-уведомлениями: NAME… (модель), BF… (SV168 и версия),
/// GW…/JN…/CF… (стоковые прошивки).
/// </summary>
public sealed class SvDecoder
{
    public const int FrameLen = 24;
    public const int ClassLive = 0x0000, ClassTotals = 0x0400, ClassSettings = 0xFF00, ClassModes = 0xFF01;

    private readonly List<byte> _buf = new(256);

    public SvDecoder() => State = new SvState { ScaledVolts = true };

    public SvState State { get; }
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public long BytesIn { get; private set; }
    public long GarbageBytes { get; private set; }
    public int FramesOk { get; private set; }
    public int FramesBad { get; private set; }
    /// <summary>Сколько кадров каждого класса (группа &lt;&lt; 8 | номер) пришло.</summary>
    public Dictionary<int, int> FrameCounts { get; } = new();
    /// <summary>Две буквы прошивки из баннера: BF — SV168, GW/JN/CF — стоковые.</summary>
    public string FirmwareTag { get; private set; } = "";
    public string FirmwareText { get; private set; } = "";
    public string ModelBanner { get; private set; } = "";

    public bool Recognized => FramesOk > 0;

    /// <summary>
    /// Делитель сырого напряжения: колесо шлёт его в масштабе 16 банок (67,2 В), при другом
    /// числе банок значение растягивается. 0 банок — без пересчёта (÷100).
    /// </summary>
    public static double DivisorFor(int cells) => cells > 0 ? 1600.0 / cells : 100.0;

    public void Reset()
    {
        _buf.Clear();
        BytesIn = GarbageBytes = 0;
        FramesOk = FramesBad = 0;
        FrameCounts.Clear();
        FirmwareTag = FirmwareText = ModelBanner = "";
        State.Reset();
    }

    /// <summary>Одно уведомление колеса. Возвращает число разобранных кадров.</summary>
    public int Push(byte[] data)
    {
        if (data == null || data.Length == 0) return 0;
        BytesIn += data.Length;
        var banner = BegodeAdapter.BannerOf(data);
        if (banner != null) { NoteBanner(banner); return 0; }
        _buf.AddRange(data);
        int decoded = 0;
        while (true)
        {
            int start = -1;
            for (int i = 0; i + 1 < _buf.Count; i++)
                if (_buf[i] == 0x55 && _buf[i + 1] == 0xAA) { start = i; break; }
            if (start < 0)
            {
                int keep = _buf.Count > 0 && _buf[^1] == 0x55 ? 1 : 0;
                GarbageBytes += _buf.Count - keep;
                _buf.RemoveRange(0, _buf.Count - keep);
                return decoded;
            }
            if (start > 0) { GarbageBytes += start; _buf.RemoveRange(0, start); }
            if (_buf.Count < FrameLen) return decoded;
            if (_buf[20] != 0x5A || _buf[21] != 0x5A || _buf[22] != 0x5A || _buf[23] != 0x5A)
            {
                // Only the header is dropped, so a real header inside the rejected bytes is found next.
                FramesBad++;
                GarbageBytes += 2;
                _buf.RemoveRange(0, 2);
                continue;
            }
            var f = _buf.GetRange(0, FrameLen).ToArray();
            _buf.RemoveRange(0, FrameLen);
            bool ok;
            try { ok = Apply(f); }
            catch { ok = false; FramesBad++; }
            if (ok) { FramesOk++; decoded++; }
        }
    }

    private void NoteBanner(string s)
    {
        if (s.StartsWith("NAME"))
        {
            ModelBanner = s.Substring(4).TrimStart(':', '=', ' ').Trim();
            if (ModelBanner.Length > 0) State.ModelName = ModelBanner;
            return;
        }
        if (s.StartsWith("MPU")) return;
        FirmwareTag = s.Substring(0, 2);
        FirmwareText = s.Substring(2).Trim();
        State.FirmwareText = FirmwareText;
    }

    private bool Apply(byte[] f)
    {
        int cls = (f[18] << 8) | f[19];
        FrameCounts[cls] = FrameCounts.TryGetValue(cls, out var c) ? c + 1 : 1;
        switch (cls)
        {
            case ClassLive: Live(f); return true;
            case ClassTotals:
                {
                    long m = Wire.U32BE(f, 2);
                    State.TotalMeters = m;
                    State.HasOdometer = true;
                    if (State.StartMeters < 0) State.StartMeters = m;
                    return true;
                }
            case ClassSettings:
                State.Settings = f[2..18];
                State.HasSettings = true;
                return true;
            case ClassModes:
                State.Modes = f[2..18];
                State.HasModes = true;
                return true;
        }
        if (f[18] == 0x07)
        {
            // Stock extra frame: battery current with the sign inverted.
            State.BatteryA = -Wire.I16BE(f, 2) / 100.0;
            return true;
        }
        return false;
    }

    private void Live(byte[] f)
    {
        var s = State;
        s.VoltageV = Wire.U16BE(f, 2) / DivisorFor(s.ScaleCells);
        s.SpeedKmh = Wire.I16BE(f, 4) * 0.036;
        s.LiveUnknown7 = f[7];
        s.PhaseA = Wire.I16BE(f, 10) / 100.0;
        s.TempC = Wire.I16BE(f, 12) / 340.0 + 36.53;
        s.PwmPercent = Math.Abs(Wire.I16BE(f, 14)) / 10.0;
        // No battery current in the live frame: phase current × PWM share (20 A at 50 % gives 10 A).
        s.BatteryA = s.PhaseA * s.PwmPercent / 100.0;
        s.LiveUtc = Clock();
        s.HasLive = true;
    }

    /// <summary>Сырые факты для поддержки.</summary>
    public string Stats()
    {
        var sb = new StringBuilder();
        sb.Append($"кадров {FramesOk}, битых {FramesBad}, мусора {GarbageBytes} байт из {BytesIn}");
        if (FirmwareTag.Length > 0) sb.Append($", прошивка {FirmwareTag} {FirmwareText}".TrimEnd());
        if (ModelBanner.Length > 0) sb.Append(", модель " + ModelBanner);
        foreach (var kv in FrameCounts.OrderBy(k => k.Key))
            sb.Append($"; {kv.Key:X4}×{kv.Value}");
        return sb.ToString();
    }

    /// <summary>Одна строка живых значений для журнала теста.</summary>
    public string LogLine()
    {
        var s = State;
        var ci = CultureInfo.InvariantCulture;
        return string.Format(ci, "V={0:F2} kmh={1:F1} pwm={2:F1} A={3:F2} ph={4:F1} T={5:F1} odo={6}",
            s.VoltageV, s.SpeedKmh, s.PwmPercent, s.BatteryA, s.PhaseA, s.TempC, s.TotalMeters);
    }
}
