namespace EucAppProject.Mobile.Services;

/// <summary>Один фикс из недавних: координаты, точность (м) и возраст (мс).</summary>
public readonly record struct CaptureFix(double Lat, double Lon, double? AccM, long AgeMs);

/// <summary>
/// Источник GPS-фиксов для захвата, колеса и «Догнать»: постоянный поток, последний фикс по запросу.
/// Устройство — MauiProgram регистрирует <see cref="CaptureLocationSourceDefault"/>.
/// </summary>
public interface ICaptureLocationSource
{
    /// <summary>Умеет ли источник слушать все провайдеры сразу.</summary>
    bool SupportsAllSources { get; }

    /// <summary>Начать слушать; minTimeMs — желаемый период фиксов. false — не удалось (нет разрешения).</summary>
    bool Start(bool allSources, int minTimeMs);

    void Stop();

    /// <summary>Последний фикс; ageMs — его возраст. false — фикса нет.</summary>
    bool TryGetLatest(out double lat, out double lon, out double? accuracyM, out long ageMs);

    /// <summary>Строка для диагностики: какой источник и как опрашивается.</summary>
    string Describe();

    /// <summary>Возраст последнего фикса известен точно (а не «кэш ОС неизвестной давности»).</summary>
    bool LatestAgeKnown => true;

    /// <summary>Скорость последнего фикса, км/ч; null — источник скорость не знает.</summary>
    double? LatestSpeedKmh => null;

    /// <summary>Фиксы за последние windowMs; источник без истории отдаёт последний, если он не старше окна.</summary>
    IEnumerable<CaptureFix> Recent(long windowMs)
    {
        if (TryGetLatest(out var lat, out var lon, out var acc, out var age) && age <= windowMs)
            return new[] { new CaptureFix(lat, lon, acc, age) };
        return Array.Empty<CaptureFix>();
    }
}
