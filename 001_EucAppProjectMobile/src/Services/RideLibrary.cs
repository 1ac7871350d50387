namespace EucAppProject.Mobile.Services;

/// <summary>
/// Сводки поездок из журналов колеса: готовые берутся из файлов-спутников (RideIndex),
/// недостающие и устаревшие считаются заново из журнала и кладутся рядом.
/// </summary>
public static class RideLibrary
{
    /// <summary>Сколько журналов считать между докладами о ходе.</summary>
    public const int ReportEvery = 5;

    /// <summary>Готовые свежие сводки, без чтения журналов.</summary>
    public static List<RideSummary> LoadReady(IEnumerable<string> files)
    {
        var list = new List<RideSummary>();
        foreach (var f in files)
        {
            var r = RideIndex.Load(f);
            if (r != null && !RideIndex.IsStale(r)) list.Add(r);
        }
        return list;
    }

    /// <summary>
    /// Сначала докладывает готовые сводки, потом досчитывает остальные журналы, докладывая
    /// (сводки, сколько осталось). stop() прерывает досчёт между журналами; keep оставляет в
    /// докладе только нужные сводки (например, одного колеса).
    /// </summary>
    public static void Scan(IReadOnlyList<string> files, Func<bool> stop, Action<List<RideSummary>, int> progress,
        Func<RideSummary, bool>? keep = null)
    {
        var sums = new List<RideSummary>();
        var todo = new List<string>();
        foreach (var f in files)
        {
            var r = RideIndex.Load(f);
            if (r != null && !RideIndex.IsStale(r)) { if (keep == null || keep(r)) sums.Add(r); }
            else todo.Add(f);
        }
        progress(new List<RideSummary>(sums), todo.Count);
        for (int i = 0; i < todo.Count; i++)
        {
            if (stop()) return;
            var f = todo[i];
            try
            {
                var name = Path.GetFileName(f);
                var r = RideSummary.Compute(OverlayExport.Read(File.ReadAllText(f), name), name);
                if (r != null) { RideIndex.Save(r, f); if (keep == null || keep(r)) sums.Add(r); }
            }
            catch { /* unreadable log: skipped, tried again on the next scan */ }
            int left = todo.Count - i - 1;
            if (left == 0 || (i + 1) % ReportEvery == 0) progress(new List<RideSummary>(sums), left);
        }
    }
}
