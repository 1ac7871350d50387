namespace EucAppProject.Mobile.Services;

/// <summary>Сопоставление «номер в нашем списке» → «позиция в RouteView».</summary>
public sealed class NavIndexMap
{
    /// <summary>
    /// Starts as the identity map (i becomes i) and is shifted by NoteInsert only.
    /// </summary>
    readonly List<int> _toPage = new();

    public NavIndexMap(int count)
    {
        for (int i = 0; i < count; i++) _toPage.Add(i);
    }

    public int Count => _toPage.Count;

    /// <summary>
    /// Indexes outside the list are returned unchanged, never rejected.
    /// </summary>
    public int ToPage(int navIdx)
        => navIdx >= 0 && navIdx < _toPage.Count ? _toPage[navIdx] : navIdx;

    /// <summary>Вызывать после вставки точки на страницу: все страничные позиции,
    /// начиная с места вставки, смещаются на один.</summary>
    public void NoteInsert(int insIdx)
    {
        // Example: map {0,1,2}, insert at 1, gives {0,2,3}; entries before the insert point stay
        // put.
        for (int i = 0; i < _toPage.Count; i++)
            if (_toPage[i] >= insIdx) _toPage[i]++;
    }
}

/// <summary>Маркер на трассе — остановка или развилка.</summary>
public sealed class NavMarkerItem
{
    /// <summary>Метры от старта исходного маршрута.</summary>
    public double CumM;
    /// <summary>
    /// Collapse drops markers with an empty Kind, so they are never announced.
    /// </summary>
    public string Kind = "";
    /// <summary>0 — ждёт, 1 — «впереди» сказано, 2 — сказано вблизи и больше не повторяется.</summary>
    public int Stage;
}

/// <summary>
/// Чистая логика очереди маркеров — без платформенных зависимостей, чтобы её можно было гонять в тестах:
/// не упустить маркер на скорости и не сказать его дважды на одном участке.
/// </summary>
public static class NavMarkerPlan
{
    /// <summary>Дальний порог: сколько секунд заранее предупредить. Растёт со скоростью,
    /// но не меньше минимума в метрах.</summary>
    public const double FarLeadMinM = 80;
    /// <summary>
    /// At 36 km/h (10 m/s) the far lead is max(80, 10*8) = 80 m; at 72 km/h it is 160 m.
    /// </summary>
    public const double FarLeadSec = 8;
    /// <summary>Ближний порог.</summary>
    public const double NearLeadMinM = 20;
    /// <summary>
    /// At 36 km/h the near lead is max(20, 10*2) = 20 m; at 72 km/h it is 40 m.
    /// </summary>
    public const double NearLeadSec = 2;
    /// <summary>Считаем пройденным, когда объект остался позади на эту величину.</summary>
    public const double PassedM = 15;
    /// <summary>Гистерезис: маркер взводится заново, когда ушёл дальше дальнего порога на эту величину.</summary>
    public const double RearmM = 50;
    /// <summary>Насколько близко должны быть концы трассы, чтобы считать её кольцом.</summary>
    public const double LoopEndsM = 60;
    /// <summary>Зона у концов кольца, где возможен переход через шов.</summary>
    public const double SeamZoneM = 300;
    /// <summary>Запас, с которым «свой» конец предпочитается «чужому».</summary>
    public const double SeamTolM = 15;
    /// <summary>Маркеры одного вида ближе этого считаются одним.</summary>
    public const double DupM = 15;
    /// <summary>Предельная правдоподобная скорость между фиксами, м/с.</summary>
    public const double MaxFixMps = 30.0;

    /// <summary>Дальний порог в метрах для текущей скорости.</summary>
    public static double Far(double speedKmh)
        => Math.Max(FarLeadMinM, Math.Max(0, speedKmh) / 3.6 * FarLeadSec);

    /// <summary>Ближний порог в метрах для текущей скорости.</summary>
    public static double Near(double speedKmh)
        => Math.Max(NearLeadMinM, Math.Max(0, speedKmh) / 3.6 * NearLeadSec);

    /// <summary>Расстояние до маркера по ходу движения; отрицательное — маркер позади.</summary>
    public static double Ahead(double cumM, double progress, int dir)
        => dir > 0 ? cumM - progress : progress - cumM;

    /// <summary>Кольцо ли трасса: концы почти совпадают, а сама трасса не слишком короткая.</summary>
    public static bool IsLoop(double endsApartM, double totalM)
        => endsApartM <= LoopEndsM && totalM >= 1200;

    /// <summary>Стоит ли проверить противоположный конец кольца: только у конца трассы и только
    /// пока пройдено вперёд меньше зоны шва.</summary>
    public static bool CheckOtherEnd(bool isLoop, int dir, double progress, double totalM, double travelFwdM)
    {
        // Applies only on a loop while moving and during the first 300 m travelled forward.
        // Example: total 2000 m, dir>0, progress 1800 m gives 1800 > 1700, so true.
        if (!isLoop || dir == 0 || travelFwdM >= SeamZoneM) return false;
        return (dir > 0 ? progress : totalM - progress) > totalM - SeamZoneM;
    }

    /// <summary>Участок трассы у «своего» конца для данного направления.</summary>
    public static (double FromM, double ToM) OwnEnd(int dir, double totalM)
        => dir > 0 ? (0, Math.Min(totalM, SeamZoneM)) : (Math.Max(0, totalM - SeamZoneM), totalM);

    /// <summary>«Свой» конец предпочитается, если «чужой» не ближе заметно.</summary>
    public static bool PreferOwnEnd(double ownOffsetM, double otherOffsetM)
        => ownOffsetM <= otherOffsetM + SeamTolM;

    /// <summary>Является ли смещение по кумулятиву скачком привязки, а не движением.</summary>
    public static bool IsSnapJump(double delta, double stepFixM, double maxStepM,
        double maxFixStepM, int dir = 0)
    {
        // Moves within maxStepM are never jumps. Beyond that, with a plausible fix step of 20 m,
        // the allowed delta is 20*1.3+10 = 36 m.
        if (Math.Abs(delta) <= maxStepM) return false;
        // против направления движения — всегда скачок
        if (dir != 0 && delta * dir < 0) return true;
        // если известен правдоподобный шаг фикса, сверяемся с ним
        if (!double.IsNaN(stepFixM) && stepFixM <= 2 * maxFixStepM)
            return Math.Abs(delta) > stepFixM * 1.3 + 10;
        // Without a usable fix step, any large move counts as a jump.
        return true;
    }

    /// <summary>Правдоподобность шага между фиксами: слишком большой для прошедшего времени
    /// и скорости шаг отбрасывается (NaN).</summary>
    public static double PlausibleFixStep(double stepM, double gapS, double speedKmh, double maxStepM)
    {
        // NaN marks a step already rejected and passes through. Steps up to maxStepM are always
        // accepted.
        if (double.IsNaN(stepM) || stepM <= maxStepM) return stepM;
        double gap = Math.Max(0, gapS);
        // Example: a 2 s gap allows at most 60 m (30 m/s). At 36 km/h the speed check allows
        // 10*2*2+30 = 70 m.
        if (stepM > gap * MaxFixMps) return double.NaN;
        if (!double.IsNaN(speedKmh) && stepM > Math.Max(0, speedKmh) / 3.6 * gap * 2 + MaxFixMps)
            return double.NaN;
        return stepM;
    }

    /// <summary>Объявление пройденных километров: в первый раз запоминается текущий километр без
    /// объявления.</summary>
    public static int? KmToSay(ref bool started, ref int lastKmSaid, double traveledM)
    {
        // Only whole kilometres count: 2999 m gives 2.
        int traveled = (int)(Math.Max(0, traveledM) / 1000.0);
        // The first call only records the kilometre, so resuming mid-ride does not announce
        // kilometres already behind.
        if (!started) { started = true; if (traveled > lastKmSaid) lastKmSaid = traveled; return null; }
        if (traveled <= lastKmSaid) return null;
        lastKmSaid = traveled;
        return traveled;
    }

    /// <summary>Схлопывает кандидатов: маркеры одного вида ближе 15 м считаются одним.
    /// Маркеры разных видов не сливаются.</summary>
    public static List<NavMarkerItem> Collapse(IEnumerable<(double CumM, string Kind)> markers)
    {
        var outList = new List<NavMarkerItem>();
        // Sorting first means the earliest marker of a cluster survives.
        foreach (var m in markers.OrderBy(m => m.CumM))
        {
            if (string.IsNullOrEmpty(m.Kind)) continue;
            if (HasNear(outList, m.CumM, m.Kind)) continue;
            outList.Add(new NavMarkerItem { CumM = m.CumM, Kind = m.Kind });
        }
        return outList;
    }

    /// <summary>Есть ли рядом маркер того же вида.</summary>
    public static bool HasNear(IEnumerable<NavMarkerItem> ms, double cumM, string kind)
        => ms.Any(m => m.Kind == kind && Math.Abs(m.CumM - cumM) < DupM);

    /// <summary>
    /// Стадия маркера, добавленного посреди поездки: если он уже рядом, его считают сказанным,
    /// чтобы он не прозвучал, когда пользователь уже у него или за ним.
    /// </summary>
    public static int StageForNew(double cumM, double progress, int dir)
    {
        if (double.IsNaN(progress) || dir == 0) return 0;
        double ahead = Ahead(cumM, progress, dir);
        // A marker from 15 m behind to 80 m ahead starts as already said; NaN progress or no
        // direction leaves it waiting.
        return ahead >= -PassedM && ahead <= FarLeadMinM ? 2 : 0;
    }

    public enum Say
    {
        None,
        Far,
        Near,
    }

    /// <summary>
    /// Решение по очереди маркеров: ближайший впереди и что сказать сейчас.
    /// </summary>
    public static (NavMarkerItem? Nearest, double NearestAhead, NavMarkerItem? First, Say Kind, double SayAhead, List<NavMarkerItem> Group) Next(
        IList<NavMarkerItem> ms, double progress, int dir, double speedKmh, bool commit = true)
    {
        double farLead = Far(speedKmh), nearLead = Near(speedKmh);
        NavMarkerItem? shownItem = null;
        double shownAhead = double.MaxValue;
        var nearHits = new List<(NavMarkerItem Item, double Ahead)>();
        NavMarkerItem? farAnn = null;
        double farAnnAhead = double.MaxValue;
        foreach (var m in ms)
        {
            double ahead = Ahead(m.CumM, progress, dir);
            // Rearming first lets a marker the rider has moved far away from (beyond far lead plus
            // 50 m) be announced again.
            if (m.Stage > 0 && ahead > farLead + RearmM) m.Stage = 0;
            // More than 15 m behind counts as passed and is silenced until rearmed. Within 15 m
            // behind it is only skipped, not closed.
            if (ahead < -PassedM) { m.Stage = 2; continue; }          // уже позади
            if (ahead < 0) continue;                          // чуть позади
            if (ahead < shownAhead) { shownAhead = ahead; shownItem = m; }
            // Near wins over far. A stage 0 marker in near range goes straight into the near
            // group, and the closest far candidate is kept alone.
            if (m.Stage <= 1 && ahead <= nearLead) nearHits.Add((m, ahead));
            else if (m.Stage == 0 && ahead <= farLead && ahead < farAnnAhead)
            { farAnnAhead = ahead; farAnn = m; }
        }

        List<NavMarkerItem> group;
        Say kind;
        double sayAhead;
        if (nearHits.Count > 0)
        {
            // Every near hit is spoken in one phrase ordered by distance, and group[0] is the
            // closest.
            nearHits.Sort((a, b) => a.Ahead.CompareTo(b.Ahead));
            group = nearHits.Select(x => x.Item).ToList();
            kind = Say.Near;
            sayAhead = nearHits[0].Ahead;
        }
        else if (farAnn != null)
        {
            group = new List<NavMarkerItem> { farAnn };
            kind = Say.Far;
            sayAhead = farAnnAhead;
        }
        else
        {
            group = new List<NavMarkerItem>();
            kind = Say.None;
            sayAhead = 0;
        }
        // With commit=false the result is only previewed and no stage changes.
        if (commit) Commit(group, kind);
        return (shownItem, shownItem == null ? 0 : shownAhead, group.Count > 0 ? group[0] : null, kind, sayAhead, group);
    }

    /// <summary>Закрывает группу фразой одного вида.</summary>
    public static void Commit(IEnumerable<NavMarkerItem> group, Say kind)
    {
        if (kind == Say.None) return;
        foreach (var m in group)
            m.Stage = kind == Say.Near ? 2 : Math.Max(m.Stage, 1);
    }

    /// <summary>Закрывает те, возле которых стоим, и взводит все остальные заново.</summary>
    public static void CloseAround(IList<NavMarkerItem> ms, double progress, int dir)
    {
        foreach (var m in ms)
        {
            m.Stage = 0;
            // Markers within 20 m either way are closed, and all others are rearmed to 0.
            if (!double.IsNaN(progress) && Math.Abs(Ahead(m.CumM, progress, dir)) <= NearLeadMinM) m.Stage = 2;
        }
    }
}
