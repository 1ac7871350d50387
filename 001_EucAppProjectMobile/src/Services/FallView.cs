namespace EucAppProject.Mobile.Services;

/// <summary>Цвет главной карточки оповещения о падении.</summary>
public enum FallTone { Off, On, Warn }

/// <summary>Тексты экрана «Оповещение о падении»: главная карточка, плашка «некому», датчики, чипы.</summary>
public static class FallView
{
    /// <summary>Варианты времени на «я в порядке», с.</summary>
    public static readonly int[] ConfirmChoices = { 10, 20, 30, 45, 60 };

    /// <summary>
    /// Подпись и цвет главной карточки: выключено — серая; включено, но не сработает по-настоящему
    /// (тестовый режим, датчик выключен, получать некому) — жёлтая; иначе — зелёная.
    /// </summary>
    public static (string Sub, FallTone Tone) Main(bool on, bool detector, bool test, int ready)
    {
        if (!on) return (L.T("fall_alert.main.off"), FallTone.Off);
        if (test) return (L.T("fall_alert.main.test"), FallTone.Warn);
        if (!detector) return (L.T("fall_alert.main.no_detector"), FallTone.Warn);
        if (ready == 0) return (L.T("fall_alert.main.nobody"), FallTone.Warn);
        return (L.N("fall_alert.main.on.n", ready), FallTone.On);
    }

    /// <summary>Плашка «получать некому»: только при включённом оповещении без получателей.
    /// С громким звуком тревога хотя бы слышна рядом.</summary>
    public static string? Nobody(bool on, bool detector, bool test, int ready, bool loud) =>
        !on || ready > 0 ? null
        : loud ? L.T("fall_alert.nobody.loud") : L.T("fall_alert.nobody.text");

    public static string TestSub(bool test, int triggers) =>
        (test ? L.T("fall_alert.test.on") : L.T("fall_alert.test.off")) + " · " + L.N("fall_alert.stats.triggers.n", triggers);

    /// <summary>Сводка датчиков под «тонкой настройкой».</summary>
    public static string Sensors(bool detector, double impactG, int observeSec, double resumeKmh, double minRideKmh, bool gyro)
    {
        if (!detector) return L.T("fall_alert.sensors.off");
        var parts = new List<string>
        {
            $"{impactG.ToString("0.0", L.NumCulture)} g",
            L.Unit(observeSec.ToString(L.NumCulture), "unit.sec"),
            SettingLabels.FallKmh(resumeKmh, null),
        };
        if (minRideKmh >= 0.5) parts.Add(L.F("fall_alert.sensors.min_ride", SettingLabels.FallKmh(minRideKmh, null)));
        if (gyro) parts.Add(L.T("fall_alert.sensors.gyro"));
        return string.Join(" · ", parts);
    }

    /// <summary>Чипы времени на ответ: постоянные варианты и текущее значение, если его среди них нет.</summary>
    public static IEnumerable<int> ConfirmChips(int current) =>
        ConfirmChoices.Append(current).Distinct().OrderBy(s => s);

    public static string ConfirmChip(int seconds) => L.Unit(seconds.ToString(L.NumCulture), "unit.sec");

    /// <summary>Что в личке про место: ссылка на карту с координатами.</summary>
    public static string PlaceNote => L.T("fall_alert.dm.place_note");
}
