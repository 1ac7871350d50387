using EucAppProject.Mobile.Map;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Sjednocená session pro editaci trasy. Drží pracovní seznam
/// <see cref="RidePointDto"/>, který mutují všechny editační pohledy nad TOUŽ
/// instancí listu.
///
/// Editace jsou IN-MEMORY: nic nedotýká databáze. Zapisuje se až voláním
/// <see cref="SaveAsync"/> do zvoleného cíle (<see cref="ITrackEditTarget"/>).
/// </summary>
public sealed class TrackEditSession
{
    private readonly List<RidePointDto> _points;          // živý list — mapa i strip sahají sem
    private readonly ITrackEditTarget _target;

    /// <param name="source">Výchozí sada bodů. Hodnoty se převezmou, rodič ji nemění.</param>
    /// <param name="target">Kam po uložení patří výsledek (server replace / nový lokál).</param>
    public TrackEditSession(IEnumerable<RidePointDto> source, ITrackEditTarget target)
    {
        _points = new List<RidePointDto>(source);   // vlastní kopie (struct)
        _target = target;
        OriginalCount = _points.Count;
    }

    /// <summary>Pracovní sada bodů.</summary>
    public IReadOnlyList<RidePointDto> Points => _points;

    /// <summary>Zda session obsahuje neuložené změny.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Počet bodů v době vzniku session.</summary>
    public int OriginalCount { get; }

    /// <summary>Kopie jako <see cref="GeoPoint"/> pro vykreslení na mapě.</summary>
    public IReadOnlyList<GeoPoint> ToGeoPoints()
    {
        var list = new List<GeoPoint>(_points.Count);
        foreach (var p in _points) list.Add(new GeoPoint(p.Lat, p.Lon));
        return list;
    }

    /// <summary>Aktuální počet bodů.</summary>
    public int Count => _points.Count;

    // ----------------------------------------- úpravy ---------------
    // Veškerá práce pod indexem. Práh „poslední dva zůstanou“ je tady jeden.

    /// <summary>
    /// Odřízne vše od začátku až po bod <paramref name="index"/> včetně.
    /// Pokud by zbyly méně než dva body, nic nemění.
    /// </summary>
    public bool DropFromStart(int index)
    {
        if (index < 0 || index >= _points.Count) return false;
        int remove = index + 1;
        // Example: with 5 points and index 2, three are removed and two remain, which is allowed;
        // index 3 would leave one, so nothing is cut.
        if (_points.Count - remove < 2) return false;    // nezbude aspoň dvoubodová trasa
        _points.RemoveRange(0, remove);
        IsDirty = true;
        return true;
    }

    /// <summary>Odřízne vše od bodu <paramref name="index"/> včetně až do konce.</summary>
    public bool DropFromEnd(int index)
    {
        if (index < 0 || index >= _points.Count) return false;
        int remove = _points.Count - index;
        // Example: with 5 points and index 2, three are removed from index 2 and two remain; index
        // 1 would leave one, so the call is refused.
        if (_points.Count - remove < 2) return false;
        _points.RemoveRange(index, remove);
        IsDirty = true;
        return true;
    }

    /// <summary>Smaže jeden bod. Pod dva body nejde.</summary>
    public bool DeletePoint(int index)
    {
        if (index < 0 || index >= _points.Count) return false;
        // The track never drops below two points, so a two-point track cannot lose a point.
        if (_points.Count <= 2) return false;
        _points.RemoveAt(index);
        IsDirty = true;
        return true;
    }

    /// <summary>Přesune bod na <paramref name="lat"/>,<paramref name="lon"/>. <c>Ts</c> nechává (mění se jen poloha).</summary>
    public bool MovePoint(int index, double lat, double lon)
    {
        if (index < 0 || index >= _points.Count) return false;
        var p = _points[index];
        _points[index] = p with { Lat = lat, Lon = lon };
        IsDirty = true;
        return true;
    }

    /// <summary>
    /// Přidá nový bod na konec. Čas bodu se odvodí od času posledního bodu
    /// (<see cref="TrackSafeRule.AppendedPointTime"/>).
    /// </summary>
    public int InsertNewPointAtEnd(double lat, double lon)
    {
        // An empty session passes null, so AppendedPointTime decides the time from the current UTC
        // time alone.
        var snap = _points.Count > 0 ? (DateTime?)_points[_points.Count - 1].Ts : null;
        // The first argument is the current count, i.e. the new point's index before it is added.
        _points.Add(new RidePointDto(_points.Count, lat, lon, null, null,
            TrackSafeRule.AppendedPointTime(snap, DateTime.UtcNow)));
        IsDirty = true;
        return _points.Count - 1;
    }

    /// <summary>
    /// Přemístí bod na nové místo a zařadí ho do nejbližšího úseku trasy.
    /// - při méně než dvou zbývajících bodech se bod přidá na konec;
    /// - jinak se vloží do nejbližšího úseku s časem ve středu jeho intervalu.
    /// </summary>
    public int RelocateByNearestEdge(int index, double lat, double lon)
    {
        if (index < 0 || index >= _points.Count) return index;
        var point = _points[index] with { Lat = lat, Lon = lon };
        // The point is removed before the search so the nearest segment is never one that ends at
        // its own old position; the returned index refers to the list after the removal.
        _points.RemoveAt(index);

        // With fewer than two remaining points there is no segment to measure, so the point goes
        // to the end with its old timestamp unchanged.
        if (_points.Count < 2)                 // není žádný úsek
        {
            _points.Add(point);
            IsDirty = true;
            return _points.Count - 1;
        }

        // Najdi nejbližší úsek (bod-na-segmentu, v rovinném přiblížení).
        int best = 0;
        double bestD = double.MaxValue;
        for (int i = 0; i < _points.Count - 1; i++)
        {
            double d = DistPointToSegment(lat, lon,
                _points[i].Lat, _points[i].Lon, _points[i + 1].Lat, _points[i + 1].Lon);
            if (d < bestD) { bestD = d; best = i; }
        }

        // Vlož na střed časového intervalu nejbližšího úseku.
        var ta = _points[best].Ts;
        var tb = _points[best + 1].Ts;
        DateTime current;
        // Half the tick difference keeps the sum inside the ta..tb span; if it still throws (for
        // example a DateTime.MinValue stamp), the point takes ta so the insert itself still
        // succeeds.
        try { current = ta + TimeSpan.FromTicks((tb - ta).Ticks / 2); }
        catch { current = ta; }               // při přetečení drž ta

        var moved = point with { Ts = current };
        // Inserting after best places the point between the two ends of the chosen segment, e.g.
        // best = 3 gives index 4, between old points 3 and 4.
        int insertAt = best + 1;
        _points.Insert(insertAt, moved);
        IsDirty = true;
        return insertAt;
    }

    /// <summary>Vzdálenost bodu od úseku v rovinném přiblížení (délka škálovaná kosinem šířky), ve stupních.</summary>
    private static double DistPointToSegment(double pLat, double pLon,
        double aLat, double aLon, double bLat, double bLon)
    {
        // Longitude is scaled by cos(latitude) so a degree east counts about as much as a degree
        // north; at 50° that factor is about 0.64. The result stays in degrees and is only used
        // for comparison.
        double k = Math.Cos(pLat * Math.PI / 180.0);
        double px = pLon * k, py = pLat;
        double ax = aLon * k, ay = aLat;
        double bx = bLon * k, by = bLat;
        double dx = bx - ax, dy = by - ay;
        double lenSq = dx * dx + dy * dy;
        // A zero-length segment (both ends at one spot) would divide by zero, so the distance to
        // that single point is returned instead.
        if (lenSq <= 1e-18) return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));

        double t = ((px - ax) * dx + (py - ay) * dy) / lenSq;
        // Clamping t to 0..1 measures to the nearest end point when the projection falls outside
        // the segment.
        t = Math.Max(0, Math.Min(1, t));
        double cx = ax + t * dx, cy = ay + t * dy;
        double ox = px - cx, oy = py - cy;
        return Math.Sqrt(ox * ox + oy * oy);
    }

    /// <summary>Změní marker bodu.</summary>
    public bool SetMarker(int index, string? kind)
    {
        if (index < 0 || index >= _points.Count) return false;
        var p = _points[index];
        // An unchanged marker returns false and leaves IsDirty as it is.
        if (p.Marker == kind) return false;
        _points[index] = p with { Marker = kind };
        IsDirty = true;
        return true;
    }

    // ----------------------------------------- cíl -------------------

    /// <summary>Uloží pracovní list do cíle.</summary>
    public Task<bool> SaveAsync() => _target.SaveAsync(_points);
}

/// <summary>Cíl: nová lokální trasa.</summary>
public sealed class NewLocalTrackTarget : ITrackEditTarget
{
    private readonly LocalTrackStore _store;
    private readonly string _title;
    public NewLocalTrackTarget(LocalTrackStore store, string title)
    {
        _store = store;
        _title = title;
    }

    public async Task<bool> SaveAsync(IReadOnlyList<RidePointDto> finalPoints)
    {
        if (finalPoints.Count == 0) return false;
        var localId = Guid.NewGuid();
        // The ride start uses the first point's time, converted to UTC when its Kind is not Utc.
        var startUtc = finalPoints[0].Ts.Kind == DateTimeKind.Utc
            ? finalPoints[0].Ts : TrackSafeRule.AsUtc(finalPoints[0].Ts);

        // seq jen jako LOKÁLNÍ pořadí bodů, od nuly.
        var entities = new List<LocalPoint>(finalPoints.Count);
        for (int i = 0; i < finalPoints.Count; i++)
        {
            var p = finalPoints[i];
            entities.Add(new LocalPoint
            {
                Seq = i,
                Lat = p.Lat, Lon = p.Lon,
                TsUtc = TrackSafeRule.AsUtc(p.Ts),
                SpeedKmh = p.Speed, AccuracyM = p.Accuracy,
                Marker = p.Marker,
            });
        }

        // The ride record is created before its points are added under the same new localId.
        await _store.EnsureLocalRideByLocalIdAsync(localId, _title, startUtc);
        await _store.AddPointsByLocalIdAsync(localId, entities);
        return true;
    }
}

/// <summary>Cíl: jízda na serveru (náhrada bodů).</summary>
public sealed class ServerEditTarget : ITrackEditTarget
{
    private readonly ApiClient _api;
    private readonly Guid _rideId;
    public ServerEditTarget(ApiClient api, Guid rideId)
    {
        _api = api;
        _rideId = rideId;
    }

    public async Task<bool> SaveAsync(IReadOnlyList<RidePointDto> finalPoints)
    {
        // A new list is passed, so the API gets a snapshot and not the live session list.
        var ok = await _api.ReplaceRidePointsAsync(_rideId, new List<RidePointDto>(finalPoints));
        return ok != null;
    }
}

/// <summary>
/// Cíl: <b>mapová trasa</b> na serveru. Body se odešlou jako nová verze
/// trasy, která nahrazuje trasu <c>replacesId</c>.
/// </summary>
public sealed class MapTrackEditTarget : ITrackEditTarget
{
    private readonly ApiClient _api;
    private readonly Guid _replacesId;
    private readonly string _title;
    private readonly string? _description;
    public MapTrackEditTarget(ApiClient api, Guid replacesId, string title, string? description)
    {
        _api = api;
        _replacesId = replacesId;
        _title = title;
        _description = description;
    }

    /// <summary>Chyba z posledního odeslání (<see cref="ApiClient.SubmitMapTrackExAsync"/>).</summary>
    public string? LastError { get; private set; }

    public async Task<bool> SaveAsync(IReadOnlyList<RidePointDto> finalPoints)
    {
        var pts = new List<MapTrackPointDto>(finalPoints.Count);
        foreach (var p in finalPoints)
            pts.Add(new MapTrackPointDto(p.Lat, p.Lon, p.GapReason, p.Marker));

        var (res, err) = await _api.SubmitMapTrackExAsync(new MapTrackSubmitRequest(
            _title, _description, pts, null, ReplacesId: _replacesId));
        // The error is kept even when the call succeeds, so LastError always matches the latest
        // submit.
        LastError = err;
        return res != null;
    }
}

/// <summary>
/// Cíl: <b>lokální trasa</b> v SQLite; její body se nahradí výsledkem editace.
/// </summary>
public sealed class LocalEditTarget : ITrackEditTarget
{
    private readonly LocalTrackStore _store;
    private readonly Guid _rideId;
    public LocalEditTarget(LocalTrackStore store, Guid rideId)
    {
        _store = store;
        _rideId = rideId;
    }

    public async Task<bool> SaveAsync(IReadOnlyList<RidePointDto> finalPoints)
    {
        var entities = new List<LocalPoint>(finalPoints.Count);
        foreach (var p in finalPoints)
        {
            entities.Add(new LocalPoint
            {
                Lat = p.Lat, Lon = p.Lon,
                TsUtc = TrackSafeRule.AsUtc(p.Ts),
                SpeedKmh = p.Speed, AccuracyM = p.Accuracy,
                Marker = p.Marker,
            });
        }
        var n = await _store.ReplacePointsByLocalIdAsync(_rideId, entities);
        // A count of zero still counts as success; only a negative result means failure.
        return n >= 0;
    }
}
