namespace EucAppProject.Mobile.Services;

/// <summary>Снимок навигации по треку после очередного фикса — для экрана.</summary>
public sealed record NavSnapshot(double ProgressM, double RemainingM, double OffsetM, int Direction,
    bool OffTrack, bool Arrived, double TotalM, double SpeedKmh, string? NextMarker, double NextMarkerM,
    int FixCount, int SpokenOk, int VoiceErr, string GpsMode, int MarkersLoaded, bool WrongWay);

/// <summary>Итоги поездки по треку: начало, общее время и в движении, пройдено, длина маршрута, средняя и максимальная скорость.</summary>
public sealed record RideResult(DateTime StartUtc, TimeSpan TotalTime, TimeSpan MovingTime, double DistanceM,
    double TrackM, double AvgKmh, double MaxKmh);
