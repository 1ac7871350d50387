/*
 * Shows the rides stored in the on-device track database as a sortable list and lets the user
 * open, create or import tracks. Reload reads every ride and its point counts from LocalTrackStore
 * and builds the full row set in _rawRows. RenderSorted then projects those rows into _items, the
 * collection the list is bound to, in the chosen order. Changing the sort only re-projects
 * _rawRows and does not touch the database. Creating a track or finishing an import calls Reload
 * again so the list picks up the new ride.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>Локальные треки (БД на устройстве, без сервера).</summary>
public partial class LocalTracksPage : ContentPage
{
    readonly LocalTrackStore _store;
    /// <summary>
    /// Bound once in the constructor, so it is cleared and refilled in place rather than replaced.
    /// </summary>
    readonly ObservableCollection<LocalTrackRow> _items = new();

    /// <summary>
    /// Preference key that keeps the chosen sort order between sessions.
    /// </summary>
    const string SortPrefKey = "tracks_sort_local";
    // Полный набор строк (с трека-цветом/точками) и его есть из БД; _items — сортированная проекция.
    private List<LocalTrackRow> _rawRows = new();
    /// <summary>
    /// Read from saved preferences when the page is created, with newest first as the default.
    /// </summary>
    private TrackSort.Option _sort = TrackSort.Load(SortPrefKey, TrackSort.Option.DateDesc);

    public LocalTracksPage(LocalTrackStore store)
    {
        InitializeComponent();
        _store = store;
        // Binds the list to _items, so every Clear and Add on _items redraws the list.
        BindableLayout.SetItemsSource(ListHost, _items);
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("tab.tracks"), () => Nav.GoToSection(Navigation)),
            (L.T("track.local.title"), null));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The list is rebuilt every time the page appears, including on return from a pushed page.
        await Reload();
    }

    async Task Reload()
    {
        // DB work must NOT block the UI thread — otherwise the spinner never animates
        // (it shares the same dispatcher) and the screen "hangs" with no feedback.
        SetBusy(true);
        // Clearing first means a failed load never leaves rows from an earlier load on screen.
        _items.Clear();
        EmptyLabel.IsVisible = false;
        SummaryLabel.Text = "";
        await Task.Yield(); // let the UI render the spinner before the DB queries queue up

        List<LocalRide> rides;
        try { rides = await _store.GetRidesAsync(); }
        catch (Exception) { rides = null; }

        // GetRidesAsync throwing is turned into null so it can be told apart from an empty list.
        if (rides == null)
        {
            // DB didn't open — say so instead of pretending there are no tracks.
            SetBusy(false);
            EmptyLabel.Text = L.T("track.local.open_failed");
            EmptyLabel.IsVisible = true;
            return;
        }

        Dictionary<string, (int total, int synced)> counts;
        // If the counts query fails, every ride falls back to a count of zero and shows the empty
        // status.
        try { counts = await _store.GetAllPointCountsAsync(); }
        catch { counts = new(); }

        // Сначала весь список в память (быстро), рендер — пачками: иначе несколько сотен
        // Border+Grid всплывают разом и экран «подвисает» без реакции.
        var rows = new List<LocalTrackRow>();
        int shown = 0;
        foreach (var r in rides)
        {
            // Rides whose LocalId is not a valid Guid are skipped, because the view page needs a
            // Guid.
            if (!Guid.TryParse(r.LocalId, out var id)) continue;
            // A ride missing from the dictionary gets the default tuple (0, 0).
            counts.TryGetValue(r.LocalId, out var c);
            bool has = !string.IsNullOrEmpty(r.ServerRideId);
            // Example: a server id with total 120 and synced 120 gives allSent; with synced 100 it
            // does not.
            bool allSent = has && c.total > 0 && c.synced >= c.total;
            // Checked in order: no points, then no server id, then fully sent. Otherwise the
            // status shows the unsent count, for example 120 minus 100 gives 20.
            string status = c.total == 0 ? L.T("track.local.st_empty")
                : !has ? L.T("track.local.st_local")
                : allSent ? L.T("track.local.st_synced")
                : L.F("track.local.st_unsent", c.total - c.synced);
            // The spine is the teal brush only when all points are sent and gold otherwise, with
            // gray if the app resource is missing.
            rows.Add(new LocalTrackRow
            {
                RideId = id,
                Title = string.IsNullOrWhiteSpace(r.Title) ? "Поездка" : r.Title,
                ShownTitle = string.IsNullOrWhiteSpace(r.Title) ? L.T("tab.tracks.ride_default") : r.Title,
                Subtitle = FormatDateLocal(r.StartedUtc) + " · " + status,
                PointsBadge = L.F("track.pts", c.total),
                PointsCount = c.total,
                SpineBrush = allSent
                    ? (Application.Current?.Resources.TryGetValue("BrushSpineTeal", out var t) == true && t is Brush tb ? tb : Brush.Gray)
                    : (Application.Current?.Resources.TryGetValue("BrushSpineGold", out var g) == true && g is Brush gb ? gb : Brush.Gray),
                HasServer = has,
                StartedUtc = r.StartedUtc, // сырое время начала поездки (UTC)
            });
            // Yields after every 8 rows so the spinner keeps animating while hundreds of rows are
            // built.
            if (++shown % 8 == 0) await Task.Yield();
        }
        // Holds the unsorted rows so that sorting again does not need a database query.
        _rawRows = rows;
        RenderSorted();
        SetBusy(false);
    }

    /// <summary>Проецирует _rawRows по выбранной сортировке в _items (пересобирает ObservableCollection).</summary>
    private void RenderSorted()
    {
        _items.Clear();
        foreach (var row in SortRows(_rawRows, _sort))
            _items.Add(row);
        // The empty label appears both for no rides at all and when every ride was skipped.
        EmptyLabel.IsVisible = _items.Count == 0;
        SummaryLabel.Text = _items.Count > 0 ? L.F("track.local.total", _items.Count) : "";
    }

    /// <summary>
    /// Name sorts use Title, which is the stored title or a fixed fallback, and they ignore case
    /// under the current culture.
    /// </summary>
    private static IEnumerable<LocalTrackRow> SortRows(List<LocalTrackRow> src, TrackSort.Option o) => o switch
    {
        TrackSort.Option.DateAsc    => src.OrderBy(r => r.StartedUtc),
        TrackSort.Option.PointsDesc => src.OrderByDescending(r => r.PointsCount),
        TrackSort.Option.PointsAsc  => src.OrderBy(r => r.PointsCount),
        TrackSort.Option.NameAsc    => src.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
        TrackSort.Option.NameDesc   => src.OrderByDescending(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
        _                           => src.OrderByDescending(r => r.StartedUtc), // Дата ↓ по умолчанию
    };

    private async void OnSortClicked(object sender, EventArgs e)
    {
        var opts = TrackSort.LocalOptions;
        var labels = opts.Select(TrackSort.Label).ToArray();
        var choice = await DisplayActionSheet(L.T("track.sort.title"), L.T("common.cancel"), null, labels);
        // Cancel or an unknown label matches no option, so the current sort is kept.
        if (!TrackSort.TryFromLabel(choice, opts, out var pick))
            return;
        _sort = pick;
        // Saved before rendering so the choice survives even if the page is left straight away.
        TrackSort.Save(SortPrefKey, pick);
        RenderSorted();
    }

    private async void OnTrackTapped(object sender, TappedEventArgs e)
    {
        // The row is taken from the tapped view's BindingContext, which the bindable layout sets
        // to the item.
        if ((sender as BindableObject)?.BindingContext is not LocalTrackRow row) return;
        await Nav.Push(Navigation, new LocalTrackViewPage(_store, row.RideId, row.Title));
    }

    private async void OnRefreshClicked(object sender, EventArgs e) => await Reload();

    /// <summary>Создать пустой локальный трек (точки дорисовать на карте).</summary>
    private async void OnNewTrackClicked(object sender, EventArgs e)
    {
        var name = await DisplayPromptAsync(L.T("track.new.title"), L.T("track.new.name"),
            L.T("track.new.create"), L.T("common.cancel"), placeholder: L.T("track.new.placeholder"),
            maxLength: 80, keyboard: Keyboard.Text, initialValue: "Новый трек");
        // DisplayPromptAsync returns null on cancel, while a blank entry still creates a track
        // with the default title.
        if (name == null) return; // отмена
        var title = string.IsNullOrWhiteSpace(name) ? "Новый трек" : name.Trim();
        var mapBase = ResolveMapBaseUrl();

        // The edit page starts with no points and writes its result through this sink into the
        // store under the given title.
        var sink = new NewLocalTrackTarget(_store, title);
        await Nav.Push(Navigation, new TrackEditPage(title, System.Array.Empty<EucAppProject.Shared.RidePointDto>(), sink, mapBase));
        // Runs after the pushed page's Nav.Push task completes, to show the new track.
        await Reload(); // вернулись — обновить список
    }

    /// <summary>Базовый URL API для связки с сервером (раздел «Сеть»); иначе продакшн по умолчанию.</summary>
    private static string ResolveMapBaseUrl()
    {
        string fallback = "https://tracks-server.example/api";
        try
        {
            // A non-blank ApiBaseUrl from RemoteConfig wins over the built-in default. A missing
            // service or config, or an exception, leads to the fallback.
            var u = IPlatformApplication.Current?.Services.GetService<RemoteConfig>()?.Current.ApiBaseUrl;
            if (!string.IsNullOrWhiteSpace(u)) return u!;
        }
        catch { /* нет конфига — fallback */ }
        return fallback;
    }

    /// <summary>Импорт GPX/KMZ с устройства → новый локальный трек.</summary>
    private async void OnImportClicked(object sender, EventArgs e)
    {
        FileResult file;
        try { file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = L.T("track.import.pick") }); }
        catch (Exception) { await DisplayAlert(L.T("track.import.title"), L.T("track.import.pick_failed"), L.T("common.ok")); return; }
        // PickAsync returns null when the user cancels the picker.
        if (file == null) return; // отмена

        SetBusy(true);
        try
        {
            string content;
            using (var stream = await file.OpenReadAsync())
            using (var reader = new StreamReader(stream)) content = await reader.ReadToEndAsync();

            var res = TrackImporter.Parse(content, file.FileName);
            // On a parse failure the importer's message is shown and nothing is written to the
            // store.
            if (!res.Ok) { SetBusy(false); await DisplayAlert(L.T("track.import.title"), res.Message, L.T("common.ok")); return; }

            var localId = Guid.NewGuid();
            // The ride start is the first point's timestamp, or the current time if the file has
            // no points.
            var startedUtc = res.Points.Count > 0 ? res.Points[0].TsUtc : DateTime.UtcNow;
            // The ride record is created first so that the points can be attached to it by its new
            // local id.
            await _store.EnsureLocalRideByLocalIdAsync(localId, res.Name, startedUtc);
            await _store.AddPointsByLocalIdAsync(localId, res.Points);
            SetBusy(false);
            // A non-empty message from a successful parse is added to the confirmation on its own
            // line.
            var note = string.IsNullOrWhiteSpace(res.Message) ? "" : "\n" + res.Message;
            await DisplayAlert(L.T("track.import.title"), L.F("track.import.done", res.Name, L.N("track.points.n", res.Points.Count)) + note, L.T("common.ok"));
            await Reload();
        }
        catch (Exception) { SetBusy(false); await DisplayAlert(L.T("track.import.title"), L.T("track.import.failed"), L.T("common.ok")); }
    }

    async void OnBackClicked(object sender, EventArgs e) => await Nav.GoToSection(Navigation);

    void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
    }

    /// <summary>В журнале UTC → показываем локальное время.</summary>
    private static string FormatDateLocal(DateTime utc)
    {
        // Unspecified or local kinds are relabelled as UTC without shifting, because the stored
        // times are UTC.
        var u = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var l = u.ToLocalTime();
        return l.ToString("dd.MM.yyyy HH:mm");
    }
}
