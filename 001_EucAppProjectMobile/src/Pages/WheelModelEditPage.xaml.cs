/*
 * Edits one wheel model. The constructor copies the detail DTO into the entry fields, a list of
 * spec rows bound to SpecsHost, and a photo list that is drawn into a gallery box built in code.
 * Save first validates the name and year, then sends three requests in order: model fields, specs,
 * and photos (only if the photos changed). If any request fails, an alert is shown and the page
 * stays open. Delete needs a confirmation dialog and the model name typed back. The _saving flag
 * together with SetBusy keeps saves and deletes from running at the same time.
 */
using System.Collections.ObjectModel;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

public partial class WheelModelEditPage : ContentPage
{
    /// <summary>
    /// Picking a label in the add-spec sheet adds a row with this key and unit, and the key is also
    /// used to block duplicates. An empty unit is sent as null on save.
    /// </summary>
    private static readonly (string Label, string Key, string Unit)[] Presets =
    [
        ("Макс. скорость", "max_speed_kmh", "км/ч"),
        ("Запас хода", "range_km", "км"),
        ("Мощность мотора", "motor_power_w", "Вт"),
        ("Пиковая мощность", "motor_power_peak_w", "Вт"),
        ("Батарея", "battery_wh", "Вт·ч"),
        ("Напряжение", "voltage_v", "В"),
        ("Колесо", "wheel_size_in", "″"),
        ("Вес", "weight_kg", "кг"),
        ("Макс. нагрузка", "max_load_kg", "кг"),
        ("Подвеска", "suspension", ""),
        ("Влагозащита", "ip_rating", ""),
        ("Крутящий момент", "torque_nm", "Н·м"),
        ("Аккумуляторы", "battery_cells", ""),
        ("Шина", "tire", ""),
        ("Макс. уклон", "max_climb_deg", "°"),
        ("Зарядка", "charger", ""),
    ];

    private readonly ApiClient _api;
    private readonly Guid _modelId;
    private readonly string _origName;
    /// <summary>
    /// These rows are the items source of SpecsHost, and their order becomes the sort order sent on
    /// save.
    /// </summary>
    private readonly ObservableCollection<SpecEditRow> _rows = new();
    /// <summary>
    /// Set while a save or delete request runs; both handlers return at once when it is set, so a
    /// second tap cannot start an overlapping request.
    /// </summary>
    private bool _saving;

    // Галерея модели (до 12).
    private readonly List<WheelPhotoInput> _photos = [];
    /// <summary>
    /// Snapshot of the gallery as loaded, compared on save to skip the photo request when nothing
    /// changed. Each photo becomes Url|Caption|IsPrimary and the photos are joined with newlines,
    /// e.g. "a.jpg|Front|True\nb.jpg||False".
    /// </summary>
    private string _photosOrig = "";
    /// <summary>
    /// Built in code rather than XAML; the constructor places it in the page layout.
    /// </summary>
    private readonly VerticalStackLayout _galleryBox = new() { Spacing = 8, Margin = new Microsoft.Maui.Thickness(0, 8) };

    public WheelModelEditPage(ApiClient api, WheelModelDetailDto d)
    {
        InitializeComponent();
        _api = api;
        _modelId = d.Id;
        _origName = d.Name;

        TitleLabel.Text = d.Name;
        NameEntry.Text = d.Name;
        // The release date's year wins over ReleaseYear; when both are null the field is left
        // empty.
        YearEntry.Text = (d.ReleaseDate?.Year ?? d.ReleaseYear)?.ToString() ?? "";
        PhotoEntry.Text = d.PhotoUrl ?? "";
        SummaryEditor.Text = d.Summary ?? "";
        PublishedSwitch.IsToggled = d.IsPublished;
        foreach (var s in d.Specs)
            _rows.Add(new SpecEditRow { Key = s.SpecKey, Label = s.Label, Value = s.Value, Unit = s.Unit ?? "" });
        // Bound once; later adds and removes on the ObservableCollection update the layout by
        // themselves.
        BindableLayout.SetItemsSource(SpecsHost, _rows);
        UpdateNoSpecs();

        // Photos are kept in the order WheelGallery.Order returns, and that order is what gets
        // saved.
        foreach (var p in WheelGallery.Order(null, d.Photos))
            _photos.Add(new WheelPhotoInput(p.Url, p.Caption, p.IsPrimary));
        // Taken after loading, so an untouched gallery matches this string on save.
        _photosOrig = string.Join("\n", _photos.Select(p => p.Url + "|" + p.Caption + "|" + p.IsPrimary));
        // Inserts the gallery directly above SaveBigButton. If that button's parent is not a
        // Layout, the gallery is never shown.
        if (SaveBigButton.Parent is Layout gl) gl.Insert(gl.IndexOf(SaveBigButton), _galleryBox);
        BuildGallery();
    }

    // ---------------------------------------------------------------
    // Галерея (до 12 ссылок)
    // ---------------------------------------------------------------
    private void BuildGallery()
    {
        // The whole gallery is rebuilt from _photos every time. Each row button and AddPhotoAsync
        // call this after changing the list, so the screen follows the list.
        _galleryBox.Clear();
        _galleryBox.Add(new Label { Text = L.F("wheel.medit.gallery", _photos.Count, 12), FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = Controls.Ui.Ink });
        _galleryBox.Add(new Label { Text = L.T("wheel.medit.gallery_note"), FontSize = 12, TextColor = Controls.Ui.Muted, LineBreakMode = LineBreakMode.WordWrap });
        for (var n = 0; n < _photos.Count; n++)
        {
            // Copies the loop index so each button closure keeps its own row index instead of the
            // final value of n.
            var k = n;
            var p = _photos[k];
            var row = new Grid { ColumnSpacing = 6, ColumnDefinitions = { new ColumnDefinition(56), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) } };
            row.Add(new Image { Source = p.Url, Aspect = Aspect.AspectFit, HeightRequest = 56, WidthRequest = 56 }, 0, 0);
            row.Add(new Label { Text = (p.IsPrimary ? L.T("wheel.medit.primary") : "") + (string.IsNullOrWhiteSpace(p.Caption) ? L.T("wheel.medit.no_caption") : p.Caption), FontSize = 12, TextColor = Controls.Ui.Ink, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2, VerticalOptions = LayoutOptions.Center }, 1, 0);
            // Makes a row button whose click runs the action and then rebuilds the gallery. Its
            // accessibility description names the action and the 1-based photo number.
            Button B(string t, string what, Action act) { var b = new Button { Text = t, FontSize = 16, Padding = new Microsoft.Maui.Thickness(8, 0), HeightRequest = 40, BackgroundColor = Controls.Ui.SurfaceRaised, TextColor = Controls.Ui.Ink }; b.Clicked += (_, _) => { act(); BuildGallery(); }; SemanticProperties.SetDescription(b, L.F("wheel.medit.photo_n", what, k + 1)); return b; }
            // Marks only this photo as primary and clears the flag on every other one, replacing
            // each record via with.
            row.Add(B("★", L.T("wheel.medit.make_primary"), () => { for (var i = 0; i < _photos.Count; i++) _photos[i] = _photos[i] with { IsPrimary = i == k }; }), 2, 0);
            // Swaps the photo with the one above it; does nothing for the first photo.
            row.Add(B("↑", L.T("wheel.medit.up"), () => { if (k > 0) (_photos[k - 1], _photos[k]) = (_photos[k], _photos[k - 1]); }), 3, 0);
            // If the removed photo was primary, no photo stays primary, and save then falls back
            // to the PhotoEntry link.
            row.Add(B("✕", L.T("profile.avatar.remove"), () => _photos.RemoveAt(k)), 4, 0);
            _galleryBox.Add(row);
        }
        // The add button appears only while there are fewer than 12 photos.
        if (_photos.Count < 12)
        {
            var add = new Button { Text = L.T("wheel.medit.add_photo"), BackgroundColor = Controls.Ui.AccentChip, TextColor = Controls.Ui.AccentText };
            add.Clicked += async (_, _) => await AddPhotoAsync();
            _galleryBox.Add(add);
        }
    }

    private async Task AddPhotoAsync()
    {
        try
        {
            // A null result means the user cancelled; a max length of -1 means no length limit.
            var url = await DisplayPromptAsync(L.T("wheel.medit.link_title"), L.T("wheel.medit.link_q"), L.T("wheel.logs.next"), L.T("common.cancel"), null, -1, keyboard: Keyboard.Url, initialValue: "");
            if (url is null) return;
            url = url.Trim();
            // A link that fails WheelPhotoRules.UrlOk is reported and nothing is added.
            if (!WheelPhotoRules.UrlOk(url)) { await DisplayAlertAsync(L.T("wheel.medit.photo"), L.F("wheel.medit.url_bad", 500), L.T("common.ok_latin")); return; }
            // Duplicate links are detected ignoring case, e.g. "A.JPG" matches "a.jpg".
            if (_photos.Any(p => string.Equals(p.Url, url, StringComparison.OrdinalIgnoreCase))) { await DisplayAlertAsync(L.T("wheel.medit.photo"), L.T("wheel.medit.dup_photo"), L.T("common.ok_latin")); return; }
            // The caption is limited to 200 characters. Cancelling returns null, and the photo is
            // still added, just without a caption.
            var cap = await DisplayPromptAsync(L.T("wheel.medit.caption"), L.T("wheel.medit.caption_q"), L.T("wheel.tel.add"), L.T("wheel.medit.no_caption_btn"), null, 200);
            // A photo added to an empty gallery becomes primary.
            _photos.Add(new WheelPhotoInput(url, string.IsNullOrWhiteSpace(cap) ? null : cap.Trim(), _photos.Count == 0));
            BuildGallery();
        }
        catch (Exception ex) { AppLog.Warn("UI", $"галерея модели: добавить: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// The "no specs" label is visible only while there are no rows.
    /// </summary>
    private void UpdateNoSpecs() => NoSpecsLabel.IsVisible = _rows.Count == 0;

    private async void OnAddSpecClicked(object sender, EventArgs e)
    {
        // The same localized text is offered as an option and used to recognise that choice.
        var custom = L.T("wheel.medit.custom");
        var options = Presets.Select(p => p.Label).Append(custom).ToArray();
        var pick = await DisplayActionSheet(L.T("wheel.medit.add_spec"), L.T("common.cancel"), null!, options);
        // Dismissing the sheet can return null or the cancel text, and both stop here.
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        if (pick == custom)
        {
            // Custom rows get "custom_" plus the first 8 hex digits of a new Guid, e.g.
            // "custom_3f2a9c1b". Label and value start empty; rows left incomplete are dropped on
            // save.
            _rows.Add(new SpecEditRow { Key = "custom_" + Guid.NewGuid().ToString("N")[..8] });
            UpdateNoSpecs();
            return;
        }
        // Cancel and custom have returned above, so the pick is matched against the preset labels.
        var p = Presets.First(x => x.Label == pick);
        // Each preset key may appear only once.
        if (_rows.Any(r => r.Key == p.Key))
        {
            await DisplayAlert(L.T("wheel.medit.exists"), L.F("wheel.medit.spec_dup", p.Label), L.T("common.ok_latin"));
            return;
        }
        _rows.Add(new SpecEditRow { Key = p.Key, Label = p.Label, Unit = p.Unit });
        UpdateNoSpecs();
    }

    private void OnDeleteSpecClicked(object sender, EventArgs e)
    {
        // The button's BindingContext is the row it was rendered for by the bindable layout.
        if ((sender as BindableObject)?.BindingContext is SpecEditRow row)
        {
            _rows.Remove(row);
            UpdateNoSpecs();
        }
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (_saving) return;
        var name = (NameEntry.Text ?? "").Trim();
        if (name.Length == 0)
        {
            await DisplayAlert(L.T("wheel.medit.edit"), L.T("wheel.medit.need_name"), L.T("common.ok_latin"));
            return;
        }
        int? year = null;
        var yearText = (YearEntry.Text ?? "").Trim();
        if (yearText.Length > 0)
        {
            // The year must be an integer from 2000 to 2100 inclusive, so "1999" and "20x5" are
            // rejected. An empty field sends null.
            if (!int.TryParse(yearText, out var y) || y < 2000 || y > 2100)
            {
                await DisplayAlert(L.T("wheel.medit.edit"), L.T("wheel.medit.year_bad"), L.T("common.ok_latin"));
                return;
            }
            year = y;
        }
        // Busy state starts only after validation passed; the finally block clears it on every
        // exit, including the early returns below.
        _saving = true;
        SetBusy(true);
        try
        {
            // The link field is checked only when no gallery photo is primary, because only then
            // is it the value sent.
            if (!_photos.Any(p => p.IsPrimary) && !string.IsNullOrWhiteSpace(PhotoEntry.Text) && !WheelPhotoRules.UrlOk(PhotoEntry.Text))
            { await DisplayAlertAsync(L.T("wheel.medit.edit"), L.F("wheel.medit.main_bad", 500), L.T("common.ok_latin")); return; }

            // Главное фото берём из галереи, иначе из поля ссылки.
            var body = new WheelModelEditRequest(
                name,
                year,
                string.IsNullOrWhiteSpace(SummaryEditor.Text) ? null : SummaryEditor.Text.Trim(),
                _photos.FirstOrDefault(p => p.IsPrimary)?.Url ?? (string.IsNullOrWhiteSpace(PhotoEntry.Text) ? null : PhotoEntry.Text.Trim()),
                PublishedSwitch.IsToggled);
            // A null result means the model update failed.
            var ok = await _api.UpdateWheelModelAsync(_modelId, body);
            if (ok is null)
            {
                await DisplayAlert(L.T("wheel.medit.edit"), L.T("wheel.medit.save_failed"), L.T("common.ok_latin"));
                return;
            }

            // Characteristics are saved separately; an empty list is sent too.
            var specs = new List<WheelSpecInput>();
            // Rows missing a key, label or value are skipped, and sort counts only the kept rows:
            // rows A, blank, B get 0 and 1.
            var sort = 0;
            foreach (var row in _rows)
            {
                var specKey = (row.Key ?? "").Trim();
                var lbl = (row.Label ?? "").Trim();
                var val = (row.Value ?? "").Trim();
                if (specKey.Length == 0 || lbl.Length == 0 || val.Length == 0) continue;
                specs.Add(new WheelSpecInput(specKey, lbl, val,
                    string.IsNullOrWhiteSpace(row.Unit) ? null : row.Unit.Trim(), sort++));
            }
            var specsOk = await _api.SaveWheelSpecsAsync(_modelId, specs);
            if (specsOk is null)
            {
                await DisplayAlert(L.T("wheel.medit.edit"), L.T("wheel.medit.specs_failed"), L.T("common.ok_latin"));
                return;
            }

            // Specifications were saved above. Save gallery now; if this fails, keep
            // the page open because the user's captions and primary photo were not stored.
            var nowOrig = string.Join("\n", _photos.Select(p => p.Url + "|" + p.Caption + "|" + p.IsPrimary));
            // Because the snapshot is updated only after the photo save succeeds, a failed photo
            // save is retried on the next Save, and the model and specs are sent again with it.
            if (nowOrig != _photosOrig)
            {
                // The error text returned with the failure is included in the alert.
                var (photosBack, photosErr) = await _api.SaveWheelPhotosAsync(_modelId, _photos.ToList());
                if (photosBack is null)
                {
                    await DisplayAlertAsync(L.T("wheel.medit.edit"), L.F("wheel.medit.photos_failed", photosErr), L.T("common.ok_latin"));
                    return;
                }
                _photosOrig = nowOrig;
            }

            // The page closes only after every step has succeeded.
            await Navigation.PopAsync();
        }
        finally
        {
            _saving = false;
            SetBusy(false);
        }
    }

    private async void OnDeleteModelClicked(object sender, EventArgs e)
    {
        if (_saving) return;
        if (!await DisplayAlert(L.T("wheel.medit.del_q"),
                L.F("wheel.medit.del_msg", _origName), L.T("common.continue"), L.T("common.cancel"))) return;
        var typed = await DisplayPromptAsync(L.T("wheel.medit.confirm"), L.F("wheel.medit.type_name", _origName),
            L.T("common.delete"), L.T("common.cancel"));
        if (typed is null) return;
        // The typed text is trimmed and compared, ignoring case, with the name the page opened
        // with, not the edited name field.
        if (!string.Equals(typed.Trim(), _origName, StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(L.T("wheel.medit.deleting"), L.T("wheel.medit.no_match"), L.T("common.ok_latin"));
            return;
        }
        _saving = true;
        SetBusy(true);
        try
        {
            var ok = await _api.DeleteWheelModelAsync(_modelId);
            if (!ok)
            {
                await DisplayAlert(L.T("wheel.medit.deleting"), L.T("wheel.medit.del_failed"), L.T("common.ok_latin"));
                return;
            }
            // Leaves this page first; the check below then looks at the page that is now on top.
            await Navigation.PopAsync();
            // Вернуться к списку — страница выбора модели пришла раньше.
            if (Navigation.NavigationStack.LastOrDefault() is WheelModelPage)
                await Navigation.PopAsync();
        }
        finally
        {
            _saving = false;
            SetBusy(false);
        }
    }

    private async void OnBackClicked(object sender, EventArgs e) => await Navigation.PopAsync();

    /// <summary>
    /// Shows the spinner and disables the save, big save and delete buttons together.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Busy.IsVisible = busy;
        Busy.IsRunning = busy;
        SaveButton.IsEnabled = !busy;
        SaveBigButton.IsEnabled = !busy;
        DeleteButton.IsEnabled = !busy;
    }
}
