/*
 * Records displayed setting values by id, read through an IWheelAdapter, and later lists which of
 * them now differ on the wheel. Take fills the dictionary once, Read looks values up by parameter
 * id, and Diff compares them with fresh adapter reads.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Снимок отображаемых значений настроек по id. Модель-агностичен: берётся из IWheelAdapter.</summary>
public sealed class WheelValueSnapshot
{
    public DateTime TakenUtc { get; init; }
    public IReadOnlyDictionary<string, int> Values { get; init; } = new Dictionary<string, int>();
    public bool IsEmpty => Values.Count == 0;

    /// <summary>
    /// Keeps only writable, non-action parameters that have an echo and could be read. Returns null
    /// for a missing adapter or when nothing qualified, so a snapshot that is created never starts
    /// out empty.
    /// </summary>
    public static WheelValueSnapshot Take(IWheelAdapter? a, DateTime utc)
    {
        if (a == null) return null;
        var values = new Dictionary<string, int>();
        foreach (var param in a.Params)
        {
            if (!param.Writable || param.IsAction || !param.HasEcho) continue;
            int? value = a.Read(param);
            if (value != null) values[param.Id] = value.Value;
        }
        if (values.Count == 0) return null;
        return new WheelValueSnapshot { TakenUtc = utc, Values = values };
    }

    public int? Read(WheelParam p) =>
        p != null && Values.TryGetValue(p.Id, out int v) ? v : null;

    /// <summary>Расхождения относительно колеса сейчас: параметр, было, стало — только считаемые и только на записи.</summary>
    public IReadOnlyList<(WheelParam P, int Was, int Now)> Diff(IWheelAdapter? a)
    {
        var list = new List<(WheelParam, int, int)>();
        if (a == null) return list;
        foreach (WheelParam param in a.Params)
        {
            // HasEcho is not tested here, but parameters without it were never stored, so Read
            // returns null for them and they are skipped.
            if (!param.Writable || param.IsAction) continue;
            int? was = Read(param), now = a.Read(param);
            if (was != null && now != null && was.Value != now.Value) list.Add((param, was.Value, now.Value));
        }
        return list;
    }
}
