/*
 * Builds the navigation settings page's visual tree in code rather than markup.
 * InitializeComponent creates each named control, registers it in the page's name scope and stores
 * it in a field. It then nests the GPS alarm card, the fine-tune section and a hidden vendor
 * autostart card in a scroll view beneath a breadcrumb bar and a header row. Colours, styles and
 * font sizes come from application resources looked up by key, and visible text comes from
 * localisation keys. Small factory methods produce the repeated label, button, switch, slider and
 * row shapes, attaching the page's event handlers as each control is made.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
namespace EucAppProject.Mobile.Pages;

public partial class NavigationSettingsPage : ContentPage
{
    /// <summary>
    /// These fields stay null until InitializeComponent assigns them, so nothing may read them
    /// before it runs.
    /// </summary>
    private BreadcrumbBar Crumbs = null!;
    private Switch GpsAlarmSwitch = null!;
    private FlexLayout HbMetersChips = null!;
    private FlexLayout HbMinutesChips = null!;
    private FineTune Fine = null!;
    private Label GpsAlarmSilenceLabel = null!;
    private Slider GpsAlarmSilenceSlider = null!;
    private Label GpsAlarmAccLabel = null!;
    private Slider GpsAlarmAccSlider = null!;
    private Label GpsIntervalLabel = null!;
    private Slider GpsIntervalSlider = null!;
    private Switch AllSourcesSwitch = null!;
    private Switch WakeLockSwitch = null!;
    private Switch KeepScreenSwitch = null!;
    private Switch FileLogSwitch = null!;
    private Label BatteryStatusLabel = null!;
    private Border VendorAutostartCard = null!;
    private Button VendorAutostartButton = null!;

    /// <summary>
    /// An existing name scope on the page is reused, so controls registered here join any names it
    /// already holds.
    /// </summary>
    private void InitializeComponent()
    {
        INameScope scope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, scope);

        Crumbs = Named(scope, "Crumbs", new BreadcrumbBar());
        GpsAlarmSwitch = Named(scope, "GpsAlarmSwitch", AccentSwitch(OnGpsAlarmToggled));
        HbMetersChips = Named(scope, "HbMetersChips", ChipsLayout());
        HbMinutesChips = Named(scope, "HbMinutesChips", ChipsLayout());
        Fine = Named(scope, "Fine", new FineTune());
        GpsAlarmSilenceLabel = Named(scope, "GpsAlarmSilenceLabel", ValueLabel());
        GpsAlarmSilenceSlider = Named(scope, "GpsAlarmSilenceSlider", AccentSlider(5, 60, OnGpsAlarmSilenceChanged));
        GpsAlarmAccLabel = Named(scope, "GpsAlarmAccLabel", ValueLabel());
        GpsAlarmAccSlider = Named(scope, "GpsAlarmAccSlider", AccentSlider(20, 150, OnGpsAlarmAccChanged));
        GpsIntervalLabel = Named(scope, "GpsIntervalLabel", ValueLabel());
        GpsIntervalSlider = Named(scope, "GpsIntervalSlider", AccentSlider(500, 5000, OnGpsIntervalChanged));
        AllSourcesSwitch = Named(scope, "AllSourcesSwitch", AccentSwitch(OnAllSourcesToggled));
        WakeLockSwitch = Named(scope, "WakeLockSwitch", AccentSwitch(OnWakeLockToggled));
        KeepScreenSwitch = Named(scope, "KeepScreenSwitch", AccentSwitch(OnKeepScreenToggled));
        FileLogSwitch = Named(scope, "FileLogSwitch", AccentSwitch(OnFileLogToggled));
        BatteryStatusLabel = Named(scope, "BatteryStatusLabel", new Label { Text = "—", Style = (Style)Res("MenuTitle") });
        VendorAutostartCard = Named(scope, "VendorAutostartCard", new Border { Style = (Style)Res("Card"), IsVisible = false });
        VendorAutostartButton = Named(scope, "VendorAutostartButton", ActionButton("settings.autostart.open", OnVendorAutostartClicked));

        SetValue(BackgroundProperty, Res("BrushPageBg"));

        // Header: back, title, hidden menu button.
        var back = new Button { Text = "‹", HorizontalOptions = LayoutOptions.Start, Style = (Style)Res("BackButton") };
        back.Clicked += OnBackClicked;
        var title = new Label
        {
            Style = (Style)Res("HeaderTitle"),
            Text = T("tab.tracks.navigation"),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
        };
        var menu = new Button { Text = "⌂", Style = (Style)Res("HeaderButton"), HorizontalOptions = LayoutOptions.End };
        menu.Clicked += OnMenuClicked;
        menu.IsVisible = false;
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
        };
        header.Add(back, 0);
        header.Add(title, 1);
        header.Add(menu, 2);

        // GPS alarm card with the heartbeat chips.
        var gpsAlarmStack = new VerticalStackLayout { Spacing = 14 };
        gpsAlarmStack.Add(SwitchRow("settings.gps_alarm.title", "nav_gps_alarm", "nav_settings.gps_alarm.note", GpsAlarmSwitch));
        var divider = new BoxView { HeightRequest = 1 };
        divider.SetValue(BoxView.ColorProperty, Res("BorderIdle"));
        gpsAlarmStack.Add(divider);
        var remaining = new VerticalStackLayout { Spacing = 8 };
        remaining.Add(TitleRow(CenteredTitleLabel("nav_settings.remaining.title"), HintButton("nav_heartbeat_m")));
        remaining.Add(NoteLabel("nav_settings.remaining.note"));
        remaining.Add(HbMetersChips);
        gpsAlarmStack.Add(remaining);
        var quiet = new VerticalStackLayout { Spacing = 8 };
        quiet.Add(TitleRow(CenteredTitleLabel("nav_settings.quiet.title"), HintButton("nav_heartbeat_min")));
        quiet.Add(HbMinutesChips);
        quiet.Add(NoteLabel("nav_settings.next_start"));
        gpsAlarmStack.Add(quiet);
        var gpsAlarmCard = new Border { Style = (Style)Res("Card"), Content = gpsAlarmStack };

        // Fine-tuning body: alarm parameters, background, diagnostics, battery.
        var alarmStack = new VerticalStackLayout { Spacing = 12 };
        alarmStack.Add(SectionLabel("settings.gps_alarm.section"));
        alarmStack.Add(ValueRow("settings.gps_alarm.silence", "nav_gps_alarm_silence", GpsAlarmSilenceLabel));
        alarmStack.Add(GpsAlarmSilenceSlider);
        alarmStack.Add(ValueRow("settings.gps_alarm.acc", "nav_gps_alarm_accuracy", GpsAlarmAccLabel));
        alarmStack.Add(GpsAlarmAccSlider);
        alarmStack.Add(NoteLabel("nav_settings.next_start"));

        var backgroundStack = new VerticalStackLayout { Spacing = 12 };
        backgroundStack.Add(SectionLabel("nav_settings.gps_bg.section"));
        backgroundStack.Add(ValueRow("nav_settings.interval.title", "nav_gps_interval", GpsIntervalLabel));
        backgroundStack.Add(GpsIntervalSlider);
        backgroundStack.Add(SwitchRow("settings.gps_sources.title", "nav_all_sources", "nav_settings.sources.note", AllSourcesSwitch));
        backgroundStack.Add(SwitchRow("settings.cpu.title", "nav_wakelock", "nav_settings.cpu.note", WakeLockSwitch));
        backgroundStack.Add(SwitchRow("settings.keep_screen.title", "nav_keep_screen", "nav_settings.screen.note", KeepScreenSwitch));
        backgroundStack.Add(NoteLabel("nav_settings.effect.note"));

        var diagStack = new VerticalStackLayout { Spacing = 12 };
        diagStack.Add(SectionLabel("settings.diag.section"));
        diagStack.Add(SwitchRow("settings.write_log.title", "nav_file_log", "nav_settings.log.note", FileLogSwitch));
        diagStack.Add(NoteLabel("nav_settings.log.note2"));

        var batteryButtons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        batteryButtons.Add(ActionButton("settings.battery.allow", OnBatteryRequestClicked), 0);
        batteryButtons.Add(ActionButton("settings.battery.open", OnBatteryOpenClicked), 1);
        var batteryStack = new VerticalStackLayout { Spacing = 12 };
        batteryStack.Add(SectionLabel("settings.battery.section"));
        batteryStack.Add(BatteryStatusLabel);
        batteryStack.Add(NoteLabel("nav_settings.battery.note"));
        batteryStack.Add(batteryButtons);

        var fineBody = new VerticalStackLayout { Spacing = 14 };
        fineBody.Add(new Border { Style = (Style)Res("Card"), Content = alarmStack });
        fineBody.Add(new Border { Style = (Style)Res("Card"), Content = backgroundStack });
        fineBody.Add(new Border { Style = (Style)Res("Card"), Content = diagStack });
        fineBody.Add(new Border { Style = (Style)Res("Card"), Content = batteryStack });
        Fine.SetValue(FineTune.SubProperty, T("nav_settings.fine.sub"));
        Fine.SetValue(FineTune.BodyProperty, fineBody);

        // Vendor autostart card, hidden until enabled.
        var vendorStack = new VerticalStackLayout { Spacing = 12 };
        vendorStack.Add(SectionLabel("nav_settings.vendor.section"));
        vendorStack.Add(NoteLabel("nav_settings.vendor.note"));
        vendorStack.Add(VendorAutostartButton);
        VendorAutostartCard.Content = vendorStack;

        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(0, 0, 0, 24) };
        content.Add(gpsAlarmCard);
        content.Add(Fine);
        content.Add(VendorAutostartCard);
        var scroll = new ScrollView { Content = content };

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            Padding = new Thickness(18, 38, 18, 0),
            RowSpacing = 14,
        };
        root.Add(Crumbs, 0, 0);
        root.Add(header, 0, 1);
        root.Add(scroll, 0, 2);

        Content = root;
    }

    /// <summary>
    /// Registers the element under its name and also sets StyleId when none is set, so an explicit
    /// StyleId wins. Each name must be unique within the scope.
    /// </summary>
    private static T Named<T>(INameScope scope, string name, T element) where T : Element
    {
        scope.RegisterName(name, element);
        element.StyleId ??= name;
        return element;
    }

    /// <summary>
    /// Needs Application.Current to be set, and the key must exist in its resources, or the lookup
    /// fails.
    /// </summary>
    private static object Res(string key) => Application.Current!.Resources[key];

    /// <summary>
    /// Resolves a localisation key through TExtension directly, without any service provider.
    /// </summary>
    private static string T(string key) =>
        new TExtension { Key = key }.ProvideValue(null!);

    private static Label TitleLabel(string key) =>
        new Label { Text = T(key), Style = (Style)Res("MenuTitle") };

    private static Label CenteredTitleLabel(string key)
    {
        var label = TitleLabel(key);
        label.VerticalOptions = LayoutOptions.Center;
        return label;
    }

    private static Label SectionLabel(string key)
    {
        var label = new Label { Text = T(key), FontAttributes = FontAttributes.Bold };
        label.SetValue(Label.TextColorProperty, Res("TextFaint"));
        label.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
        return label;
    }

    private static Label NoteLabel(string key)
    {
        var label = new Label { Text = T(key) };
        label.SetValue(Label.TextColorProperty, Res("TextMuted"));
        label.SetDynamicResource(Label.FontSizeProperty, "FsSub");
        return label;
    }

    private static Label ValueLabel()
    {
        var label = new Label { Text = "", FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        // The column is preset to 1 so that ValueRow can add this label without a column and still
        // place it in the Auto-width right column.
        Grid.SetColumn(label, 1);
        label.SetValue(Label.TextColorProperty, Res("Accent"));
        label.SetDynamicResource(Label.FontSizeProperty, "FsMenuTitle");
        return label;
    }

    private Button HintButton(string classId)
    {
        // The hint id is stored in ClassId so that one shared click handler can serve every hint
        // button.
        var button = new Button { Style = (Style)Res("HintButton"), ClassId = classId };
        button.Clicked += OnHintClicked;
        return button;
    }

    private static Button ActionButton(string key, EventHandler clicked)
    {
        var button = new Button { Text = T(key), CornerRadius = 12, HeightRequest = 44 };
        button.Clicked += clicked;
        button.SetValue(VisualElement.BackgroundColorProperty, Res("SurfaceRaised"));
        button.SetValue(Button.TextColorProperty, Res("Accent"));
        return button;
    }

    private static Switch AccentSwitch(EventHandler<ToggledEventArgs> toggled)
    {
        var toggle = new Switch { VerticalOptions = LayoutOptions.Center };
        // The column is preset to 1 for the same reason, so SwitchRow puts the toggle in the right
        // column.
        Grid.SetColumn(toggle, 1);
        toggle.SetValue(Switch.OnColorProperty, Res("Accent"));
        toggle.Toggled += toggled;
        return toggle;
    }

    private static Slider AccentSlider(double minimum, double maximum, EventHandler<ValueChangedEventArgs> changed)
    {
        var slider = new Slider();
        slider.Minimum = minimum;
        slider.Maximum = maximum;
        slider.SetValue(Slider.MinimumTrackColorProperty, Res("Accent"));
        slider.SetValue(Slider.MaximumTrackColorProperty, Res("BorderIdle"));
        slider.SetValue(Slider.ThumbColorProperty, Res("Accent"));
        // The handler is attached only after the range is set, so any value change during setup
        // does not reach it.
        slider.ValueChanged += changed;
        return slider;
    }

    /// <summary>
    /// Chips wrap onto further lines when they do not fit the width.
    /// </summary>
    private static FlexLayout ChipsLayout() => new FlexLayout
    {
        Wrap = FlexWrap.Wrap,
        JustifyContent = FlexJustify.Start,
        AlignItems = FlexAlignItems.Center,
    };

    private static HorizontalStackLayout TitleRow(View title, View hint)
    {
        var row = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        row.Add(title);
        row.Add(hint);
        return row;
    }

    private static Grid TwoColumns() => new Grid
    {
        ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
    };

    private Grid ValueRow(string titleKey, string hintId, Label value)
    {
        var row = TwoColumns();
        row.Add(TitleRow(TitleLabel(titleKey), HintButton(hintId)), 0);
        // The value label gets no explicit column here because ValueLabel already set it to column
        // 1.
        row.Add(value);
        return row;
    }

    private Grid SwitchRow(string titleKey, string hintId, string noteKey, Switch toggle)
    {
        var text = new VerticalStackLayout { Spacing = 2 };
        text.Add(TitleRow(TitleLabel(titleKey), HintButton(hintId)));
        text.Add(NoteLabel(noteKey));
        var row = TwoColumns();
        row.Add(text, 0);
        row.Add(toggle);
        return row;
    }
}
