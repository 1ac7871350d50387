namespace EucAppProject.Mobile.Services;

/// <summary>Настройки колеса Veteran из подкадра 8: что задали приложением (проценты и км/ч).</summary>
public sealed class VeteranSettings
{
    public bool Has { get; set; }
    public int Byte46 { get; set; }
    public int TiltbackKmh { get; set; }
    public int PwmLimitPercent { get; set; }
    public int AlarmKmh { get; set; }
    public int BacklightPercent { get; set; }
    public int Byte58 { get; set; }
    public int VolumePercent { get; set; }
    public int AssistPercent { get; set; }
    public int AccelSoftPercent { get; set; }
}

/// <summary>
/// Модели Veteran / LeaperKim по полю «версия» (тысячи — код модели, остаток — версия прошивки)
/// и их число банок.
/// </summary>
public static class VeteranModels
{
    /// <summary>Код модели: тысячи поля версии; версии до 2000 — Sherman (код 1).</summary>
    public static int CodeOf(int versionRaw) => versionRaw < 2000 ? 1 : versionRaw / 1000;

    public static string NameOf(int code) => code switch
    {
        1 => "Sherman",
        2 => "Abrams",
        3 => "Sherman S",
        4 => "Patton",
        5 => "Lynx",
        6 => "Sherman L",
        7 => "Patton S",
        8 => "Oryx",
        9 => "Lynx S",
        _ => "Veteran",
    };

    /// <summary>Последовательные банки модели; 0 — модель неизвестна.</summary>
    public static int CellsOf(int code) => code switch
    {
        1 or 2 or 3 => 24,
        4 or 7 => 30,
        5 or 6 or 9 => 36,
        8 => 42,
        _ => 0,
    };

    /// <summary>«001.2.34»: код модели, сотни и остаток.</summary>
    public static string VersionText(int versionRaw)
        => $"{versionRaw / 1000:D3}.{versionRaw % 1000 / 100}.{versionRaw % 100:D2}";
}

public sealed partial class VeteranDecoder
{
    /// <summary>Банок в одном подкадре BMS.</summary>
    public const int BmsCellsPerSlice = 15;

    /// <summary>
    /// Подкадр BMS (тип 1..3 в байте 42 нагрузки): напряжения банок в мВ (u16) с байта 46, блоками
    /// по 15 банок; endAbs — индекс конца нагрузки в пакете.
    /// </summary>
    private void ParseBmsSlice(byte[] p, int endAbs)
    {
        int o = HeaderLen;
        int sub = p[o + 42];
        if (sub < 1 || sub > 3) return;
        int first = (sub - 1) * BmsCellsPerSlice;
        for (int j = 0; j < BmsCellsPerSlice; j++)
        {
            int at = o + 46 + j * 2;
            if (at + 1 >= endAbs || first + j >= BmsCellVolts.Length) break;
            BmsCellVolts[first + j] = U16(p, at) / 1000.0;
        }
        _bmsSlices++;
        CountBmsCells();
    }
}
