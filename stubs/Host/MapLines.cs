// STAND-IN for the finger on the map (part of the headless host, not of the app): lists under the map view
// what the map engine (the MapLibreWebEngine stand-in) holds, as numbered lines, and sends the gestures.
using System.Globalization;
using System.Runtime.CompilerServices;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Map.MapLibreWeb;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Host;

public static class MapLines
{
    static MapLibreWebEngine? _shown;
    static readonly ConditionalWeakTable<object, Action<GeoPoint>> Drags = new();
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static string At(GeoPoint p) => string.Create(Inv, $"{p.Lat:F5},{p.Lon:F5}");

    /// <summary>The engine's camera as a text line, then one numbered line per thing a finger can tap.</summary>
    public static void List(MapLibreWebEngine.MapWebView view, Action<string> text, Action<string, object> line)
    {
        // The platform gives the map a phone screen's size (dp) when it is shown.
        if (view.Width <= 0) view.Layout(new Rect(0, 0, 360, 640));
        var e = _shown = view.Engine;
        var cam = e.GetCamera();
        text($"map: camera {At(cam.Center)} z{cam.Zoom.ToString("0.#", Inv)}, {e.Lines.Count} line(s)"
            + (e.PinMode ? ", pin mode" : "") + (e.MyLocation is { } me ? $", me at {At(me)}" : "")
            + (e.Follow is { } f ? $", following {f.Label}" : ""));
        foreach (var m in e.Markers)
        {
            Action tap = () => e.TapMarker(m.Id);
            if (m.Draggable) Drags.AddOrUpdate(tap, p => e.DragMarker(m.Id, p));
            line($"marker «{m.Title}» ({m.Kind}) at {At(m.Point)}", tap);
        }
        foreach (var r in e.LiveRiders)
            line($"rider {r.Nick ?? r.UserId.ToString()[..8]}{(r.UserId.ToString() == e.SelfUserId ? " (me)" : "")}, role {r.Role}, {r.AgeSeconds} s ago, at {At(r.Point)}",
                (Action)(() => e.TapRider(r)));
        foreach (var a in e.Artifacts)
            line($"stone #{a.Id}, level {a.Level}, at {At(a.Point)}", (Action)(() => e.TapArtifact(a)));
        for (var i = 0; i < e.EditPoints.Count; i++)
        {
            var n = i;
            Action tap = () => e.DoubleTapEditPoint(n);
            Drags.AddOrUpdate(tap, p => e.DragEditPoint(n, p));
            line($"edit point {n + 1} at {At(e.EditPoints[n])}", tap);
        }
    }

    /// <summary>maphold LAT LON: a long tap on the map shown last.</summary>
    public static void Hold(double lat, double lon) => _shown!.LongTap(new(lat, lon));

    /// <summary>mapdrag N LAT LON: the edit point (or draggable marker) of line N pressed, moved there and let go.</summary>
    public static void Drag(object target, double lat, double lon)
    {
        if (Drags.TryGetValue(target, out var drag)) drag(new(lat, lon));
        else Console.WriteLine("? not a point to drag");
    }
}
