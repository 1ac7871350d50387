namespace EucAppProject.Shared;

/// <summary>
/// Отдаётся клиенту: фактический gained/stolen + объединённый gained-полигон (GeoJSON, nullable).
/// </summary>
public record CaptureLoopResponse(double GainedM2, double StolenM2, double TotalM2, string? GainedGeoJson,
    string? Trust = null,
    bool Fast = false,
    double SpeedAvgKmh = 0,
    double FastShare = 0,
    double InnerM2 = 0,
    int[]? TrimmedSeqs = null,
    string? LeavePiece = null,
    int HoleCuts = 0,
    double HoleCutM2 = 0);

/// <summary>
/// Причина отказа захвата, которую клиент показывает как диагностику.
/// </summary>
public record CaptureRejectInfo(string Code, string Message,
    string? LeavePiece = null, int[]? TrimmedSeqs = null);

/// <summary>
/// Request to re-run a past ride for a capture. Only Nickname is required. An omitted TrackId, Mode
/// or FromSeq arrives as null and RingFound as false, so the server must handle every combination
/// of these being absent.
/// </summary>
public record CaptureReplayRequest(string Nickname, Guid? TrackId = null,
    string? Mode = null,
    bool RingFound = false,
    int? FromSeq = null);

/// <summary>
/// Ответ replay-эндпоинта: выбранный <see cref="TrackId"/>, число точек
/// <paramref name="Points"/> и результат захвата <see cref="Result"/>.
/// </summary>
public record CaptureReplayResponse(Guid TrackId, int Points, CaptureLoopResponse Result);
