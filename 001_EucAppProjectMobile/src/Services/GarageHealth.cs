/*
 * Turns a wheel's garage data and rides into three health cards, for tire, battery and heat, each
 * built from its own rule's check result, and then lays a card's points out for drawing. `All`
 * runs the same rides list through `Of` once per node. `PickVoice`, `Voice`, `VoiceLog` and
 * `AckKind` pick and word the spoken warning and its acknowledgement mark. `HealthChart.Map`
 * scales the time-ordered points and the norm band into a w×h field.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Карточки здоровья колеса из правил узлов (шина, батарея, нагрев): вердикт, слова, точки
/// графика и полоса нормы; какая карточка достойна голоса и какая метка её «принимает».
/// </summary>
public static class GarageHealth
{
    public static IReadOnlyList<HealthCard> All(GarageWheel w, IEnumerable<RideSummary> rides, IReadOnlyList<GarageWheel> all, DateTime nowUtc)
    {
        // Reuses the caller's list when it already is one, so the three checks don't enumerate the
        // rides again.
        var list = rides as IReadOnlyList<RideSummary> ?? rides.ToList();
        // Cards come in tire, battery, heat order; `PickVoice` sorts with a stable
        // `OrderByDescending`, so this order is what puts the tire first among equal levels.
        return new[]
        {
            Of(HealthKind.Tire, w, list, all, nowUtc),
            Of(HealthKind.Battery, w, list, all, nowUtc),
            Of(HealthKind.Heat, w, list, all, nowUtc),
        };
    }

    public static HealthCard Of(HealthKind kind, GarageWheel w, IEnumerable<RideSummary> rides, IReadOnlyList<GarageWheel> all, DateTime nowUtc)
    {
        switch (kind)
        {
            // In every branch the rule's own reason replaces the stock `Why` only when there is no
            // verdict yet and the reason is non-empty, and `Need` is filled only in that same
            // no-verdict case.
            case HealthKind.Battery:
                {
                    var h = BatteryRule.Check(w, rides, all, nowUtc);
                    return new HealthCard
                    {
                        Kind = kind, Level = h.Level, Title = BatteryRule.Title(h.Level), Detail = BatteryRule.Detail(h),
                        Sub = BatteryRule.Sub(h), Banner = BatteryRule.Banner(h.Level),
                        Why = h.Level == HealthLevel.None && h.Why.Length > 0 ? h.Why : BatteryRule.Why,
                        Advice = BatteryRule.Advice, Need = h.Level == HealthLevel.None ? BatteryRule.Need : "",
                        AxisTitle = L.T("ghealth.batt.axis"), Unit = " " + L.T("ghealth.batt.unit"),
                        Points = h.Points.Select(p => (p.StartedUtc, p.MilliOhm)).ToList(),
                        NormLo = h.RefMilliOhm, NormHi = h.RefMilliOhm is { } r ? r * 1.1 : null,
                    };
                }
            case HealthKind.Heat:
                {
                    var h = HeatRule.Check(w, rides, all, nowUtc);
                    return new HealthCard
                    {
                        Kind = kind, Level = h.Level, Title = HeatRule.Title(h.Level), Detail = HeatRule.Detail(h),
                        Sub = HeatRule.Sub(h), Banner = HeatRule.Banner(h.Level),
                        Why = h.Level == HealthLevel.None && h.Why.Length > 0 ? h.Why : HeatRule.Why,
                        Advice = HeatRule.Advice, Need = h.Level == HealthLevel.None ? HeatRule.Need : "",
                        AxisTitle = L.T("ghealth.heat.axis"), Unit = "°C",
                        Points = h.Points.Select(p => (p.StartedUtc, p.MaxTempC)).ToList(),
                        NormLo = h.UsualMaxC is { } u ? u - 5 : null, NormHi = h.UsualMaxC,
                    };
                }
            // Catches the tire and any other kind value, and always labels the card as a tire.
            default:
                {
                    var h = TireRule.Check(w, rides, all, nowUtc);
                    return new HealthCard
                    {
                        Kind = HealthKind.Tire, Level = h.Level, Title = TireRule.Title(h.Level), Detail = TireRule.Detail(h),
                        Sub = TireRule.Sub(h), Banner = TireRule.Banner(h.Level),
                        Why = h.Level == HealthLevel.None && h.Why.Length > 0 ? h.Why : TireRule.Why,
                        Advice = TireRule.Advice, Need = h.Level == HealthLevel.None ? TireRule.Need(h) : "",
                        AxisTitle = L.T("ghealth.tire.axis"), Unit = "%",
                        Points = h.Points.Select(p => (p.StartedUtc, p.LeadPct)).ToList(),
                        NormLo = h.RefPct is { } r && h.WarnAtPct is { } wa ? Math.Min(r, wa) : null,
                        NormHi = h.RefPct is { } r2 && h.WarnAtPct is { } wa2 ? Math.Max(r2, wa2) : h.RefPct,
                    };
                }
        }
    }

    /// <summary>Карточка для голоса при подключении: худшая из тревожных, шина первой при равенстве.</summary>
    public static HealthCard? PickVoice(IReadOnlyList<HealthCard> cards)
        => cards.Where(c => c.Level >= HealthLevel.Warn).OrderByDescending(c => c.Level).FirstOrDefault();

    public static string Voice(HealthKind kind, string wheelTitle) => kind switch
    {
        HealthKind.Tire => TireRule.Voice(wheelTitle),
        HealthKind.Battery => L.F("voice.ghealth.battery", wheelTitle),
        _ => L.F("voice.ghealth.heat", wheelTitle),
    };

    /// <summary>
    /// Yields a log line such as "&lt;node name&gt;: &lt;short verdict&gt;".
    /// </summary>
    public static string VoiceLog(HealthKind kind, HealthLevel level) => HealthText.Name(kind) + ": " + HealthText.Short(level);

    /// <summary>Метка «понял» для узла: шина — «не прокол», батарея и нагрев — принятые предупреждения.</summary>
    public static string AckKind(HealthKind kind) => kind switch
    {
        HealthKind.Tire => "notflat",
        HealthKind.Battery => "battack",
        _ => "heatack",
    };

    /// <summary>Подпись слева под графиком: дата первой точки.</summary>
    public static string LeftLabel(HealthCard card, Func<DateTime, string> date)
        => card.Points.Count == 0 ? "" : date(card.Points[0].Utc);
}

/// <summary>Точки карточки здоровья в поле w×h: X по времени, Y по значению; полоса нормы.</summary>
public static class HealthChart
{
    /// <summary>
    /// `Pts` are in field pixels; `BandTop` and `BandBottom` are meaningful only when `HasBand` is
    /// set.
    /// </summary>
    public sealed class Layout
    {
        public List<PointF> Pts { get; } = new();
        public bool HasBand;
        public float BandTop, BandBottom;
        public double Min, Max;
        public DateTime LastUtc;
    }

    public static Layout Map(HealthCard card, float w, float h)
    {
        var m = new Layout();
        // Points are sorted by time so the first and last ones define the X span.
        var pts = card.Points.OrderBy(p => p.Utc).ToList();
        // With no points the layout stays empty, with no band and a default `LastUtc`.
        if (pts.Count == 0) return m;
        double lo = pts.Min(p => p.Value), hi = pts.Max(p => p.Value);
        // The value range is widened to take in each norm bound that exists, even a lone one.
        if (card.NormLo is { } nl) lo = Math.Min(lo, nl);
        if (card.NormHi is { } nh) hi = Math.Max(hi, nh);
        // A flat range gets ±1, for example all 50 → 49..51, which avoids dividing by zero in `Y`.
        if (hi - lo < 1e-9) { lo -= 1; hi += 1; }
        // Adds 10% margin on both sides: 49..51 gives a pad of 0.2 and a range of 48.8..51.2.
        double pad = (hi - lo) * 0.1;
        m.Min = lo - pad; m.Max = hi + pad;
        // Y is inverted, so `Max` maps to 0 at the top and `Min` maps to h at the bottom.
        float Y(double v) => (float)((m.Max - v) / (m.Max - m.Min) * h);
        // The span is at least one tick, so points that share a single time don't divide by zero.
        long t0 = pts[0].Utc.Ticks, span = Math.Max(1, pts[^1].Utc.Ticks - t0);
        foreach (var p in pts)
            m.Pts.Add(new PointF(pts.Count == 1 ? w / 2 : (float)((double)(p.Utc.Ticks - t0) / span * w), Y(p.Value)));
        if (card.NormLo is { } a && card.NormHi is { } b)
        {
            m.HasBand = true;
            // The larger bound gets the smaller Y, so it becomes the band's top edge.
            m.BandTop = Y(Math.Max(a, b));
            m.BandBottom = Y(Math.Min(a, b));
        }
        m.LastUtc = pts[^1].Utc;
        return m;
    }
}
