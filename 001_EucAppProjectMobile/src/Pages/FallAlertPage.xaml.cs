/*
 * Fall-alert settings page: it copies the saved FallAlertSettings into switches, sliders, chips
 * and editors, and each handler writes its changed control straight back to FallAlertSettings and
 * refreshes the text derived from it. The _initializing flag holds back the toggle and slider
 * handlers while LoadValues sets controls, because setting IsToggled or Value raises the same
 * events a user change does. RefreshMain recomputes the status card, the warning strip, the DM
 * recipient chips and the test subtitle from current settings and the number of reachable
 * recipients. It runs after loading, on every appearance and after toggles that change that
 * status. On appearing, recipient nicknames are fetched from the server in the background, and the
 * chips are rebuilt only if a name changed.
 */
using EucAppProject.Mobile.Services;
using EucAppProject.Mobile.Controls;
using EucAppProject.Shared;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public partial class FallAlertPage : ContentPage
{
    /// <summary>
    /// True only while LoadValues assigns controls, so the change events it triggers don't write
    /// the loaded or clamped values back to settings.
    /// </summary>
    bool _initializing;
    readonly ApiClient _api;
    /// <summary>
    /// Resolved from the app's service provider rather than injected, so it stays null when there
    /// is no provider or no ISmsSender is registered.
    /// </summary>
    readonly ISmsSender? _sms;
    /// <summary>
    /// Captured once at construction, so every slider conversion and label on this page uses the
    /// same unit system.
    /// </summary>
    readonly UnitSystem _units = L.Units;

    public FallAlertPage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        _sms = IPlatformApplication.Current?.Services?.GetService<ISmsSender>();
        // Must follow InitializeComponent, because LoadValues reads and writes the named XAML
        // controls.
        LoadValues();
    }

    void LoadValues()
    {
        _initializing = true;
        MasterSwitch.IsToggled = FallAlertSettings.MasterEnabled;
        LoudSoundSwitch.IsToggled = FallAlertSettings.LoudSound;

        // Minimum and Maximum are set before Value because Slider clamps Value to its range; with
        // the default 0..1 range a stored 6 g would become 1.
        ImpactSlider.Minimum = 2;
        ImpactSlider.Maximum = 12;
        ImpactSlider.Value = FallAlertSettings.ImpactThresholdG;
        ObserveSlider.Minimum = 3;
        ObserveSlider.Maximum = 90;
        ObserveSlider.Value = FallAlertSettings.ObserveWindowSeconds;
        ResumeSlider.Minimum = 3;
        ResumeSlider.Maximum = 20;
        // Speed sliders go through UnitSliders.Put, and the handlers turn the position back into
        // km/h with Store, so in miles mode the slider value is never read as km/h.
        UnitSliders.Put(ResumeSlider, SettingSliders.FallResume, FallAlertSettings.ResumeSpeedKmh, _units);
        MinRideSlider.Minimum = 0;
        MinRideSlider.Maximum = 25;
        UnitSliders.Put(MinRideSlider, SettingSliders.FallMinRide, FallAlertSettings.MinRideSpeedKmh, _units);
        TestModeSwitch.IsToggled = FallAlertSettings.TestMode;
        GyroSwitch.IsToggled = FallAlertSettings.UseGyroscope;

        DetectorSwitch.IsToggled = FallAlertSettings.DetectorEnabled;

        // Куда уходит «ЛС».
        DmSwitch.IsToggled = FallAlertSettings.DmEnabled;
        DmTextEditor.Text = FallAlertSettings.DmText;
        DmDetails.IsVisible = FallAlertSettings.DmEnabled;

        // Куда уходит группа.
        GroupsSwitch.IsToggled = FallAlertSettings.GroupsEnabled;
        GroupsTextEditor.Text = FallAlertSettings.GroupsText;
        GroupsDetails.IsVisible = FallAlertSettings.GroupsEnabled;
        UpdateGroupsListLabel();

        // Куда уходит «Рядом».
        NearbySwitch.IsToggled = FallAlertSettings.NearbyEnabled;
        // Куда уходит SMS.
        SmsSwitch.IsToggled = FallAlertSettings.SmsEnabled;
        SmsTextEditor.Text = FallAlertSettings.SmsText;
        SmsDetails.IsVisible = FallAlertSettings.SmsEnabled;
        RefreshSms();
        DmPlaceNote.Text = FallView.PlaceNote;
        // Cleared before BuildConfirmChips, whose chips save through their own tap callback
        // instead of a change event.
        _initializing = false;
        BuildConfirmChips();

        RefreshSensorLabels();
        RefreshMain();
    }

    void RefreshMain()
    {
        try
        {
            bool on = FallAlertSettings.MasterEnabled;
            // Number of recipients FallReach finds for the current sign-in state; zero is what
            // lets FallView report that nobody will get the alert.
            int ready = FallReach.All(FallReach.SignedIn(_api)).Count;
            bool detector = FallAlertSettings.DetectorEnabled;
            bool test = FallAlertSettings.TestMode;
            var (sub, tone) = FallView.Main(on, detector, test, ready);
            MainSub.Text = sub;
            (Color card, Color border, Color icon, Color title) = tone switch
            {
                FallTone.On => (Ui.OkTint, Ui.Ok.WithAlpha(0.35f), Ui.Ok.WithAlpha(0.25f), Ui.OkText),
                FallTone.Warn => (Ui.WarnTint, Ui.Amber.WithAlpha(0.35f), Ui.WarnTintDeep, Ui.AmberText),
                _ => (Ui.Surface, Ui.Edge, Ui.SurfaceRaised, Ui.Muted),
            };
            MainCard.BackgroundColor = card;
            MainCard.Stroke = new SolidColorBrush(border);
            MainIconHost.BackgroundColor = icon;
            // Reuses the existing icon and only recolours it, so repeated refreshes don't create a
            // new LineIcon each time.
            if (MainIconHost.Content is LineIcon li) li.SetColor(title);
            else MainIconHost.Content = new LineIcon("alert", title, 22, 1.8);
            // The rest of the page is drawn at half opacity while the master switch is off, but
            // stays usable.
            Rest.Opacity = on ? 1 : 0.5;
            // Плашка: включён, а получать некому — самая частая причина, почему тревогу не отправит.
            string? nobody = FallView.Nobody(on, detector, test, ready, FallAlertSettings.LoudSound);
            // The strip shows only when FallView.Nobody returns text; the label is emptied
            // otherwise.
            NobodyStrip.IsVisible = nobody != null;
            NobodyText.Text = nobody ?? "";
            BuildDmPeople();
            TestSub.Text = FallView.TestSub(test, FallAlertSettings.TriggerCount);
            RefreshFineSub();
        }
        catch (Exception ex) { AppLog.Warn("SET", "падение: карточка: " + ex.GetType().Name); }
    }

    void RefreshFineSub()
    {
        // A failure here leaves the previous subtitle in place without logging.
        try
        {
            SensorsFine.Sub = FallView.Sensors(FallAlertSettings.DetectorEnabled,
                FallAlertSettings.ImpactThresholdG, FallAlertSettings.ObserveWindowSeconds,
                FallAlertSettings.ResumeSpeedKmh, FallAlertSettings.MinRideSpeedKmh,
                FallAlertSettings.UseGyroscope);
        }
        catch { }
    }

    void BuildConfirmChips()
    {
        // The tap callback saves the chosen seconds, logs the choice and rebuilds all chips so the
        // selected chip follows the new value.
        Chips.Fill(ConfirmChips, FallView.ConfirmChips(FallAlertSettings.ConfirmSeconds),
            s => s == FallAlertSettings.ConfirmSeconds, FallView.ConfirmChip, L.T("fall_alert.confirm.title"), s =>
            {
                FallAlertSettings.ConfirmSeconds = s;
                AppLog.Info("SET", "падение: время на «я в порядке» — " + FallView.ConfirmChip(s));
                BuildConfirmChips();
            });
    }

    // Получатели «ЛС» и в конце — «+», щелчком по которому открывается список людей.
    // Перестраивается целиком каждый раз.
    void BuildDmPeople()
    {
        // Called from every RefreshMain, so the whole recipient row is recreated from the saved
        // recipients each time.
        DmPeople.Children.Clear();
        foreach (var r in FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients))
        {
            // Input-transparent so taps on the avatar or name reach the chip's tap handler.
            var main = new HorizontalStackLayout { Spacing = 6, InputTransparent = true };
            main.Add(new Border
            {
                WidthRequest = 24, HeightRequest = 24, StrokeThickness = 0, StrokeShape = Ui.Round(12),
                BackgroundColor = Ui.AccentChip, VerticalOptions = LayoutOptions.Center,
                Content = new Label { Text = TabPeopleView.Initial(r.Name), TextColor = Ui.AccentText,
                    FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center },
            });
            main.Add(new Label { Text = r.Name, TextColor = Ui.Body, FontSize = 14,
                VerticalOptions = LayoutOptions.Center });
            var chip = new Border
            {
                StrokeShape = Ui.Round(16), StrokeThickness = 1, Stroke = new SolidColorBrush(Ui.Edge),
                BackgroundColor = Ui.SurfaceDeep, Padding = new Thickness(6, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 8),
                Content = main,
            };
            // Every recipient chip and the "+" chip open the same PickDmAsync picker; there is no
            // per-chip remove action here.
            Ui.Tap(chip, PickDmAsync, "получатель ЛС");
            SemanticProperties.SetDescription(chip, r.Name);
            DmPeople.Children.Add(chip);
        }

        var add = new Border
        {
            StrokeShape = Ui.Round(16), StrokeThickness = 1, Stroke = new SolidColorBrush(Ui.Edge),
            BackgroundColor = Colors.Transparent, Padding = new Thickness(12, 6),
            Margin = new Thickness(0, 0, 8, 8),
            Content = new Label { Text = L.T("fall_alert.dm.add"), TextColor = Ui.AccentText,
                FontSize = 14, InputTransparent = true },
        };
        Ui.Tap(add, PickDmAsync, "добавить получателя ЛС");
        SemanticProperties.SetDescription(add, L.T("fall_alert.dm.add_a11y"));
        DmPeople.Children.Add(add);
    }

    void RefreshSensorLabels()
    {
        ImpactLabel.Text = $"{ImpactSlider.Value:0.0} g";
        ObserveLabel.Text = L.Unit(((int)ObserveSlider.Value).ToString(L.NumCulture), "unit.sec");
        // In miles mode the labels read the stored km/h; in km mode they take the slider position
        // directly.
        bool mi = _units == UnitSystem.Mi;
        double resume = mi ? FallAlertSettings.ResumeSpeedKmh : ResumeSlider.Value;
        double minRide = mi ? FallAlertSettings.MinRideSpeedKmh : MinRideSlider.Value;
        ResumeLabel.Text = SettingLabels.FallKmh(resume, null);
        // Anything below 0.5 km/h reads as off; for example a slider at 0 shows the "off" text
        // instead of a speed.
        MinRideLabel.Text = minRide < 0.5 ? L.T("common.off") : SettingLabels.FallKmh(minRide, null);
        RefreshFallStats();
    }

    async void OnBackClicked(object? sender, EventArgs e) => await Nav.Back(Navigation, this);

    // Подсказка блока (ключ лежит в ClassId кнопки).
    async void OnHintClicked(object? sender, EventArgs e)
    {
        if (sender is Button b && !string.IsNullOrEmpty(b.ClassId))
            await SettingsHints.ShowAsync(this, b.ClassId);
    }

    void OnMasterToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        FallAlertSettings.MasterEnabled = e.Value;
        RefreshMain();
    }

    void OnLoudSoundToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        FallAlertSettings.LoudSound = e.Value;
        RefreshMain();
    }

    void OnImpactChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        FallAlertSettings.ImpactThresholdG = e.NewValue;
        // Only this label and the sensor subtitle are updated, not the whole RefreshSensorLabels
        // pass with its stats refresh.
        ImpactLabel.Text = $"{e.NewValue:0.0} g";
        RefreshFineSub();
    }

    void OnObserveChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // The window is stored as a whole number of seconds; a position of 12.6 is saved and shown
        // as 13.
        FallAlertSettings.ObserveWindowSeconds = (int)Math.Round(e.NewValue);
        ObserveLabel.Text = L.Unit(((int)Math.Round(e.NewValue)).ToString(L.NumCulture), "unit.sec");
        RefreshFineSub();
    }

    void OnResumeChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        // Store turns the slider position into km/h for saving; in miles mode the label then uses
        // that stored value rather than the raw position.
        FallAlertSettings.ResumeSpeedKmh = SettingSliders.FallResume.Store(e.NewValue, _units);
        double resume = _units == UnitSystem.Mi ? FallAlertSettings.ResumeSpeedKmh : e.NewValue;
        ResumeLabel.Text = SettingLabels.FallKmh(resume, null);
        RefreshFineSub();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Stats, SMS state and the status card are recomputed each time the page shows, not only
        // once at construction.
        RefreshFallStats();
        RefreshSms();
        RefreshMain();
        // Started without awaiting; RefreshDmNamesAsync catches its own exceptions.
        _ = RefreshDmNamesAsync();
    }

    // Подтягиваем актуальный ник собеседника у каждого сохранённого получателя из списка бесед с сервера.
    async Task RefreshDmNamesAsync()
    {
        try
        {
            var saved = FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients);
            // With no saved recipients the server is not contacted at all.
            if (saved.Count == 0) return;
            var list = await _api.GetDmConversationsAsync();
            // A null conversation list leaves the saved names as they are.
            if (list == null) return;

            var names = list.Select(c => (c.OtherUserId, c.OtherNick));
            // Current nicknames are offered as (user id, nick) pairs; changed reports whether any
            // saved recipient got a new name.
            var refreshed = FallAlertSettings.RefreshNames(saved, names, out bool changed);
            if (!changed) return;

            FallAlertSettings.DmRecipients = FallAlertSettings.SerializeRecipients(refreshed);
            // The row is rebuilt on the main thread, and a failure during that rebuild is ignored.
            MainThread.BeginInvokeOnMainThread(() => { try { BuildDmPeople(); } catch { } });
        }
        catch { }
    }

    void OnMinRideChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_initializing) return;
        FallAlertSettings.MinRideSpeedKmh = SettingSliders.FallMinRide.Store(e.NewValue, _units);
        // Same 0.5 km/h off threshold as RefreshSensorLabels, but the label always uses the stored
        // km/h in either unit system.
        MinRideLabel.Text = FallAlertSettings.MinRideSpeedKmh < 0.5 ? L.T("common.off")
            : SettingLabels.FallKmh(FallAlertSettings.MinRideSpeedKmh, null);
        RefreshFineSub();
    }

    void OnTestModeToggled(object? sender, ToggledEventArgs e)
    {
        if (_initializing) return;
        FallAlertSettings.TestMode = e.Value;
        RefreshMain();
    }

    // Сброс счётчика срабатываний и последнего события.
    void OnResetFallStatsClicked(object? sender, EventArgs e)
    {
        // Not guarded by _initializing, since this runs only on a button click; RefreshMain
        // follows so the test subtitle shows the zeroed count.
        FallAlertSettings.TriggerCount = 0;
        FallAlertSettings.LastEvent = "";
        RefreshFallStats();
        RefreshMain();
    }
}
