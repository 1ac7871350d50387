/*
 * Builds a settings screen whose visible cards depend on the SettingsPart passed in, fills each
 * control from its settings store, and saves changes through event handlers. Theme and language
 * taps only change the pending picks _themePick and _langPick; each tap rebuilds its tile or chip
 * row, so the highlight, the note label and the Apply button follow the pick until Apply commits
 * it. The _initializing flag makes the scale handler ignore values the code sets itself. If
 * applying a theme replaces the Shell, a new SettingsPage for the same part is pushed onto the new
 * Shell's stack.
 */
using Microsoft.Maui.Controls.Shapes;
using EucAppProject.Shared;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

/// <summary>
/// Settings page. With <see cref="SettingsPart.All"/> it shows every card;
/// with a specific <see cref="SettingsPart"/> it shows only that part's cards.
/// </summary>
public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// True while the constructor or the reset sets slider values, so OnScaleChanged returns
    /// without calling FontSizes.SetScale.
    /// </summary>
    bool _initializing;
    /// <summary>
    /// These starting picks are replaced in the constructor by the stored choices before any row is
    /// built.
    /// </summary>
    string _themePick = "dark";
    string _langPick  = "ru";
    string _unitsPick = "auto";
    string _accentPick = "mint";
    /// <summary>
    /// Kept so OnApplyThemeClicked can reopen the page with the same cards after a Shell change.
    /// </summary>
    readonly SettingsPart _part;
    bool _verdictNeedsTts;

    public SettingsPage() : this(SettingsPart.All) {}

    public SettingsPage(SettingsPart part)
    {
        InitializeComponent();

        _part = part;
        var title = SettingsPartTitle(part);
        TitleLabel.Text = title;
        FontCard.IsVisible = MapTextCard.IsVisible = AccentCard.IsVisible =
            part == SettingsPart.All || part == SettingsPart.Appearance;
        // These cards copy AccentCard's visibility from the line above, so they show only for All
        // or Appearance.
        ThemeCard.IsVisible = UnitsCard.IsVisible = LangCard.IsVisible = AccentCard.IsVisible;
        VoiceCard.IsVisible = part == SettingsPart.All || part == SettingsPart.Voice;
        CommunityCard.IsVisible = NotifyWaitCard.IsVisible = part == SettingsPart.All;
        DiagCard.IsVisible = part == SettingsPart.All || part == SettingsPart.Diagnostics;
        // The first two crumbs navigate home and to the settings section; the last one shows this
        // page's title and has no action.
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("settings.title"), () => Nav.GoToSection(Navigation)),
            (title, null));

        // Set before the slider values below are assigned, so the change handlers do not write
        // them back to the stores.
        _initializing = true;

        // Диапазон масштаба: 80..160%.
        ScaleSlider.Minimum = 0.8;
        ScaleSlider.Maximum = 1.6;
        // Minimum and Maximum are set before Value because a MAUI Slider clamps Value to its
        // range; with the default 0..1 range, a stored scale of 1.2 would become 1.
        ScaleSlider.Value = FontSizes.Scale;

        // Тема: выбранная плитка запоминается, применяется — по «Применить».
        _themePick = UiTheme.Choice;
        BuildThemeRow();

        // Следует ли карта теме приложения.
        MapFollowSwitch.IsToggled = MapThemeStore.FollowAppTheme;

        // Язык и единицы: выбранное показывается в списке, действует — после «Применить».
        _langPick = L.Lang;
        _unitsPick = L.UnitsChoice;
        BuildLangRow();
        BuildUnitsRow();
        _accentPick = UiTheme.Current.Key;
        BuildAccentRow();

        // Масштаб текста карты — отдельный слайдер в том же диапазоне.
        MapTextScaleSlider.Minimum = 0.8;
        MapTextScaleSlider.Maximum = 1.6;
        MapTextScaleSlider.Value = RecordingSettings.MapTextScale;
        MapDebugSwitch.IsToggled = RecordingSettings.MapDebugLog;

        // Чек-лист чата: подсвечивать ли неотмеченные пункты (ChatSettings).
        TintUncheckedSwitch.IsToggled = ChatSettings.TintUnchecked;

        NotifyWaitSwitch.IsToggled = NotifyWaitSettings.Enabled;
        NotifyWaitCard.IsVisible = false;

        // Голос (VoiceSettings): громкость 10..100 %.
        VoiceVolumeSlider.Minimum = 10;
        VoiceVolumeSlider.Maximum = 100;
        VoiceVolumeSlider.Value = VoiceSettings.VolumePercent;
        ShowVoiceEngine();
        // Порядок пунктов — VoiceAudioRule.All.
        foreach (var duck in VoiceAudioRule.All) VoiceDuckPicker.Items.Add(VoiceAudioRule.Title(duck));
        // IndexOf returns -1 when the stored Duck value is not in VoiceAudioRule.All, and the next
        // line then falls back to the first item.
        VoiceDuckPicker.SelectedIndex = Array.IndexOf(VoiceAudioRule.All, VoiceSettings.Duck);
        if (VoiceDuckPicker.SelectedIndex < 0) VoiceDuckPicker.SelectedIndex = 0;

        // The labels are filled once after the flag is cleared, from the values the sliders now
        // hold.
        _initializing = false;
        UpdatePercentLabel();
        UpdateMapTextPercentLabel();
        UpdateVoiceLabels();
    }

    void OnScaleChanged(object sender, ValueChangedEventArgs e)
    {
        // Skips values the code sets itself, such as during construction or a reset.
        if (_initializing) return;
        FontSizes.SetScale(e.NewValue);
        UpdatePercentLabel();
    }

    void OnResetClicked(object sender, EventArgs e)
    {
        // The flag keeps OnScaleChanged from firing for this assignment, so the scale is applied
        // only once, by the explicit SetScale below.
        _initializing = true;
        ScaleSlider.Value = 1.0;
        _initializing = false;
        // Без своего SetScale слайдер встал бы на 100%, но сама величина оставалась
        // бы прежней — до перезапуска.
        FontSizes.SetScale(1.0);
        UpdatePercentLabel();
    }

    // -- Тема --------------------------------------------------------------

    void BuildThemeRow()
    {
        // The row is rebuilt on every tile tap and after Apply, so the old tiles are removed
        // first.
        ThemeRow.Children.Clear();
        var systemDark = UiTheme.SystemIsDark();
        var col = 0;
        // Each palette choice gets its own column in row 0; col counts up from 0 in the order of
        // UiPaletteRule.Choices.
        foreach (var (key, title) in UiPaletteRule.Choices)
            ThemeRow.Add(ThemeTile(key, title, key == _themePick), col++, 0);

        // Строка под плиткой называется по выбору, а не по текущей теме: пока
        // выбор не подтверждён, в ней одно, а на экране -- другое.
        var pickChanged = _themePick != UiTheme.Choice;
        ThemeNameLabel.Text = pickChanged ? UiThemeSwitchRule.PendingNote(_themePick)
                                          : UiThemeSwitchRule.ChoiceNote(_themePick, systemDark);
        // The Apply button shows only while the pick differs from the stored choice; it is
        // re-enabled here because OnApplyThemeClicked disables it.
        ApplyThemeButton.IsVisible = pickChanged;
        ApplyThemeButton.IsEnabled = true;
    }

    /// <summary>
    /// Образец палитры: фон, карточка и две полоски -- цвет текста палитры
    /// и акцент <paramref name="accentKey"/>.
    /// </summary>
    static View ThemeSample(UiPalette p, string accentKey)
    {
        // The accent bar's colour comes from UiPaletteRule.Accent for this palette and the accent
        // key.
        var a = UiPaletteRule.Accent(p, accentKey);
        // Две полоски: длинная — цвет текста палитры, короткая — выбранный акцент.
        var lines = new VerticalStackLayout {
            Spacing = 4, VerticalOptions = LayoutOptions.Center,
            Children = {
                new BoxView {
                    HeightRequest = 3, WidthRequest = 22, CornerRadius = 1.5,
                    HorizontalOptions = LayoutOptions.Start, Color = Color.FromArgb(p.Ink)
                },
                new BoxView {
                    HeightRequest = 3, WidthRequest = 14, CornerRadius = 1.5,
                    HorizontalOptions = LayoutOptions.Start, Color = Color.FromArgb(a.Accent)
                }
            }
        };
        var card = new Border {
            BackgroundColor = Color.FromArgb(p.Surface),
            Stroke = new SolidColorBrush(Color.FromArgb(p.Edge)), StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 5 },
            Padding = new Thickness(5, 6),
            Content = lines
        };
        // The outer grid shows the palette's page background as a 6-unit frame around the surface
        // card.
        return new Grid {
            BackgroundColor = Color.FromArgb(p.Bg),
            Padding = new Thickness(6),
            Children = { card }
        };
    }

    View ThemeTile(string key, string title, bool on)
    {
        // «Системная» — плитка из двух половин: тёмная и светлая.
        View sample;
        // The "system" tile puts the resolved dark and light palettes side by side. Other keys are
        // resolved directly, and every sample is tinted with the current accent pick.
        if (key == "system")
        {
            var halves = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) } };
            halves.Add(ThemeSample(UiPaletteRule.ForAccent(UiPaletteRule.Resolve("dark", true), _accentPick), _accentPick), 0, 0);
            halves.Add(ThemeSample(UiPaletteRule.ForAccent(UiPaletteRule.Resolve("light", true), _accentPick), _accentPick), 1, 0);
            sample = halves;
        }
        else
            sample = ThemeSample(UiPaletteRule.ForAccent(UiPaletteRule.Resolve(key, true), _accentPick), _accentPick);
        // A selected tile gets an accent-coloured stroke two units thick; the others get a
        // one-unit Edge stroke.
        var picture = new Border {
            HeightRequest = 52, Padding = 0, Content = sample,
            Stroke = new SolidColorBrush(on ? Ui.Accent : Ui.Edge),
            StrokeThickness = on ? 2 : 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 }
        };
        var label = new Label {
            Text = title,
            TextColor = on ? Ui.Ink : Ui.Muted,
            FontSize = 12, FontAttributes = on ? FontAttributes.Bold : FontAttributes.None,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2
        };
        var tile = new VerticalStackLayout { Spacing = 6, Children = { picture, label } };
        // Весь блок — одна цель нажатия, с описанием для экранного диктора
        // (выбрана ли плитка).
        SemanticProperties.SetDescription(tile,
            L.F(on ? "settings.theme.tile_on" : "settings.theme.tile", title));
        var tap = new TapGestureRecognizer();
        // A tap only stores the pick and rebuilds the whole row, which replaces this tile; nothing
        // is applied until Apply.
        tap.Tapped += (_, _) => { _themePick = key; BuildThemeRow(); };
        tile.GestureRecognizers.Add(tap);
        return tile;
    }

    async void OnApplyThemeClicked(object sender, EventArgs e)
    {
        // The button stays disabled until BuildThemeRow re-enables it at the end, or until the
        // rebuilt page replaces this one.
        ApplyThemeButton.IsEnabled = false;
        // The choice is stored before it is applied, so it is logged and kept even if applying
        // fails or is deferred.
        UiTheme.SetChoice(_themePick);
        AppLog.Info("UI", $"выбрана тема: {UiTheme.Choice}");
        var app = App.Instance;
        // Применение темы может сменить Shell — запоминается прежний.
        var shellBefore = Shell.Current;
        try
        {
            // now is true only when an App instance exists and ApplyThemeAsync reports that the
            // theme was applied.
            var now = app is not null && await app.ApplyThemeAsync("настройки");
            // When the theme was not applied and ThemeBusy returns a value, the user gets a busy
            // notice; if the alert cannot be shown, its failure is ignored.
            if (!now && app?.ThemeBusy() is not null)
            {
                try
                {
                    await this.Host().DisplayAlertAsync(
                        UiThemeSwitchRule.BusyTitle, UiThemeSwitchRule.BusyMessage, L.T("common.got_it"));
                }
                catch { /* окна уже нет */ }
            }
            // A Shell other than the one recorded before means the old page stack is gone, so this
            // page reopens on the new Shell. The return skips rebuilding the tiles on the old
            // page.
            if (now && Shell.Current is { } shell && shell != shellBefore)
            {
                // Shell сменился: настройки открываются заново на его стеке.
                try
                {
                    await Nav.Push(shell.Navigation, new SettingsPage(_part), false);
                    return;
                }
                catch (Exception ex)
                {
                    AppLog.Warn("NAV", $"тема: настройки не открылись снова — {ex.GetType().Name}");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            // Failures go to the App's ThemeFailedAsync handler when there is an App instance;
            // otherwise only the exception type is logged.
            if (app is not null) await app.ThemeFailedAsync(ex, "настройки");
            else AppLog.Warn("UI", $"тема не применилась (настройки): {ex.GetType().Name}");
        }
        // Перестроить плитки в новой теме.
        try { BuildThemeRow(); } catch { }
    }

    // -- Язык и единицы --------------------------------------------------

    static List<(string, string)> LangChoices() =>
        LangSyncRule.Choices(LangSync.CachedIndex(), L.DownloadedNames(), L.BuiltInNames());

    /// <summary>Язык его собственным именем из списка выбора; нет в списке — код.</summary>
    static string NativeName(string code) =>
        LangChoices().FirstOrDefault(x => x.Item1 == code).Item2 ?? code;

    /// <summary>Скачать выбранный язык сразу, если его нет на телефоне и он есть в индексе: к
    /// «Применить» файл уже может лежать на месте.</summary>
    static void StartLangFetch(string code)
    {
        // A language already on the phone needs no download. A code missing from the cached index
        // is skipped, and the download task is not awaited, so its result is ignored here.
        if (L.Available().Contains(code)) return;
        var file = LangSync.CachedIndex().FirstOrDefault(x => x.Code == code);
        if (file is not null) _ = LangSync.DownloadAsync(file);
    }

    void BuildLangRow()
    {
        var list = LangChoices();
        // The chips use the language codes as ids and NativeName as their labels. A tap stores the
        // pick, starts a background download and rebuilds the row.
        Chips.Fill(LangChips, list.Select(x => x.Item1),
            id => id == _langPick, NativeName,
            L.T("settings.lang.title"),
            id => { _langPick = id; StartLangFetch(id); BuildLangRow(); });
        // The note names the pending language while the pick differs from L.Lang, and the current
        // one otherwise; the Apply button shows only in the pending case.
        var pickChanged = _langPick != L.Lang;
        LangNoteLabel.Text = pickChanged
            ? L.F("settings.lang.pending", NativeName(_langPick))
            : L.F("settings.lang.current", NativeName(L.Lang));
        ApplyLangButton.IsVisible = pickChanged;
        ApplyLangButton.IsEnabled = true;
    }

    /// <summary>Обновляет индекс языков и, если загрузка не идёт, перестраивает
    /// список языков.</summary>
    async Task RefreshLangAsync()
    {
        // Index refresh errors are swallowed, so the row is still rebuilt from whatever index is
        // cached.
        try { await LangSync.RunAsync("выбор языка", true); } catch { }
        // The rebuild runs on the main thread and is skipped while LangBusy spins, so an apply in
        // progress keeps its downloading note.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try { if (!LangBusy.IsRunning) BuildLangRow(); } catch { }
        });
    }

    async void OnApplyLangClicked(object sender, EventArgs e)
    {
        ApplyLangButton.IsEnabled = false;
        // The pick is copied so that chip taps during the download do not change which language is
        // applied.
        var pick = _langPick;
        try
        {
            // Языка нет на телефоне — сначала скачать его.
            if (!L.Available().Contains(pick))
            {
                var file = LangSync.CachedIndex().FirstOrDefault(x => x.Code == pick);
                var name = file?.Name ?? pick;
                LangBusy.IsVisible = true; LangBusy.IsRunning = true;
                LangNoteLabel.Text = L.F("settings.lang.downloading", name);
                // ok is false when the code is not in the cached index or the download fails; the
                // choice is then left unchanged and the button is re-enabled.
                var ok = file is not null && await LangSync.DownloadAsync(file);
                LangBusy.IsVisible = false; LangBusy.IsRunning = false;
                if (!ok)
                {
                    LangNoteLabel.Text = L.F("settings.lang.download_failed", name);
                    ApplyLangButton.IsEnabled = true;
                    return;
                }
            }
            // The choice is set only after the language file is known to be on the phone.
            L.SetChoice(pick);
            AppLog.Info("LANG", $"выбран язык: {pick}");
            await ApplyViewAsync("язык", L.T("settings.lang.title"));
        }
        catch (Exception ex) { AppLog.Warn("LANG", $"язык не применился: {ex.GetType().Name}"); }
        // The row is rebuilt even after an exception, so the note and the Apply button match
        // L.Lang.
        try { BuildLangRow(); } catch { }
    }
}
