/*
 * Drives the view, voice and diagnostics controls of the settings page. The units and accent rows
 * are previews: a tap only rebuilds the row, and an apply button commits the pick. After
 * committing, the app reapplies language or theme, and if that replaced the Shell, a new
 * SettingsPage for the same part is pushed onto it. Toggle and slider handlers write straight to
 * settings stores but return early while _initializing is set, so values set from code are not
 * saved. Voice status follows SpeechStatus and VoiceOut.Health events, which are subscribed in
 * OnAppearing, removed in OnDisappearing and marshalled to the main thread.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;
using EucAppProject.Shared;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Map;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Pages;

public partial class SettingsPage : ContentPage
{
    /// <summary>Строит ряд «ед. изм.» (метр/имп./авто). Выбор — предпросмотр; применяется по кнопке.</summary>
    private void BuildUnitsRow()
    {
        // Each chip's tap only stores the key in _unitsPick and rebuilds this row, so nothing is
        // saved until OnApplyUnitsClicked.
        Chips.Fill(UnitsChips, UnitsRule.Choices, k => k == _unitsPick, k => L.T("settings.units." + k),
            L.T("settings.units.title"), k => { _unitsPick = k; BuildUnitsRow(); });
        // The note describes the system the pick resolves to; "auto" wraps that note, so with auto
        // resolving to Imperial the note_imperial text is passed into note_auto.
        var effective = L.UnitsFor(_unitsPick);
        var note = L.T(effective == UnitSystem.Imperial ? "settings.units.note_imperial" : "settings.units.note_metric");
        if (_unitsPick == "auto")
            note = L.F("settings.units.note_auto", note);
        // The pick is dirty when it differs from the committed choice, for example committed
        // "metric" and picked "imperial"; the note is then wrapped as pending and the apply button
        // shown.
        var dirty = _unitsPick != L.UnitsChoice;
        if (dirty) note = L.F("settings.units.pending", note);
        UnitsNoteLabel.Text = note;
        ApplyUnitsButton.IsVisible = dirty;
        // Re-enabled here because OnApplyUnitsClicked disables it while applying.
        ApplyUnitsButton.IsEnabled = true;
    }

    private async void OnApplyUnitsClicked(object? sender, EventArgs e)
    {
        // Disabled so a second tap cannot start another apply while this one awaits; the final
        // BuildUnitsRow enables it again.
        ApplyUnitsButton.IsEnabled = false;
        L.SetUnitsChoice(_unitsPick);
        AppLog.Info("LANG", $"единицы: {L.UnitsChoice}");

        try { await ApplyViewAsync("единицы", L.T("settings.units.title")); }
        catch (Exception ex) { AppLog.Warn("LANG", $"единицы не применились: {ex.GetType().Name}"); }
        // Rebuilding after the commit makes the pick equal L.UnitsChoice, so dirty is false and
        // the apply button hides; it is guarded separately so an apply failure still refreshes the
        // row.
        try { BuildUnitsRow(); } catch { }
    }

    private async Task ApplyViewAsync(string why, string title)
    {
        var app = App.Instance;
        // The Shell is captured before applying so a Shell replaced by the apply can be detected
        // afterwards.
        var shellBefore = Shell.Current;
        try
        {
            // now is false either when there is no App instance or when ApplyLanguageAsync reports
            // that it did not apply.
            var now = app != null && await app.ApplyLanguageAsync($"настройки, {why}");
            // If nothing was applied and a theme change is in progress, the user is told the
            // change is busy; an alert failure is ignored.
            if (!now && app != null && app.ThemeBusy() != null)
            {
                try { await PageDialogs.Host(this).DisplayAlertAsync(title, L.T("settings.lang.busy"), L.T("common.got_it")); }
                catch { }
            }
            if (now)
            {
                var shell = Shell.Current;
                // A new Shell means this page hangs off the discarded one, so settings are
                // reopened with the same _part on the new Shell's navigation.
                if (shell != null && shell != shellBefore)
                    try { await Nav.Push(shell.Navigation, new SettingsPage(_part)); }
                    catch (Exception e) { AppLog.Warn("NAV", $"{why}: настройки не открылись снова — {e.GetType().Name}"); }
                return;
            }
        }
        catch (Exception e)
        {
            // Exceptions from applying go to the app's failure handler, or are only logged when
            // there is no App instance.
            if (app != null) await app.LanguageFailedAsync(e, $"настройки, {why}");
            else AppLog.Warn("LANG", $"{why} не применился (настройки): {e.GetType().Name}");
        }
    }

    // ── Карта маршрута ──────────────────────────────────────────────────────

    private void OnMapFollowToggled(object? sender, ToggledEventArgs e)
    {
        // Ignored while the page is setting control values from code.
        if (_initializing) return;
        MapThemeStore.FollowAppTheme = e.Value;
    }

    // ── Цвет интерфейса ─────────────────────────────────────────────────────

    private void BuildAccentRow()
    {
        AccentRow.Children.Clear();
        // One round swatch per accent of the current palette, with the picked one outlined in ink
        // at thickness 3.
        foreach (var name in UiPaletteRule.Accents[UiTheme.P.Key])
        {
            var on = name.Key == _accentPick;
            var dot = new Border
            {
                WidthRequest = 44, HeightRequest = 44,
                BackgroundColor = Color.FromArgb(name.Accent),
                Stroke = new SolidColorBrush(on ? Ui.Ink : Colors.Transparent),
                StrokeThickness = on ? 3 : 0,
                StrokeShape = new RoundRectangle { CornerRadius = 22 },
            };
            // The accessibility description differs for the picked swatch, so screen readers
            // announce which one is selected.
            SemanticProperties.SetDescription(dot, L.F(on ? "settings.accent.dot_on" : "settings.accent.dot", name.Title));
            var key = name.Key;
            var tap = new TapGestureRecognizer();
            // A tap rebuilds both the accent row and the theme row, so both preview the picked
            // accent before it is applied.
            tap.Tapped += (_, _) => { _accentPick = key; BuildAccentRow(); BuildThemeRow(); };
            dot.GestureRecognizers.Add(tap);
            AccentRow.Children.Add(dot);
        }
        var current = UiThemeRule.Find(_accentPick);
        // Pending compares the pick with the active theme, not with the stored pick, so picking
        // the active accent again hides the apply button.
        var changed = current.Key != UiTheme.Current.Key;
        AccentNameLabel.Text = L.F(changed ? "settings.accent.pending" : "settings.accent.current", current.Title);
        ApplyAccentButton.IsVisible = changed;
        ApplyAccentButton.IsEnabled = true;
        // Цвет активного элемента палитры, а не текущего — кнопка красится сразу, не
        // дожидаясь применения
        ApplyAccentButton.BackgroundColor = Color.FromArgb(UiPaletteRule.Accent(UiTheme.P, current.Key).Accent);
    }

    private async void OnApplyAccentClicked(object? sender, EventArgs e)
    {
        ApplyAccentButton.IsEnabled = false;
        // The theme is committed before ApplyThemeAsync runs, so the apply and the log line both
        // use the new key.
        UiTheme.Set(_accentPick);
        AppLog.Info("UI", $"цвет интерфейса: {UiTheme.Current.Key}");
        var app = App.Instance;
        var shellBefore = Shell.Current;
        try
        {
            // When the theme applied and the Shell was replaced, settings are reopened on the new
            // Shell and the method returns whether or not the push succeeds. In all other cases it
            // falls through to rebuild the row and confirm.
            if (app != null && await app.ApplyThemeAsync("цвет интерфейса"))
            {
                var shell = Shell.Current;
                if (shell != null && shell != shellBefore)
                    try { await Nav.Push(shell.Navigation, new SettingsPage(_part)); return; }
                    catch (Exception pe) { AppLog.Warn("NAV", $"цвет интерфейса: настройки не открылись снова — {pe.GetType().Name}"); return; }
            }
        }
        catch (Exception ap)
        {
            if (app != null) await app.ThemeFailedAsync(ap, "цвет интерфейса");
            else AppLog.Warn("UI", $"цвет интерфейса не применился (настройки): {ap.GetType().Name}");
        }
        // The rebuild makes the pick equal the current theme, which hides and re-enables the apply
        // button.
        BuildAccentRow();
        try
        {
            await PageDialogs.Host(this).DisplayAlertAsync(L.T("settings.accent.title"), L.T("settings.accent.applied"), L.T("common.got_it"));
        }
        catch { }
    }

    // ── Масштаб шрифта ──────────────────────────────────────────────────────

    private async void OnApplyScaleClicked(object? sender, EventArgs e)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// When a drag ends, the slider is snapped back to the stored scale; the _initializing guard
    /// keeps value-changed handlers from treating this as a user change.
    /// </summary>
    private void OnScaleDragCompleted(object? sender, EventArgs e)
    {
        _initializing = true;
        ScaleSlider.Value = FontSizes.Scale;
        _initializing = false;
    }

    private static bool ScaleFailed() => false;

    /// <summary>
    /// The sample size comes from the base size stored under the resource key, combined with the
    /// phone factor and the chosen scale.
    /// </summary>
    private static double SampleFontSize(string key, double phone, double chosen)
        => TextScaleRule.SampleSize(FontSizes.Base(key), phone, chosen);

    /// <summary>Усиление шрифта телефона — на WinUI его нет: шрифт у системы, не у приложения.</summary>
    private static double PhoneFontScale() => 1;

    /// <summary>Масштаб, применённый к сейчас открытым страницам (запечён в Resources).</summary>
    private static double AppliedScale() => FontSizes.Scale;

    private void UpdatePercentLabel()
    {
        var chosen = FontSizes.Scale;
        var phone = PhoneFontScale();
        PercentLabel.Text = $"{TextScaleRule.Percent(chosen)}%";
        var failed = ScaleFailed();
        ScaleInfoLabel.Text = TextScaleRule.InfoDesktop;
        // Each preview label is sized from its own font resource key, so the previews show title,
        // body and subtitle at the chosen scale.
        foreach (var (sample, key) in new[] { (SampleTitle, "FsTitle"), (SampleBody, "FsBody"), (SampleSub, "FsSub") })
        {
            sample.FontAutoScalingEnabled = true;
            sample.FontSize = SampleFontSize(key, phone, chosen);
        }
        // The apply hint and the apply button share one visibility flag.
        var apply = !failed && TextScaleRule.NeedsApply(false, phone, AppliedScale(), chosen);
        ApplyHint.IsVisible = ApplyScaleButton.IsVisible = apply;
        ApplyScaleButton.IsEnabled = true;
    }

    private void OnMapTextScaleChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.MapTextScale = e.NewValue;   // публикует Changed — карта ставит шрифт тут же
        UpdateMapTextPercentLabel();
    }

    // ── Озвучка маневров (закладка «Озвучка», часть «Всё») ──────────────────

    private void OnResetMapTextClicked(object? sender, EventArgs e)
    {
        _initializing = true;                         // не сбросить «RecordingSettings» второй раз
        MapTextScaleSlider.Value = 1;
        _initializing = false;
        // The store is written once directly, because the slider change above was suppressed by
        // _initializing.
        RecordingSettings.MapTextScale = 1;
        UpdateMapTextPercentLabel();
    }

    private void OnVoiceVolumeChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // The slider value is rounded to a whole percent, for example 72.6 becomes 73.
        VoiceSettings.VolumePercent = (int)Math.Round(e.NewValue);
        UpdateVoiceLabels();
    }

    private void OnVoiceDuckChanged(object? sender, EventArgs e)
    {
        if (_initializing) return;
        var i = VoiceDuckPicker.SelectedIndex;
        // An index outside the mode list, such as -1 when nothing is selected, leaves the setting
        // unchanged.
        if (i < 0 || i >= VoiceAudioRule.All.Length) return;
        VoiceSettings.Duck = VoiceAudioRule.All[i];
        UpdateVoiceLabels();
    }

    /// <summary>Ряд «Проверка».</summary>
    private void OnVoiceTestClicked(object? sender, EventArgs e)
    {
        // A forced recheck is requested before the test phrase is spoken; any failure of the
        // request is ignored.
        try { SpeechStatus.RequestRecheck(true); } catch { }
        VoiceOut.Speak("SET", L.T("voice.sett.test"));

        // The verdict is computed off the UI thread, and the labels are then updated on the main
        // thread.
        _ = Task.Run(async () =>
        {
            var verdict = await VoiceCheck.DescribeAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                VoiceSupportLabel.Text = verdict;
                VoiceSupportLabel.IsVisible = verdict.Length > 0;
                // Remembered so that ShowNoVoice can still offer the TTS button when a missing
                // engine or missing Russian voice leaves its own text empty.
                _verdictNeedsTts = verdict == VoiceCheckRule.NoEngine || verdict == VoiceCheckRule.NoRussian;
                ShowNoVoice();
            });
        });
    }

    private void ShowNoVoice()
    {
        // Speech status is queried only on Android; elsewhere both flags stay false, the text is
        // empty and the button is hidden.
        var android = OperatingSystem.IsAndroid();
        var noTts = false;
        var down = false;
        if (android)
        {
            try { noTts = SpeechStatus.NoMessageVoice(SpeechStatus.MessageEngine); }
            catch { }
            try { down = SpeechStatus.NoAppVoice(SpeechStatus.MessageEngine, VoiceOut.Health.Down); }
            catch { }
        }

        // A missing message voice takes precedence over a voice that is down; with neither, the
        // label is cleared.
        var text = noTts ? VoiceProblemText.PageNoVoice(L.T("settings.voice.test"))
                 : down ? VoiceProblemText.PageVoiceDown
                 : "";
        // The text is assigned only when it changes, which avoids needless relayout on repeated
        // status events.
        if (NoVoiceLabel.Text != text) NoVoiceLabel.Text = text;
        NoVoiceLabel.IsVisible = text.Length > 0;
        NoVoiceButton.IsVisible = android && (text.Length > 0 || _verdictNeedsTts);
    }

    /// <summary>
    /// Status events may arrive off the UI thread, so the refresh is posted to the main thread and
    /// its exceptions are swallowed.
    /// </summary>
    private void OnSpeechChanged() => MainThread.BeginInvokeOnMainThread(() => { try { ShowNoVoice(); } catch { } });

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // These subscriptions are paired with removals in OnDisappearing, so a page that is not
        // shown stops reacting to status changes.
        SpeechStatus.Changed     += OnSpeechChanged;
        VoiceOut.Health.Changed  += OnSpeechChanged;
        try { SpeechStatus.RequestRecheck(false); } catch { }
        ShowNoVoice();
        // The language card refreshes only when it is visible; the call is not awaited.
        if (LangCard.IsVisible) RefreshLangAsync();
    }

    protected override void OnDisappearing()
    {
        SpeechStatus.Changed     -= OnSpeechChanged;
        VoiceOut.Health.Changed  -= OnSpeechChanged;
        base.OnDisappearing();
    }

    private void OnTtsSettingsClicked(object? sender, EventArgs e)
        => SpeechStatus.SettingsOpened();

    private void UpdateVoiceLabels()
    {
        VoiceVolumeLabel.Text = $"{VoiceSettings.VolumePercent}%";
        VoiceDuckHint.Text = VoiceAudioRule.Human(VoiceSettings.Duck);
        // Focus counts as fine when ducking is off; because IsFocusSupported returns false, any
        // other duck mode shows the no_focus note.
        var focus = VoiceSettings.Duck == VoiceDuckMode.None || IsFocusSupported();
        VoiceSupportLabel.IsVisible = !focus;
        VoiceSupportLabel.Text = focus ? "" : L.T("settings.voice.no_focus");
    }

    private static bool IsFocusSupported()
    {
        return false;
    }

    // ── Прочее (журнал карты / аварии / диагностики + правила Android) ───────

    private void UpdateMapTextPercentLabel() =>
        MapTextPercentLabel.Text = $"{(int)Math.Round(RecordingSettings.MapTextScale * 100)}%";

    private void OnMapDebugToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        RecordingSettings.MapDebugLog = e.Value;                   // при входе — не запись, только при смене
        // The diagnostic log is switched along with the stored flag.
        DiagLog.SetEnabled(e.Value);
    }

    private void OnNotifyWaitToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        NotifyWaitSettings.Enabled = e.Value;
    }

    private void OnTintUncheckedToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        ChatSettings.TintUnchecked = e.Value;
    }

    private async void OnClearLogClicked(object? sender, EventArgs e)
    {
        // Clearing needs explicit confirmation; cancel leaves the log untouched.
        if (!await PageDialogs.Host(this).DisplayAlert(L.T("settings.diag.clear"), L.T("settings.diag.clear_ask"),
                L.T("settings.diag.clear_yes"), L.T("common.cancel")))
            return;
        DiagLog.Clear();
        await PageDialogs.Host(this).DisplayAlert(L.T("common.done"), L.T("settings.diag.cleared"), "OK");
    }

    // ── Выбор движка озвучки ─────────────────────────────────────────────────

    private IVoiceEngines Engines
        => (Microsoft.Maui.IPlatformApplication.Current?.Services?.GetService(typeof(IVoiceEngines))
            as IVoiceEngines) ?? new VoiceEnginesNoop();

    /// <summary>
    /// If listing engines fails, the button falls back to the system label.
    /// </summary>
    private void ShowVoiceEngine()
    {
        try
        {
            var list = Engines.List();
            VoiceEngineButton.Text = VoiceEngineLabel.For(VoiceSettings.Engine, list, Engines.DefaultPackage) + " ›";
        }
        catch { VoiceEngineButton.Text = VoiceEngineLabel.SystemLabel + " ›"; }
    }

    private async void OnVoiceEngineClicked(object? sender, EventArgs e)
    {
        // Each entry pairs an engine id (Item1) with its display name (Item2).
        var list = Engines.List();
        if (list.Count == 0)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("settings.voice.engine"), L.T("settings.voice.no_engines"), "OK");
            return;
        }
        // The system entry comes first, so the user can return to the default engine.
        var items = new List<string> { VoiceEngineLabel.SystemLabel };
        items.AddRange(list.Select(x => x.Item2));
        var pick = await PageDialogs.Host(this).DisplayActionSheet(L.T("settings.voice.engine_pick"), L.T("common.cancel"), null, items.ToArray());
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        // The system choice is stored as an empty string; any other pick is mapped back to the id
        // of the first engine with that display name.
        VoiceSettings.Engine = pick == VoiceEngineLabel.SystemLabel ? "" : list.First(x => x.Item2 == pick).Item1;
        ShowVoiceEngine();
        // A sample phrase is spoken so the new engine can be heard at once.
        VoiceOut.Speak("SET", L.T("voice.sett.engine_sample"));
    }

    /// <summary>Монитор уведомлений — монитор.</summary>
    private async void OnNotifyWatchClicked(object? sender, EventArgs e)
        => await Nav.OpenNotifyWatch(PageDialogs.Host(this).Navigation);

    private async void OnExportLogClicked(object? sender, EventArgs e)
    {
        // A false result from the export is reported as an empty log.
        if (!await DiagLog.ExportAsync())
            await PageDialogs.Host(this).DisplayAlert(L.T("settings.diag.empty_title"), L.T("settings.diag.empty"), "OK");
    }

    private async void OnShareModuleLogClicked(object? sender, EventArgs e)
    {
        var logs = DiagFileLog.ListLogs();
        if (logs.Length == 0)
        {
            await PageDialogs.Host(this).DisplayAlert(L.T("settings.diag.no_module_logs_title"), L.T("settings.diag.no_module_logs"), "OK");
            return;
        }
        // At most 12 logs are offered; with 20 logs, only the first 12 of the list appear.
        var top = logs.Length > 12 ? logs[..12] : logs;
        var names = new string[top.Length];
        for (int i = 0; i < top.Length; i++) names[i] = DiagFileLog.DescribeLog(top[i]);
        var pick = await PageDialogs.Host(this).DisplayActionSheet(L.T("settings.diag.pick_log"), L.T("common.cancel"), null, names);
        if (string.IsNullOrEmpty(pick) || pick == L.T("common.cancel")) return;
        // The picked description is mapped back to its log by position; if two descriptions are
        // equal, the first one wins.
        int idx = Array.IndexOf(names, pick);
        if (idx < 0) return;
        if (!await DiagFileLog.ShareAsync(top[idx]))
            await PageDialogs.Host(this).DisplayAlert(L.T("settings.diag.share_failed_title"), L.T("settings.diag.share_failed"), "OK");
    }

    /// <summary>
    /// Any part not listed falls back to the "all" title.
    /// </summary>
    public static string SettingsPartTitle(SettingsPart part) => part switch
    {
        SettingsPart.View => L.T("settings.part.view"),
        SettingsPart.Voice => L.T("settings.part.voice"),
        SettingsPart.Diagnostics => L.T("settings.part.diag"),
        _ => L.T("settings.part.all"),
    };

    private async void OnShareAppLogClicked(object? sender, EventArgs e)
    {
        try
        {
            // Flushed first so buffered entries reach the files before one is chosen to share.
            AppLog.Flush();
            var files = AppLog.Files();
            var host = PageDialogs.Host(this);
            if (files.Count == 0)
            {
                await host.DisplayAlert(L.T("settings.applog.title"), L.T("settings.applog.empty"), "OK");
                return;
            }
            // Only the last file in the list is shared.
            await Share.Default.RequestAsync(new ShareFileRequest
            {
                Title = L.T("settings.applog.share_title"),
                File = new ShareFile(files[files.Count - 1]),
            });
        }
        catch (Exception ex) { AppLog.Warn("SET", $"журнал: поделиться не вышло: {ex.GetType().Name}"); }
    }

    private async void OnGpsTestClicked(object? sender, EventArgs e)
    {
        try { await Nav.OpenGpsTest(PageDialogs.Host(this).Navigation); }
        catch (Exception ge) { AppLog.Warn("NAV", $"проверка GPS не открылась: {ge.GetType().Name}"); }
    }

    private async void OnBackClicked(object? sender, EventArgs e)
        => await Nav.Back(Navigation, this);

    /// <summary>
    /// The absolute route resets navigation to the main page.
    /// </summary>
    private async void OnMenuClicked(object? sender, EventArgs e)
        => await Shell.Current.GoToAsync("//main");

    private async void OnHintClicked(object? sender, EventArgs e)
    {
        // A button's non-empty ClassId serves as the hint key; buttons without one show nothing.
        if (sender is Button { ClassId: { Length: > 0 } key })
            await SettingsHints.ShowAsync(this, key);
    }
}
