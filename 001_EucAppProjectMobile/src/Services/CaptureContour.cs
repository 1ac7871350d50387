using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// След захвата на телефоне: точки по порядку номеров (seq — общий с сервером), разрывы в нём
/// (Gap — к точке линия не тянется), дыры (1 — на ходу, 2 — смерть процесса, 3 — после паузы),
/// старт сессии, метка выезда с земли. Отсюда петли (замыкание о свой след), куски для зачёта
/// и снимок для рисования. Пишется из тика захвата, читается экраном — под одной блокировкой.
/// </summary>
public sealed class CaptureContour
{
    /// <summary>Точка следа. WheelM/WheelTag — одометр колеса (NaN/0 — нет), Hole — вид дыры перед точкой.</summary>
    public readonly record struct Node(double Lat, double Lon, DateTime Ts, int Seq, bool Gap,
        double WheelM = double.NaN, int WheelTag = 0, int Hole = 0);

    /// <summary>
    /// Согласованный снимок для рисования: точки, индексы разрывов (к точке линия не идёт),
    /// индекс старта сессии (−1 — нет), индексы дыр, доказанных колесом, и дыр без сигнала.
    /// </summary>
    public record struct View(IReadOnlyList<CapturePointDto> Points, IReadOnlyList<int> Breaks, int StartIndex,
        int[]? Proved, int[]? Silent)
    {
        public static readonly View Empty = new(Array.Empty<CapturePointDto>(), Array.Empty<int>(), -1, null, null);
    }

    /// <summary>Дыра перед точкой: вид, длина и время, можно ли её подтверждать колесом, похожа ли на паузу, доказательство.</summary>
    public readonly record struct HoleInfo(int Seq, int Kind, double GapM, double GapSec, bool Eligible, bool Pause,
        CaptureHoleProof.Proof? Proof);

    /// <summary>Ломают ли дыры кусок: метры без связи, вся длина куска.</summary>
    public readonly record struct HoleBreak(bool Broken, double SilentM, double LoopM);

    /// <summary>Итог удаления точек: сколько убрано, какие точки стали началом разрыва.</summary>
    public readonly record struct Removal(int Removed, List<int> GapSeqs);

    /// <summary>После среза след кончился дальше этого от новой точки — между ними разрыв (шов).</summary>
    public const double SeamGapM = 100;
    /// <summary>Сколько точек до и после куска уходит серверу для подтверждения дыр колесом.</summary>
    public const int ContextPoints = CaptureHoleProof.ReachPoints;
    /// <summary>Трещина по времени между точками без отметки разрыва, минут (след двух разных дней).</summary>
    public const int CrackMin = 60;

    readonly object _lock = new();
    readonly List<Node> _nodes = new();
    readonly Dictionary<int, DateTime> _runHoles = new(), _deathHoles = new(), _pauseHoles = new();
    int _startSeq;          // старт сессии; 0 — нет
    bool _startPending;     // старт — следующая принятая точка
    int _leaveSeq;          // метка выезда с земли; 0 — нет
    int _version, _floorVersion = -1, _floor;   // PauseFloor считается заново только после правки следа

    /// <summary>Сервер подтверждает дыры колесом — ждём доказательства.</summary>
    public bool ProofEnabled { get; set; }
    /// <summary>Точка у своей земли: шов на съезде достраивается по земле, а не прямой.</summary>
    public Func<double, double, bool>? SeamLand { get; set; }
    /// <summary>Хвост следа срезан зачётом; следующая точка может лечь далеко от конца.</summary>
    public bool SeamPending { get; private set; }

    static double Dist(Node a, Node b) => CaptureTrackRules.HaversineM(a.Lat, a.Lon, b.Lat, b.Lon);

    static CapturePointDto Dto(Node n) => new(n.Lat, n.Lon, n.Ts,
        double.IsNaN(n.WheelM) ? null : n.WheelM, n.WheelTag == 0 ? null : n.WheelTag);

    int IndexOfSeq(int seq)
    {
        if (seq <= 0) return -1;
        for (int i = _nodes.Count - 1; i >= 0; i--) if (_nodes[i].Seq == seq) return i;
        return -1;
    }

    int KindAt(int i)
    {
        var n = _nodes[i];
        if (_runHoles.ContainsKey(n.Seq)) return CaptureHoleKind.Run;
        if (_deathHoles.ContainsKey(n.Seq)) return CaptureHoleKind.Death;
        if (_pauseHoles.ContainsKey(n.Seq)) return CaptureHoleKind.Pause;
        return n.Hole;
    }

    bool SilentAt(int i) => _nodes[i].Gap && KindAt(i) is CaptureHoleKind.Run or CaptureHoleKind.Death;

    // ---- чтение ---------------------------------------------------------------------------------

    public int Count { get { lock (_lock) return _nodes.Count; } }

    public Node? Last { get { lock (_lock) return _nodes.Count > 0 ? _nodes[^1] : null; } }

    public IReadOnlyList<CapturePointDto> Points { get { lock (_lock) return _nodes.Select(Dto).ToList(); } }

    public int SeqAt(int i) { lock (_lock) return i >= 0 && i < _nodes.Count ? _nodes[i].Seq : 0; }

    public CapturePointDto? DtoAt(int i) { lock (_lock) return i >= 0 && i < _nodes.Count ? Dto(_nodes[i]) : null; }

    public int StartSeq { get { lock (_lock) return _startSeq; } }

    public int StartIndex { get { lock (_lock) return IndexOfSeq(_startSeq); } }

    /// <summary>Последний разрыв после паузы: петли и кольца не уходят за него.</summary>
    public int PauseFloor
    {
        get
        {
            lock (_lock)
            {
                if (_floorVersion == _version) return _floor;
                _floor = 0;
                for (int i = _nodes.Count - 1; i > 0; i--) if (KindAt(i) == CaptureHoleKind.Pause) { _floor = i; break; }
                _floorVersion = _version;
                return _floor;
            }
        }
    }

    /// <summary>Откуда может начинаться кольцо об землю.</summary>
    public int RingFloor => PauseFloor;

    public bool HasLeaveMark { get { lock (_lock) return IndexOfSeq(_leaveSeq) >= 0; } }

    public int LeaveIndex { get { lock (_lock) return IndexOfSeq(_leaveSeq); } }

    /// <summary>Длина следа без перескоков через разрывы, м.</summary>
    public double LengthM() => LengthBetweenM(0, int.MaxValue);

    public double LengthBetweenM(int from, int to)
    {
        lock (_lock)
        {
            double m = 0;
            for (int k = Math.Max(1, from + 1); k <= Math.Min(to, _nodes.Count - 1); k++)
                if (!_nodes[k].Gap) m += Dist(_nodes[k - 1], _nodes[k]);
            return m;
        }
    }

    /// <summary>Длина петли от точки idx до конца вместе с разрывами, м.</summary>
    public double LoopLengthM(int idx)
    {
        lock (_lock)
        {
            double m = 0;
            for (int k = Math.Max(1, idx + 1); k < _nodes.Count; k++) m += Dist(_nodes[k - 1], _nodes[k]);
            return m;
        }
    }

    /// <summary>Сколько метров петли от idx приходится на разрывы.</summary>
    public double GapInLoopM(int idx) => GapsFrom(idx, silentOnly: false);

    /// <summary>Сколько метров петли от idx приходится на дыры без сигнала (на ходу и от смерти процесса).</summary>
    public double SilentGapInLoopM(int idx) => GapsFrom(idx, silentOnly: true);

    double GapsFrom(int idx, bool silentOnly)
    {
        lock (_lock)
        {
            double m = 0;
            for (int k = Math.Max(1, idx + 1); k < _nodes.Count; k++)
                if (_nodes[k].Gap && (!silentOnly || SilentAt(k))) m += Dist(_nodes[k - 1], _nodes[k]);
            return m;
        }
    }

    /// <summary>Точки петли от idx до конца.</summary>
    public List<CapturePointDto> PeekLoop(int idx)
    {
        lock (_lock) return _nodes.Skip(Math.Max(0, idx)).Select(Dto).ToList();
    }

    /// <summary>
    /// Замыкание: самая ранняя точка следа (не раньше паузы) ближе closeM к новой точке,
    /// от которой до конца не меньше minPointsBack точек. −1 — петли нет.
    /// </summary>
    public int FindClosure(double lat, double lon, double closeM, int minPointsBack)
    {
        int floor = PauseFloor;
        lock (_lock)
        {
            int upTo = _nodes.Count - 1 - Math.Max(1, minPointsBack);
            for (int i = floor; i <= upTo; i++)
                if (CaptureTrackRules.HaversineM(_nodes[i].Lat, _nodes[i].Lon, lat, lon) <= closeM) return i;
            return -1;
        }
    }

    /// <summary>Снимок для рисования.</summary>
    public View Snapshot()
    {
        lock (_lock)
        {
            var pts = _nodes.Select(Dto).ToList();
            var breaks = new List<int>();
            var silent = new List<int>();
            var proved = new List<int>();
            for (int i = 1; i < _nodes.Count; i++)
            {
                if (!_nodes[i].Gap) continue;
                breaks.Add(i);
                if (!SilentAt(i)) continue;
                silent.Add(i);
                if (ProofEnabled && CaptureHoleProof.Find(pts, i) is not null) proved.Add(i);
            }
            return new View(pts, breaks, IndexOfSeq(_startSeq), proved.ToArray(), silent.ToArray());
        }
    }

    /// <summary>
    /// Куски для рисования: след режется на разрывах и на трещинах по времени дольше crackMin минут.
    /// Кусок, кончающийся до старта сессии, — прошлый; остальные — текущие (без старта — все текущие).
    /// </summary>
    public static IEnumerable<(int s, int e, bool isCurrent)> Pieces(View v, int crackMin)
    {
        int n = v.Points.Count;
        if (n == 0) yield break;
        var breaks = new HashSet<int>(v.Breaks);
        int s = 0;
        for (int k = 1; k <= n; k++)
        {
            bool cut = k == n || breaks.Contains(k)
                || (v.Points[k].Ts - v.Points[k - 1].Ts).TotalMinutes > crackMin;
            if (!cut) continue;
            yield return (s, k - 1, v.StartIndex < 0 || k - 1 >= v.StartIndex);
            s = k;
        }
    }

    /// <summary>Где кольцо об землю не тянет линию: разрывы и трещины по времени.</summary>
    public List<int> RingBreaks()
    {
        lock (_lock)
        {
            var r = new List<int>();
            for (int i = 1; i < _nodes.Count; i++)
                if (_nodes[i].Gap || (_nodes[i].Ts - _nodes[i - 1].Ts).TotalMinutes > CrackMin) r.Add(i);
            return r;
        }
    }

    /// <summary>
    /// Швы у земли: разрыв, оба конца которого у своей земли, достраивается до ближайшей точки края.
    /// </summary>
    public List<(int From, double Lat, double Lon)> SeamLinks(Func<double, double, (double lat, double lon)?> nearestEdge, int from)
    {
        var land = SeamLand;
        var r = new List<(int, double, double)>();
        if (land is null) return r;
        lock (_lock)
        {
            for (int i = Math.Max(1, from); i < _nodes.Count; i++)
            {
                if (!_nodes[i].Gap) continue;
                var a = _nodes[i - 1]; var b = _nodes[i];
                if (!land(a.Lat, a.Lon) || !land(b.Lat, b.Lon)) continue;
                if (nearestEdge(b.Lat, b.Lon) is { } e) r.Add((i, e.lat, e.lon));
            }
        }
        return r;
    }

    /// <summary>
    /// Кусок [hit..last] для зачёта: точки, разрывы и дыры для подтверждения колесом (индексы в куске),
    /// точки до и после куска (для доказательства дыр) и швы у земли.
    /// </summary>
    public (List<CapturePointDto> Points, int[] Breaks, int[] Holes, List<CapturePointDto> Before,
        List<CapturePointDto> After, int[] Seams) PeekRangeWithSeams(int hit, int last)
    {
        var land = SeamLand;
        lock (_lock)
        {
            hit = Math.Max(0, hit);
            last = Math.Min(last, _nodes.Count - 1);
            var pts = new List<CapturePointDto>();
            var breaks = new List<int>(); var holes = new List<int>(); var seams = new List<int>();
            for (int i = hit; i <= last; i++)
            {
                pts.Add(Dto(_nodes[i]));
                if (i == hit || !_nodes[i].Gap) continue;
                breaks.Add(i - hit);
                var dt = (_nodes[i].Ts - _nodes[i - 1].Ts).TotalSeconds;
                if (CaptureHoleKind.Eligible(KindAt(i), dt)) holes.Add(i - hit);
                if (land is not null && land(_nodes[i - 1].Lat, _nodes[i - 1].Lon) && land(_nodes[i].Lat, _nodes[i].Lon))
                    seams.Add(i - hit);
            }
            var before = _nodes.Skip(Math.Max(0, hit - ContextPoints)).Take(hit - Math.Max(0, hit - ContextPoints)).Select(Dto).ToList();
            var after = _nodes.Skip(last + 1).Take(ContextPoints).Select(Dto).ToList();
            return (pts, breaks.ToArray(), holes.ToArray(), before, after, seams.ToArray());
        }
    }

    /// <summary>Дыра перед точкой seq; null — точки нет или перед ней разрыва нет.</summary>
    public HoleInfo? HoleAt(int seq)
    {
        lock (_lock)
        {
            int i = IndexOfSeq(seq);
            if (i <= 0) return null;
            int kind = KindAt(i);
            if (kind == CaptureHoleKind.None && !_nodes[i].Gap) return null;
            var gapM = Dist(_nodes[i - 1], _nodes[i]);
            var gapSec = (_nodes[i].Ts - _nodes[i - 1].Ts).TotalSeconds;
            var proof = ProofEnabled ? CaptureHoleProof.Find(_nodes.Count, k => Dto(_nodes[k]), i) : null;
            return new HoleInfo(seq, kind, gapM, gapSec, CaptureHoleKind.Eligible(kind, gapSec),
                CaptureTrackRules.IsLongPause(gapSec, gapM), proof);
        }
    }

    /// <summary>След кончается долгой дырой на ходу (длиннее <see cref="CaptureTrackRules.GapBreakM"/>).</summary>
    public bool EndsInLongHole
    {
        get
        {
            lock (_lock)
            {
                int i = _nodes.Count - 1;
                return i > 0 && SilentAt(i) && CaptureTrackRules.HoleBreaks(Dist(_nodes[i - 1], _nodes[i]));
            }
        }
    }

    /// <summary>Ломают ли кусок от from неподтверждённые дыры без сигнала (<see cref="CaptureTrackRules.GapBreaksLoop"/>).</summary>
    public HoleBreak HolesBreak(int from)
    {
        double silent = 0;
        lock (_lock)
        {
            for (int k = Math.Max(1, from + 1); k < _nodes.Count; k++)
            {
                if (!SilentAt(k)) continue;
                if (ProofEnabled && CaptureHoleProof.Find(_nodes.Count, j => Dto(_nodes[j]), k) is not null) continue;
                silent += Dist(_nodes[k - 1], _nodes[k]);
            }
        }
        var loop = LoopLengthM(from);
        return new HoleBreak(CaptureTrackRules.GapBreaksLoop(silent, loop), silent, loop);
    }

    /// <summary>Откуда начинать кусок возврата: не раньше from, паузы и последней долгой дыры на ходу.</summary>
    public int FloorFor(int from)
    {
        int floor = Math.Max(from, PauseFloor);
        lock (_lock)
        {
            for (int k = Math.Max(1, floor + 1); k < _nodes.Count; k++)
                if (SilentAt(k) && CaptureTrackRules.HoleBreaks(Dist(_nodes[k - 1], _nodes[k]))) floor = k;
        }
        return floor;
    }

    /// <summary>Номера точек куска (hit..last], которые стали землёй; land == null — все.</summary>
    public List<int> LandSeqs(int hit, int last, Func<double, double, bool>? land)
    {
        lock (_lock)
        {
            var r = new List<int>();
            for (int i = Math.Max(0, hit + 1); i <= Math.Min(last, _nodes.Count - 1); i++)
                if (land is null || land(_nodes[i].Lat, _nodes[i].Lon)) r.Add(_nodes[i].Seq);
            return r;
        }
    }

    // ---- запись ---------------------------------------------------------------------------------

    public void Add(double lat, double lon, DateTime ts, int seq, bool gap, double wheelM, int wheelTag, int hole)
    {
        lock (_lock)
        {
            _nodes.Add(new Node(lat, lon, ts, seq, gap && _nodes.Count > 0, wheelM, wheelTag, hole));
            _version++;
            if (_startPending) { _startSeq = seq; _startPending = false; }
            SeamPending = false;
        }
    }

    /// <summary>След, поднятый с сервера или с телефона; вид дыры берётся из самих точек.</summary>
    public void Load(IEnumerable<Node> nodes)
    {
        lock (_lock)
        {
            _nodes.Clear();
            _nodes.AddRange(nodes);
            _version++;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _nodes.Clear();
            _runHoles.Clear(); _deathHoles.Clear(); _pauseHoles.Clear();
            _startSeq = 0; _startPending = false; _leaveSeq = 0;
            SeamPending = false;
            _version++;
        }
    }

    /// <summary>Новая сессия: стартом станет следующая принятая точка.</summary>
    public void BeginSession() { lock (_lock) { _startSeq = 0; _startPending = true; } }

    /// <summary>Подъём после смерти процесса: старт — сохранённая точка, если она ещё в следе.</summary>
    public void ResumeSession(int savedStartSeq)
    {
        lock (_lock)
        {
            if (IndexOfSeq(savedStartSeq) >= 0) { _startSeq = savedStartSeq; _startPending = false; }
            else { _startSeq = 0; _startPending = true; }
        }
    }

    public void EndSession() { lock (_lock) { _startSeq = 0; _startPending = false; } }

    public void MarkRunHole(int seq, DateTime ts) { lock (_lock) _runHoles[seq] = ts; }
    public void MarkDeathHole(int seq, DateTime ts) { lock (_lock) _deathHoles[seq] = ts; }
    public void MarkPauseHole(int seq, DateTime ts) { lock (_lock) { _pauseHoles[seq] = ts; _version++; } }

    public string RunHolesText(int max) => HolesText(_runHoles, max);
    public string DeathHolesText(int max) => HolesText(_deathHoles, max);
    public string PauseHolesText(int max) => HolesText(_pauseHoles, max);

    public void LoadRunHoles(string? text) => LoadHoles(_runHoles, text);
    public void LoadDeathHoles(string? text) => LoadHoles(_deathHoles, text);
    public void LoadPauseHoles(string? text) => LoadHoles(_pauseHoles, text);

    /// <summary>Последние max дыр текстом «seq:ticks;…» — переживают смерть процесса.</summary>
    string HolesText(Dictionary<int, DateTime> holes, int max)
    {
        lock (_lock)
            return string.Join(";", holes.OrderBy(h => h.Key).TakeLast(Math.Max(0, max))
                .Select(h => h.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" +
                             h.Value.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }

    void LoadHoles(Dictionary<int, DateTime> holes, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        lock (_lock)
        {
            foreach (var part in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && int.TryParse(kv[0], out var seq) && long.TryParse(kv[1], out var ticks)
                    && IndexOfSeq(seq) >= 0)
                    holes[seq] = new DateTime(ticks, DateTimeKind.Utc);
            }
            _version++;
        }
    }

    /// <summary>Метка выезда — точка seq; её нет в следе — последняя точка (false).</summary>
    public bool MarkLeaveAtSeq(int seq)
    {
        lock (_lock)
        {
            if (IndexOfSeq(seq) >= 0) { _leaveSeq = seq; return true; }
            _leaveSeq = _nodes.Count > 0 ? _nodes[^1].Seq : 0;
            return false;
        }
    }

    public void ForgetLeave() { lock (_lock) _leaveSeq = 0; }

    /// <summary>После среза: новая точка далеко от конца следа — её нужно начать разрывом.</summary>
    public bool NeedsSeamGap(double lat, double lon)
    {
        lock (_lock)
            return SeamPending && _nodes.Count > 0
                && CaptureTrackRules.HaversineM(_nodes[^1].Lat, _nodes[^1].Lon, lat, lon) > SeamGapM;
    }

    /// <summary>
    /// Убрать точки, ставшие землёй. Точка сразу за убранным куском начинает разрыв;
    /// убран хвост — следующая точка может лечь далеко (шов).
    /// </summary>
    public Removal RemoveSeqs(IEnumerable<int> seqs)
    {
        var drop = new HashSet<int>(seqs);
        var gaps = new List<int>();
        lock (_lock)
        {
            if (drop.Count == 0) return new Removal(0, gaps);
            var kept = new List<Node>(_nodes.Count);
            bool prevDropped = false, tailDropped = false;
            int removed = 0;
            foreach (var n in _nodes)
            {
                if (drop.Contains(n.Seq)) { removed++; prevDropped = true; tailDropped = true; continue; }
                tailDropped = false;
                if (prevDropped && kept.Count > 0 && !n.Gap) { kept.Add(n with { Gap = true }); gaps.Add(n.Seq); }
                else kept.Add(n);
                prevDropped = false;
            }
            _nodes.Clear();
            _nodes.AddRange(kept);
            _version++;
            if (tailDropped) SeamPending = true;
            return new Removal(removed, gaps);
        }
    }

    /// <summary>
    /// Шаг считается проехавшим (в километраж и подтверждение колесом), если это не долгая пауза
    /// и скорость по нему не выше потолка колеса.
    /// </summary>
    public static bool Ridden(double stepM, double silentGapSec)
        => silentGapSec <= 0 || (!CaptureTrackRules.IsLongPause(silentGapSec, stepM)
                                 && stepM / silentGapSec <= CaptureHoleProof.MaxWheelMps);
}
