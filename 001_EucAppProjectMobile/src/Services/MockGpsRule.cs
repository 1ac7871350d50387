namespace EucAppProject.Mobile.Services;

/// <summary>
/// LogEveryMs of 600000 limits the skipped-point log line to about once every ten minutes.
/// </summary>
public static class MockGpsRule
{
    /// <summary>Как часто писать в журнал о пропущенных подменённых точках.</summary>
    public const long LogEveryMs = 600_000;

    /// <summary>Строка журнала о точке, отброшенной из-за подмены местоположения.</summary>
    public static string LogLine(string? provider, int skippedTotal) =>
        "подмена GPS: точка программы подмены местоположения не взята (захват, камни, запись поездки), источник «" +
        (string.IsNullOrWhiteSpace(provider) ? "?" : provider) + "», с запуска не взято " + skippedTotal;
}
