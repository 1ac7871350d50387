/*
 * Shows the live stones from ArtifactWatch as markers on the map engine and opens a card when one
 * is tapped. The constructor hooks the engine's ArtifactTapped event and calls Appear. Appear
 * subscribes to the watch's Changed event and redraws, and Disappear unsubscribes. Each change is
 * posted to the main thread as a full redraw. A tap builds an ArtifactCardPage and may give it a
 * follow action, which closes the card, starts following through RiderFollow and reports the
 * result through the status callback.
 */
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Слой «Камни» на карте: живые артефакты из <see cref="ArtifactWatch"/> метками (пока слой включён
/// в <see cref="MapLayerPrefs"/>); тап по камню — его карточка с кнопкой «Ехать к нему».
/// </summary>
public sealed class ArtifactMapLayer
{
    private readonly IMapEngine _map;
    private readonly Page _page;
    private readonly Func<RiderFollow> _follow;
    private readonly Func<RiderFollow?> _current;
    private readonly Action<string> _status;
    private ArtifactWatch? _watch;

    public ArtifactMapLayer(IMapEngine map, Page page, Func<RiderFollow> follow, Func<RiderFollow?> current, Action<string> status)
    {
        _map = map; _page = page; _follow = follow; _current = current; _status = status;
        _map.ArtifactTapped += OnTapped;
        Appear();
    }

    /// <summary>
    /// The watch is resolved from the app's services on first use and cached once found. While the
    /// container has none, every access tries again.
    /// </summary>
    private ArtifactWatch? Watch => _watch ??= IPlatformApplication.Current?.Services.GetService<ArtifactWatch>();

    /// <summary>Страница на экране: следить за камнями и нарисовать их.</summary>
    public void Appear()
    {
        // Removing before adding leaves exactly one subscription, even though Appear runs both
        // from the constructor and again when the page reappears.
        if (Watch is { } w) { w.Changed -= OnChanged; w.Changed += OnChanged; }
        Redraw();
    }

    public void Disappear()
    {
        // Reads the cached field, not Watch, so leaving the page never resolves the service. If
        // the watch was never found, there is nothing to unsubscribe.
        if (_watch is { } w) w.Changed -= OnChanged;
    }

    /// <summary>
    /// Changed may fire on any thread, so the redraw is posted to the main thread.
    /// </summary>
    private void OnChanged() => MainThread.BeginInvokeOnMainThread(Redraw);

    /// <summary>Перерисовать камни; слой выключен — убрать их.</summary>
    public void Redraw()
    {
        try
        {
            var w = Watch;
            // An empty list with false clears the markers both when there is no watch and when the
            // stones layer is off.
            if (w is null || !MapLayerPrefs.Stones()) { _map.SetArtifacts(Array.Empty<ArtifactMarker>(), false); return; }
            var now = DateTime.UtcNow;
            // Each marker carries its remaining life share and is flagged when its Id equals the
            // watch's NearId.
            var items = w.Live.Select(a => new ArtifactMarker(a.Id, a.Level, new GeoPoint(a.Lat, a.Lon),
                LeftShare(a, now), a.Id == w.NearId)).ToList();
            _map.SetArtifacts(items, true);
        }
        catch (Exception ex) { AppLog.Info("STONE", "слой камней не нарисован: " + ex.GetType().Name); }
    }

    /// <summary>Доля жизни камня, что осталась: 1 — только появился, 0 — истёк.</summary>
    public static double LeftShare(ArtifactDto a, DateTime nowUtc)
    {
        var life = (a.ExpiresAt - a.SpawnedAt).TotalSeconds;
        // Example: spawned 10:00, expires 10:10, so life is 600 s. At 10:04, 360 s are left,
        // giving 0.6. After expiry the ratio goes negative and clamps to 0. A zero or negative
        // life gives 0.
        return life <= 0 ? 0 : Math.Clamp((a.ExpiresAt - nowUtc).TotalSeconds / life, 0, 1);
    }

    /// <summary>
    /// This is an async void event handler, so every failure inside is caught and logged here.
    /// </summary>
    private async void OnTapped(object? sender, ArtifactTappedEventArgs e)
    {
        try
        {
            var w = Watch;
            // The stone may have left Live by the time it is tapped. The card then gets the
            // current time as its expiry, and the distance is null when there is no watch.
            var a = w?.Live.FirstOrDefault(x => x.Id == e.Id);
            var card = new ArtifactCardPage(e.Level, a?.ExpiresAt ?? DateTime.UtcNow, w?.DistanceTo(e.Point.Lat, e.Point.Lon));
            // Already riding to this stone — the card has no follow button.
            if (w is not null && _current()?.ArtifactId != e.Id)
                card.OnFollow = async () =>
                {
                    // The card is modal on this page and is closed first. A failure to close is
                    // ignored so the follow still starts.
                    try { await _page.Navigation.PopModalAsync(); } catch { }
                    var name = L.T(ArtifactRules.Of(e.Level).Name);
                    await _follow().StartArtifactAsync(e.Id, name, e.Point, w.StateOf);
                    _status(L.F("stone.follow.started", name));
                };
            await _page.Navigation.PushModalAsync(card);
        }
        catch (Exception ex) { AppLog.Info("STONE", "карточка камня не открылась: " + ex.GetType().Name); }
    }
}
