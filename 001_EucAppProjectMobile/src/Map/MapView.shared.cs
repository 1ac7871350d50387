/*
 * Holds the immutable data passed between the map view and its callers: the polyline and artifact
 * records, a per-kind drawing filter, and EventArgs types that carry the id, index or coordinate
 * of what was tapped, moved or dragged. Each event argument sets its values once in its
 * constructor and exposes them through get-only properties, so a handler cannot change what the
 * raiser reported. MapLayersState holds the only logic here: it turns a remote layer's count,
 * error and retry countdown into a display string.
 */
using System;
using System.Collections.Generic;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared.Services;

namespace EucAppProject.Mobile.Map;

/// <summary>
/// IsAccent defaults to true, so a polyline built from only an id and points counts as accented
/// unless the caller passes false.
/// </summary>
public record MapPolyline(string Id, IReadOnlyList<GeoPoint> Points, bool IsAccent = true);

public class MarkerTappedEventArgs : EventArgs
{
    public MarkerTappedEventArgs(string markerId) => MarkerId = markerId;
    public string MarkerId { get; }
}

public class MapTappedEventArgs : EventArgs
{
    public MapTappedEventArgs(GeoPoint point) => Point = point;
    public GeoPoint Point { get; }
}

/// <summary>«Все уровни»: чекбоксы, что рисовать.</summary>
public record SeedFilter(bool Lines = true, bool ChargerEv = true, bool BikeShop = true,
    bool BikeRepair = true, bool Skatepark = true, bool Water = true, bool Toilet = true,
    bool Danger = true, bool Other = true);

public record ArtifactMarker(long Id, int Level, GeoPoint Point, double Left, bool Near);

public class ArtifactTappedEventArgs : EventArgs
{
    public ArtifactTappedEventArgs(long id, int level, GeoPoint point) { Id = id; Level = level; Point = point; }
    public long Id { get; }
    public int Level { get; }
    public GeoPoint Point { get; }
}

public class LiveRiderTappedEventArgs : EventArgs
{
    public LiveRiderTappedEventArgs(Guid userId, int role, string? nick, GeoPoint point) { UserId = userId; Role = role; Nick = nick; Point = point; }
    public Guid UserId { get; }
    public int Role { get; }
    public string? Nick { get; }
    public GeoPoint Point { get; }
}

public class WriteToUserEventArgs : EventArgs
{
    public WriteToUserEventArgs(Guid userId, string? nick) { UserId = userId; Nick = nick; }
    public Guid UserId { get; }
    public string? Nick { get; }
}

public class UserTrackTappedEventArgs : EventArgs
{
    public UserTrackTappedEventArgs(Guid trackId, string? title) { TrackId = trackId; Title = title; }
    public Guid TrackId { get; }
    public string? Title { get; }
}

public class SeedPointTappedEventArgs : EventArgs
{
    public SeedPointTappedEventArgs(string kind, string name, GeoPoint point) { Kind = kind; Name = name; Point = point; }
    public string Kind { get; }
    public string Name { get; }
    public GeoPoint Point { get; }
}

public class EditPointTappedEventArgs : EventArgs
{
    public EditPointTappedEventArgs(int index) => Index = index;
    public int Index { get; }
}

public class EditPointMovedEventArgs : EventArgs
{
    public EditPointMovedEventArgs(int index, GeoPoint point) { Index = index; Point = point; }
    public int Index { get; }
    public GeoPoint Point { get; }
}

public class EditDragStateEventArgs : EventArgs
{
    public EditDragStateEventArgs(int index, bool dragging) { Index = index; Dragging = dragging; }
    public int Index { get; }
    public bool Dragging { get; }
}

/// <summary>Состояние слоя удалённой карты: успех/ошибка + обратный отсчёт.</summary>
public class MapLayersState : EventArgs
{
    /// <summary>
    /// A null or empty error marks the state as a success; RetryInSec is only read when an error is
    /// present.
    /// </summary>
    public MapLayersState(string layer, int count, string? error, int retryInSec)
    { Layer = layer; Count = count; Error = error; RetryInSec = retryInSec; }
    public string Layer { get; }
    public int Count { get; }
    public string? Error { get; }
    public int RetryInSec { get; }
    /// <summary>
    /// Because the check is IsNullOrEmpty, an empty error string counts as success.
    /// </summary>
    public bool Ok => string.IsNullOrEmpty(Error);
    /// <summary>Человеко-понятная строка о состоянии слоя.</summary>
    public string Human()
    {
        // Only the layer names capture and tracks get a lookup through L.T; any other layer name
        // is used as given.
        var what = Layer switch { "capture" => L.T("map.layers.capture"), "tracks" => L.T("map.layers.tracks"), _ => Layer };
        // On success the count is passed even when it is zero.
        if (Ok) return L.F("map.layers.ok", what, Count);
        // The retry text is used only for a positive countdown: RetryInSec 15 gives the retry form
        // with 15, while 0 or a negative value gives the plain failure form.
        return RetryInSec > 0 ? L.F("map.layers.retry", what, RetryInSec) : L.F("map.layers.fail", what);
    }
}
