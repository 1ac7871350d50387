using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// In-app editor for an existing track's points. Map-centric: the page owns
/// its own map engine (mounted via MapMount), and every edit previews live —
/// Save uploads once, Cancel discards locally.
/// </summary>
public partial class TrackEditPage : ContentPage
{
    private readonly IMapEngine _map;
    private readonly TrackEditSession _session;
    private readonly bool _markersSupported;
    private string? _armedKind;              // null = tap-on-ghost = add point
    private readonly HashSet<string> _shownMarkerIds = new(); // tmk:{idx} ids we've put on the map

    // ZoomHint shows until the first camera move (pan, pinch-zoom, …) and then
    // disappears for this edit session.

    // Set to true only when the user has explicitly chosen to navigate away
    // (Save or Cancel). Until then the system back button (Android hardware/
    // gesture back) asks before discarding unsaved edits.
    private bool _savedOrCancelled;

    /// <summary>When true, the first drag of a new point makes it the new last point
    /// (appended via Add-at-end) instead of relocating via nearest-edge split.</summary>
    private bool _newPointToEnd;

    private bool _ctxSheetOpen;

    public TrackEditPage(string title, IReadOnlyList<EucAppProject.Shared.RidePointDto> points,
                         ITrackEditTarget target, string mapBaseUrl)
    {
        InitializeComponent();
        LineIcon.Into(FitIconHost, "auto_fit", "Accent", 24);
        TitleLabel.Text = string.IsNullOrWhiteSpace(title) ? L.T("track.edit.title") : title;
        _session = new TrackEditSession(points, target);
        _markersSupported = true; // ride points now carry a marker column

        UpdateSubLabel();

        // Own an engine instance, mounted into MapHost.
        var mountRt = IPlatformApplication.Current?.Services.GetService<IWebViewRuntime>()
                      ?? new WebViewRuntimeNoop();
        _map = MapMount.Attach(MapHost, () => MapEngineFactory.Create(mapBaseUrl), mountRt);
        _map.EditPointDoubleTapped += OnEditPointDoubleTapped;
        _map.MarkerDropped += OnMarkerDropped;
        MarkerPanelCtl.KindChosen += (_, kind) =>
        {
            // Same kind twice = disarm (chips now toggle the armed state).
            _armedKind = _armedKind == kind ? null : kind;
            MarkerPanelCtl.SetArmed(_armedKind);
            StatusLabel.Text = _armedKind == null ? L.T("track.edit.disarmed")
                : L.F("track.edit.armed",
                      EucAppProject.Shared.TrackMarkers.NameOf(_armedKind, L.Book));
        };
        // A point changed position — the edited line already updated on the
        // map; sync the session.
        _map.EditPointMoved += OnEditPointMoved;
        _map.EditDragStateChanged += OnEditDragStateChanged;
        _map.CameraChanged += OnCameraChanged;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // The map engine is woken and fitted about 300 ms after the page appears, back on the main
        // thread; the delay gives the mounted map time to come up before points are pushed to it.
        // The task is not awaited, so OnAppearing returns at once.
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _map.WakeMap();
                ShowAndFit();
            });
        });
        await Task.CompletedTask;
    }

    private void ShowAndFit()
    {
        var geo = _session.ToGeoPoints();
        _map.ShowEditPoints(geo);
        RefreshMarkerPins();
        // CameraFit is only called with at least one point; an empty track leaves the camera where
        // it is.
        if (geo.Count >= 1)
        {
            var (c, z) = CameraFit.Fit(geo, 0.6);
            _map.SetCameraAsync(new CameraPosition(c, z), false);
        }

        // "Zoom in" hint is only useful when the full track is visible — i.e.
        // when the fit actually covered anything (at least one point).
        ZoomHint.IsVisible = geo.Count > 0;
    }

    // -------------------------------------------------------------- edit points
    private async void OnEditPointDoubleTapped(object? sender, EditPointTappedEventArgs e)
    {
        int i = e.Index, n = _session.Count;
        if (i < 0 || i >= n) return;   // stale tap from a deleted point — ignore.

        // While the new-point drag is active, don't let a concurrent double-tap
        // delete a point — it could shift the indices the drag depends on.
        if (_newPointIndex >= 0) return;
        // Blocks a second double-tap from opening another sheet while one is awaiting; reset in
        // the finally block.
        if (_ctxSheetOpen) return;

        _ctxSheetOpen = true;
        try
        {
            int pos = i + 1;

            // Marker placement mode: once armed (chip above), ANY point tap
            // assigns the marker.
            var armed = _armedKind;
            // An armed marker takes priority over the menu, and arming is cleared after a single
            // use even if SetMarker reports no change.
            if (armed != null)
            {
                if (_session.SetMarker(i, armed))
                {
                    RefreshMarkerPins();
                    UpdateSaveButton();
                    StatusLabel.Text = L.F("track.edit.marker_on",
                        EucAppProject.Shared.TrackMarkers.NameOf(armed, L.Book), i + 1);
                }
                _armedKind = null;                 // one-shot, avoids accidental re-marks
                MarkerPanelCtl.SetArmed(null);     // reset top-bar highlight
                return;
            }

            var aDropStart = L.T("track.edit.drop_start");
            var aDropEnd = L.T("track.edit.drop_end");
            var aDelete = L.T("track.edit.delete");
            var items = new List<string> { aDropStart, aDropEnd, aDelete };
            string? markerItem = null;
            if (_markersSupported)
            {
                var cur = _session.Points[i].Marker;
                markerItem = cur == null
                    ? L.T("track.edit.marker_menu")
                    : L.F("track.edit.marker_menu_cur",
                          EucAppProject.Shared.TrackMarkers.NameOf(cur, L.Book));
                items.Add(markerItem);
            }

            var action = await DisplayActionSheet(
                L.F("track.edit.point_of", pos, n),
                L.T("common.close"),
                null,
                items.ToArray());

            // The marker item text changes with the current marker, so it is matched against the
            // exact string that was shown.
            if (markerItem != null && action == markerItem)
            {
                await ShowMarkerSheetAsync(i);
                return;
            }

            bool changed = false;
            if (action == aDropStart)
            {
                changed = _session.DropFromStart(i);
                if (!changed) await ShowCannotAsync(L.T("track.edit.op_start"));
            }
            else if (action == aDropEnd)
            {
                changed = _session.DropFromEnd(i);
                if (!changed) await ShowCannotAsync(L.T("track.edit.op_end"));
            }
            else if (action == aDelete)
            {
                changed = _session.DeletePoint(i);
                if (!changed) await ShowCannotAsync(L.T("track.deleting"));
            }
            else
            {
                // Close or a tap outside the sheet returns null and changes nothing.
                return;
            }

            if (changed)
            {
                _map.UpdateEditPoints(_session.ToGeoPoints());
                RefreshMarkerPins();
                UpdateSubLabel();
                UpdateSaveButton();
            }
        }
        finally { _ctxSheetOpen = false; }
    }

    private Task ShowCannotAsync(string op)
        => DisplayAlert(op, L.T("track.edit.min_points"), L.T("common.ok"));

    private void OnEditPointMoved(object? sender, EditPointMovedEventArgs e)
    {
        // Only the first move of the point placed by Add commits it; every later move of that
        // index is an ordinary move handled below.
        if (_newPointIndex >= 0 && e.Index == _newPointIndex)
        {
            // First intentional drag after placing a new point commits it.
            _newPointIndex = -1;
            if (_newPointToEnd)
            {
                _session.MovePoint(e.Index, e.Point.Lat, e.Point.Lon);
                // Move events may arrive off the main thread, so UI updates from them are
                // marshalled back with BeginInvokeOnMainThread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UpdateSubLabel();
                    UpdateSaveButton();
                    StatusLabel.Text = L.F("track.edit.added_end", e.Index + 1);
                });
            }
            else
            {
                // Place the new point by nearest-edge relocation rather than a
                // plain move. See TrackEditSession.RelocateByNearestEdge.
                var finalIdx = _session.RelocateByNearestEdge(e.Index, e.Point.Lat, e.Point.Lon);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _map.UpdateEditPoints(_session.ToGeoPoints());
                    RefreshMarkerPins();
                    UpdateSubLabel();
                    UpdateSaveButton();
                    StatusLabel.Text = L.F("track.edit.inserted", finalIdx + 1);
                });
            }
            return;
        }

        // A rejected move leaves the session unchanged, so labels and pins are left as they are.
        if (!_session.MovePoint(e.Index, e.Point.Lat, e.Point.Lon)) return;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            RefreshMarkerPins();
            UpdateSubLabel();
            UpdateSaveButton();
            StatusLabel.Text = L.F("track.edit.moved", e.Index + 1);
        });
    }

    // ------------------------------------------------------- add-point handling
    private void OnAddPointBetweenClicked(object? sender, EventArgs e)
    {
        BeginNewPoint(toEnd: false);
    }

    private void OnAddPointEndClicked(object? sender, EventArgs e)
    {
        BeginNewPoint(toEnd: true);
    }

    private void BeginNewPoint(bool toEnd)
    {
        // Only one new point can be in progress at a time; _newPointIndex ties the next drag of
        // that index to its placement.
        if (_newPointIndex >= 0) return;           // already adding — ignore
        var center = _map.GetCamera().Center;
        // The new point starts at the camera centre and is always appended first; Add-between
        // moves it later through nearest-edge relocation once it is dragged. A negative index
        // means the session refused the insert.
        var idx = _session.InsertNewPointAtEnd(center.Lat, center.Lon);
        if (idx < 0) return;

        _newPointIndex = idx;
        _newPointToEnd = toEnd;
        _map.BeginDragNewPoint(new GeoPoint(center.Lat, center.Lon));
        StatusLabel.Text = toEnd ? L.T("track.edit.drag_end")
                                 : L.T("track.edit.drag_between");
    }

    private void OnEditDragStateChanged(object? sender, EditDragStateEventArgs e)
    {
        // Visual only; idle behaviour doesn't change.
        MainThread.BeginInvokeOnMainThread(() =>
            StatusLabel.Text = e.Dragging
                ? L.F("track.edit.dragging", e.Index + 1)
                : L.T("track.edit.tap_menu"));
    }

    // Marker for an existing point: pick a marker kind (or remove the current
    // one) from an action sheet.
    private async Task ShowMarkerSheetAsync(int index)
    {
        if (index < 0 || index >= _session.Count) return;
        var current = _session.Points[index].Marker;

        var clearItem = current != null ? L.T("track.edit.marker_remove") : null;
        var entries = EucAppProject.Shared.TrackMarkers.All
            .Select(k => (current == k ? "✓ " : "") + EucAppProject.Shared.TrackMarkers.NameOf(k, L.Book))
            .ToArray();
        var title = current != null
            ? L.F("track.edit.point_marker", index + 1,
                  EucAppProject.Shared.TrackMarkers.NameOf(current, L.Book))
            : L.F("track.edit.marker_at", index + 1);
        var action = await DisplayActionSheet(title, L.T("common.close"), clearItem, entries);
        if (string.IsNullOrEmpty(action) || action == L.T("common.close")) return;

        bool ok;
        if (action == L.T("track.edit.marker_remove"))
        {
            ok = _session.SetMarker(index, null);
        }
        else
        {
            // Entries for the current kind carry a "✓ " prefix, which is stripped before matching
            // the display name back to a kind.
            var clean = action.StartsWith("✓ ") ? action[2..] : action;
            var kind = EucAppProject.Shared.TrackMarkers.All
                .FirstOrDefault(k => EucAppProject.Shared.TrackMarkers.NameOf(k, L.Book) == clean);
            if (kind == null) return;
            ok = _session.SetMarker(index, kind);
        }

        if (ok)
        {
            RefreshMarkerPins();
            UpdateSaveButton();
            StatusLabel.Text = L.T("track.edit.marker_updated");
        }
    }

    // Pins for the session's marked points.
    private void RefreshMarkerPins()
    {
        var pts = _session.Points;
        var wantIds = new HashSet<string>();
        for (var i = 0; i < pts.Count; i++)
        {
            var kind = pts[i].Marker;
            if (string.IsNullOrEmpty(kind)) continue;
            // Pin ids are tied to the point index ("tmk:3" is point 4), so any edit that shifts
            // indices must be followed by a refresh, or pins stay on the old positions.
            var markerId = "tmk:" + i;
            wantIds.Add(markerId);
            _map.AddOrUpdateMarker(new MapMarker(
                markerId,
                new GeoPoint(pts[i].Lat, pts[i].Lon),
                TrackMarkerVisuals.KindFor(kind),
                EucAppProject.Shared.TrackMarkers.NameOf(kind, L.Book),
                true));
        }
        // Remove pins that are no longer wanted.
        foreach (var old in _shownMarkerIds)
            if (!wantIds.Contains(old)) _map.RemoveMarker(old);
        _shownMarkerIds.Clear();
        foreach (var id in wantIds) _shownMarkerIds.Add(id);
    }

    // A marker was dropped on the map: snap it to its NEAREST track point and
    // move the marker there. No confirmation; the change marks the session
    // dirty (Save to persist).
    private void OnMarkerDropped(object? sender, MarkerDroppedEventArgs e)
    {
        // Ids that do not match "tmk:{index}" do not belong to this page and are ignored.
        if (!e.MarkerId.StartsWith("tmk:")
            || !int.TryParse(e.MarkerId.AsSpan(4), out var from)) return;
        var pts = _session.Points;
        // A stale index or an unmarked point resets pins from the session so the dragged pin snaps
        // back.
        if (from < 0 || from >= pts.Count) { RefreshMarkerPins(); return; }
        var kind = pts[from].Marker;
        if (string.IsNullOrEmpty(kind)) { RefreshMarkerPins(); return; }

        // Nearest point by equirectangular distance (fine at track scale).
        var cosLat = Math.Cos(e.Point.Lat * Math.PI / 180);
        int best = -1; double bestD = double.MaxValue;
        for (var i = 0; i < pts.Count; i++)
        {
            var dx = (pts[i].Lon - e.Point.Lon) * cosLat;
            var dy = pts[i].Lat - e.Point.Lat;
            var d = dx * dx + dy * dy;
            if (d < bestD) { bestD = d; best = i; }
        }
        if (best < 0 || best == from)
        {
            // Same point (or nothing to snap to): just put the pin back.
            MainThread.BeginInvokeOnMainThread(RefreshMarkerPins);
            return;
        }

        // The old mark is cleared first so the kind moves rather than being copied; if best
        // already had a marker it is overwritten.
        _session.SetMarker(from, null);
        _session.SetMarker(best, kind);
        MainThread.BeginInvokeOnMainThread(() =>
        {
            RefreshMarkerPins();
            UpdateSaveButton();
            StatusLabel.Text = L.F("track.edit.marker_moved",
                EucAppProject.Shared.TrackMarkers.NameOf(kind, L.Book), best + 1);
        });
    }

    // -------------------------------------------------------------- save / cancel
    /// <summary>New-point placement tracker. -1 = none in progress.</summary>
    private int _newPointIndex = -1;

    public static string NewPointNotPlacedText => L.T("track.edit.new_not_placed");
    public static string NewPointOnlyText => L.T("track.edit.new_only");

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        // If the user tapped Add but never finished placing the new point,
        // it shouldn't ride along on the upload — offer to strip it and carry
        // on rather than refusing to save what they have.
        if (_newPointIndex >= 0)
        {
            var keepWithoutNew = await DisplayAlert(
                L.T("track.edit.new_point"),
                NewPointNotPlacedText,
                L.T("track.edit.save_without"), L.T("track.edit.back"));
            if (!keepWithoutNew) return;

            // Skip if a map-triggered callback already committed it while the
            // alert was up.
            if (_newPointIndex >= 0)
            {
                if (!_session.DeletePoint(_newPointIndex))
                {
                    await DisplayAlert(L.T("track.edit.new_point"),
                        NewPointOnlyText, L.T("common.ok"));
                    return;
                }
                _newPointIndex = -1;
                // The overlay is hidden and shown again to replace the full point set after the
                // removal.
                try { _map.HideEditPoints(); } catch { /* engine mid-detach */ }
                _map.ShowEditPoints(_session.ToGeoPoints());
                UpdateSubLabel();
            }
        }

        // Nothing changed → nothing to upload; just close.
        if (!_session.IsDirty) { await ExitAsync(); return; }

        SetBusy(true);
        StatusLabel.Text = L.T("track.edit.saving");
        var ok = await _session.SaveAsync();
        // Busy is cleared even when saving fails, so the user can retry or cancel.
        SetBusy(false);

        if (!ok)
        {
            StatusLabel.Text = L.T("track.edit.save_failed");
            await DisplayAlert(L.T("common.error"), L.T("track.edit.save_failed_body"), L.T("common.ok"));
            return;
        }

        // Set before leaving so OnBackButtonPressed lets the pop through without asking.
        _savedOrCancelled = true;
        await ExitAsync();
    }

    private async void OnCancelClicked(object sender, EventArgs e)
    {
        if (_session.IsDirty)
        {
            var keep = await DisplayAlert(
                L.T("track.edit.discard_title"),
                L.T("track.edit.discard_body"),
                L.T("track.edit.discard"), L.T("common.continue"));
            // The first button, Discard, returns true; Continue keeps editing.
            if (!keep) return;
        }
        _savedOrCancelled = true;
        await ExitAsync();
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Back is the equivalent of Cancel: asks before discarding unsaved edits.
        OnCancelClicked(sender!, e);
        await Task.CompletedTask;
    }

    protected override bool OnBackButtonPressed()
    {
        // The only legit ways OUT of this page are the explicit Save/Cancel
        // buttons (which set _savedOrCancelled = true before navigating).
        // Otherwise hardware back and stray pops would lose unsaved edits.
        if (_savedOrCancelled || !_session.IsDirty)
            return base.OnBackButtonPressed();

        MainThread.BeginInvokeOnMainThread(async () =>
        {
            var leave = await DisplayAlert(
                L.T("track.edit.discard_title"),
                L.T("track.edit.discard_body"),
                L.T("track.edit.discard"), L.T("common.continue"));
            if (leave)
            {
                _savedOrCancelled = true;
                await ExitAsync();
            }
        });
        // Returning true keeps the page; the prompt runs afterwards and leaves only if the user
        // confirms.
        return true;
    }

    private async Task ExitAsync()
    {
        // Clear the edit overlay, then leave.
        try { _map.HideEditPoints(); } catch { /* engine already detached */ }
        await Navigation.PopAsync();
    }

    // --------------------------------------------------------- map top control
    // "Fit track" button: one-tap return to the whole track.
    private void OnFitTrackClicked(object? sender, EventArgs e)
    {
        var geo = _session.ToGeoPoints();
        if (geo.Count == 0) return;

        var (c, z) = CameraFit.Fit(geo, 0.6);
        _map.SetCameraAsync(new CameraPosition(c, z), true);
    }

    private MapTheme _theme = MapThemeStore.Current;

    // Top-bar theme toggle: switches to the next map theme.
    private void OnToggleThemeClicked(object? sender, EventArgs e)
    {
        _theme = MapThemeStore.Next();
        try { ThemeButton.Text = MapThemeStore.Glyph(_theme); } catch { }
        _map.SetTheme(_theme);
    }

    /// <summary>Hide the "zoom in" hint once the visitor pans/zooms away.</summary>
    private void OnCameraChanged(object? sender, EventArgs e)
    {
        // Only the first camera change after a fit hides the hint; later changes do nothing.
        if (ZoomHint.IsVisible)
            MainThread.BeginInvokeOnMainThread(() => ZoomHint.IsVisible = false);
    }

    // -------------------------------------------------------------------- helpers
    private void UpdateSaveButton()
    {
        // Saving needs at least two points as well as unsaved changes.
        var enable = _session.IsDirty && _session.Count >= 2;
        SaveButton.IsEnabled = enable;
        SaveButton.Opacity = enable ? 1.0 : 0.5;
    }

    private void UpdateSubLabel()
    {
        // Once edited, the count is shown against the original count.
        SubLabel.Text = _session.IsDirty
            ? L.F("track.edit.points_of", _session.Count, _session.OriginalCount)
            : L.F("track.points", _session.Count);
    }

    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        // Re-enables Save from IsDirty alone, without the two-point check in UpdateSaveButton.
        SaveButton.IsEnabled = !busy && _session.IsDirty;
        CancelButton.IsEnabled = !busy;
    }
}
