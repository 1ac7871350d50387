using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls.Xaml;

namespace EucAppProject.Mobile.Pages;

public partial class NotifyWatchSettingsPage : ContentPage
{
    /// <summary>
    /// Shell route name; the constructor also puts it into the breadcrumb trail.
    /// </summary>
    internal const string Route = "NotifyWatchSettingsPage";

    BreadcrumbBar Crumbs = null!;
    Switch WatchSwitch = null!;
    Label AccessLabel = null!;
    Button AccessButton = null!;
    Label RestrictedLabel = null!;
    Button AppDetailsButton = null!;
    Switch VoiceSwitch = null!;
    Label NoVoiceLabel = null!;
    Button NoVoiceButton = null!;
    Label ReplyStatusLabel = null!;
    Switch DismissSwitch = null!;
    Switch ConfirmSwitch = null!;
    Label HeadsetTestLabel = null!;
    VerticalStackLayout TreeHost = null!;
    Label FeedLabel = null!;
    Label DiagSizeLabel = null!;
    Switch DiagSwitch = null!;
    Label JournalLabel = null!;

#if TWIN
    // twin: the built copy is in NotifyWatchSettingsPage.cs
    public NotifyWatchSettingsPage()
    {
        InitializeComponent();
        Crumbs.Set(("Settings", Route));
    }
#endif

    /// <summary>
    /// Builds the whole page in code; the named controls must be created here before Refresh,
    /// ProbeAccess or the feed methods touch them, since they start as null!.
    /// </summary>
    void InitializeComponent()
    {
        SetValue(BackgroundProperty, Res("BrushPageBg"));

        Crumbs = new BreadcrumbBar();

        var back = new Button { Text = "‹", HorizontalOptions = LayoutOptions.Start };
        back.Clicked += OnBackClicked;
        back.SetValue(VisualElement.StyleProperty, Res("BackButton"));

        var title = new Label();
        title.SetValue(VisualElement.StyleProperty, Res("HeaderTitle"));
        title.Text = T("notify_watch.title");
        title.HorizontalOptions = LayoutOptions.Center;

        var menu = new Button { Text = "⌂" };
        menu.SetValue(VisualElement.StyleProperty, Res("HeaderButton"));
        menu.HorizontalOptions = LayoutOptions.End;
        menu.Clicked += OnMenuClicked;
        menu.IsVisible = false;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 6
        };
        header.Add(back, 0);
        header.Add(title, 1);
        header.Add(menu, 2);

        WatchSwitch = new Switch();
        AccessLabel = Note("");
        AccessButton = ActionButton("notify_watch.access.open", OnAccessClicked);
        RestrictedLabel = Note(T("notify_watch.restricted.help"));
        RestrictedLabel.IsVisible = false;
        AppDetailsButton = ActionButton("notify_watch.app_details.open", OnAppDetailsClicked);
        AppDetailsButton.IsVisible = false;
        var accessCard = Card(Stack(12,
            Section("notify_watch.stage1.section"),
            ToggleRow("notify_watch.watcher.title", "notify_watch", Note(T("notify_watch.watcher.note")), WatchSwitch, OnWatchToggled),
            AccessLabel,
            AccessButton,
            RestrictedLabel,
            AppDetailsButton,
            Note(T("notify_watch.privacy.note"))));

        VoiceSwitch = new Switch();
        NoVoiceLabel = TextLabel("", "AmberText", "FsSub");
        NoVoiceLabel.IsVisible = false;
        NoVoiceButton = ActionButton("settings.voice.tts_settings", OnTtsSettingsClicked);
        NoVoiceButton.IsVisible = false;
        ReplyStatusLabel = TextLabel(T("notify_watch.reply.idle"), "Accent", "FsSub", true);
        DismissSwitch = new Switch();
        ConfirmSwitch = new Switch();
        HeadsetTestLabel = Note("");
        var voiceCard = Card(Stack(12,
            Section("notify_watch.voice.section"),
            ToggleRow("notify_watch.speak.title", "notify_voice", Note(T("notify_watch.speak.note")), VoiceSwitch, OnVoiceToggled),
            NoVoiceLabel,
            NoVoiceButton,
            ActionButton("notify_watch.test_phrase", OnVoiceTestClicked),
            ReplyStatusLabel,
            ActionButton("notify_watch.recognize_test", OnRecognizeTestClicked),
            ToggleRow("notify_watch.clear_shade.title", "notify_dismiss", Note(T("notify_watch.clear_shade.note")), DismissSwitch, OnDismissToggled),
            Note(T("notify_watch.reply.help")),
            ToggleRow("notify_watch.send_on_press.title", "notify_confirm", Note(T("notify_watch.send_on_press.note")), ConfirmSwitch, OnConfirmToggled),
            ActionButton("notify_watch.headset_test", OnHeadsetTestClicked),
            HeadsetTestLabel));

        TreeHost = new VerticalStackLayout { Spacing = 10 };
        var whoCard = Card(Stack(10,
            Section("notify_watch.who.section"),
            Note(T("notify_watch.who.note")),
            TreeHost));

        FeedLabel = Note("");
        var todayCard = Card(Stack(10,
            Section("notify_watch.today.section"),
            FeedLabel));

        DiagSwitch = new Switch();
        DiagSizeLabel = Note("");
        JournalLabel = TextLabel("", "TextMuted", "FsSmall");
        var journalButtons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8
        };
        journalButtons.Add(ActionButton("notify_watch.refresh", OnRefreshClicked), 0);
        journalButtons.Add(ActionButton("notify_watch.share_log", OnShareJournalClicked), 1);
        var journalCard = Card(Stack(10,
            Section("notify_watch.journal.section"),
            ToggleRow("notify_watch.diag.title", "notify_diag", DiagSizeLabel, DiagSwitch, OnDiagToggled),
            JournalLabel,
            journalButtons,
            ActionButton("notify_watch.clear", OnClearClicked)));

        var body = Stack(14, accessCard, voiceCard, whoCard, todayCard, journalCard);
        body.Padding = new Thickness(0, 0, 0, 24);

        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
            Padding = new Thickness(18, 38, 18, 0),
            RowSpacing = 14
        };
        root.Add(Crumbs, 0, 0);
        root.Add(header, 0, 1);
        root.Add(new ScrollView { Content = body }, 0, 2);
        Content = root;
    }

    /// <summary>
    /// Returns null for a missing resource key, which then clears the property instead of throwing.
    /// </summary>
    static object? Res(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true ? value : null;

    /// <summary>
    /// Resolves a localisation key through the XAML markup extension, so code-built text matches
    /// text set in XAML.
    /// </summary>
    static string T(string key) =>
        new TExtension { Key = key }.ProvideValue(null!);

    static Label TextLabel(string text, string colorKey, string sizeKey, bool bold = false)
    {
        var label = new Label { Text = text };
        label.SetValue(Label.TextColorProperty, Res(colorKey));
        // Font size is a dynamic resource so the label follows later changes to the size key;
        // colour is read once.
        label.SetDynamicResource(Label.FontSizeProperty, sizeKey);
        if (bold) label.FontAttributes = FontAttributes.Bold;
        return label;
    }

    static Label Section(string key) => TextLabel(T(key), "TextFaint", "FsSmall", true);

    static Label Note(string text) => TextLabel(text, "TextMuted", "FsSub");

    static Button ActionButton(string key, EventHandler onClick)
    {
        var button = new Button { Text = T(key) };
        button.Clicked += onClick;
        button.SetValue(VisualElement.BackgroundColorProperty, Res("SurfaceRaised"));
        button.SetValue(Button.TextColorProperty, Res("Accent"));
        button.CornerRadius = 12;
        button.HeightRequest = 44;
        return button;
    }

    static Border Card(View content)
    {
        var card = new Border();
        card.SetValue(VisualElement.StyleProperty, Res("Card"));
        card.Content = content;
        return card;
    }

    static VerticalStackLayout Stack(double spacing, params IView[] children)
    {
        var stack = new VerticalStackLayout { Spacing = spacing };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    /// <summary>
    /// The hint button's ClassId carries the hint id, so one shared OnHintClicked handler can tell
    /// the rows apart.
    /// </summary>
    Grid ToggleRow(string titleKey, string hintId, Label note, Switch toggle, EventHandler<ToggledEventArgs> onToggled)
    {
        var title = new Label { Text = T(titleKey) };
        title.SetValue(VisualElement.StyleProperty, Res("MenuTitle"));

        var hint = new Button();
        hint.SetValue(VisualElement.StyleProperty, Res("HintButton"));
        hint.ClassId = hintId;
        hint.Clicked += OnHintClicked;

        var heading = new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        heading.Children.Add(title);
        heading.Children.Add(hint);

        var text = Stack(2, heading, note);

        toggle.SetValue(Switch.OnColorProperty, Res("Accent"));
        // Handlers are attached before Refresh sets IsToggled, so the first Refresh also fires
        // them and writes the same values back to LiveContext.
        toggle.Toggled += onToggled;
        toggle.VerticalOptions = LayoutOptions.Center;

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto))
        };
        row.Add(text, 0);
        row.Add(toggle, 1);
        return row;
    }

#if TWIN
    // twin: the built copies of these handlers are in NotifyWatchSettingsPage.cs and
    // NotifyWatchSettingsPage.Buttons.cs
    async void OnBackClicked(object? sender, EventArgs e) => await Back();

    /// <summary>
    /// Only acts when hosted in a MenuPage; when open it waits for the close animation, otherwise
    /// it opens the menu.
    /// </summary>
    async void OnMenuClicked(object? sender, EventArgs e)
    {
        if (Parent is not MenuPage menu) return;
        if (menu.IsPresented) { menu.IsPresented = false; await menu.ClosingTask; }
        else await menu.ShowAsync();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Subscribed on appearing and removed on disappearing, so a hidden page does not keep
        // updating its controls.
        LiveContext.PageChanged += Refresh;
        Refresh();
        // Fire-and-forget: the access probe is async and the page must not wait on it to show.
        _ = ProbeAccess();
        RefreshFeed();
        RefreshDiag();
    }

    protected override void OnDisappearing()
    {
        LiveContext.PageChanged -= Refresh;
        base.OnDisappearing();
    }

    void Refresh()
    {
        WatchSwitch.IsToggled = LiveContext.Current.IsWatching;
        // The voice and dismiss switches show the inverse of their Suppressed flags; on means not
        // suppressed.
        VoiceSwitch.IsToggled = !LiveContext.Current.NotifyVoiceSuppressed;
        var showVoice = LiveContext.Current.IsWatching;
        // The missing-voice warning and the TTS-settings button exclude each other: the warning
        // shows only without the fallback, the button only with it.
        NoVoiceLabel.IsVisible = showVoice && LiveContext.Current.NotifyListenerActive &&
                                 !LiveContext.Current.NotifyVoiceFallback;
        NoVoiceButton.IsVisible = showVoice && LiveContext.Current.NotifyVoiceFallback;
        var reply = GarminNotificationBridge.ReplyStatus;
        var replyText = string.IsNullOrEmpty(reply) ? Loc.T("notify_watch.reply.idle") : reply;
        // With watching off, any stored reply status is hidden behind the idle text.
        ReplyStatusLabel.Text = showVoice ? replyText : Loc.T("notify_watch.reply.idle");
        DismissSwitch.IsToggled = !LiveContext.Current.NotifyDismissSuppressed;
        ConfirmSwitch.IsToggled = LiveContext.Current.NotifyConfirmEnabled;
    }

    async Task ProbeAccess()
    {
        // Both flags stay false if the probe throws, so a failure reads as access off and not
        // restricted.
        bool access = false, restricted = false;
        try
        {
            access = await GarminConnectIqBridge.IsNotificationAccessEnabledAsync();
            restricted = await GarminConnectIqBridge.IsNotificationAccessRestrictedAsync();
        }
        catch (Exception ex) { Log.Warn("NotifyWatchSettingsPage.ProbeAccess: " + ex.Message); }
        AccessLabel.Text = access ? Loc.T("notify_watch.access.on") : Loc.T("notify_watch.access.off");
        AccessButton.IsVisible = !access;
        RestrictedLabel.IsVisible = restricted;
        AppDetailsButton.IsVisible = restricted;
    }

    void OnWatchToggled(object? sender, ToggledEventArgs e)
    {
        LiveContext.Current.IsWatching = e.Value;
        // Each toggle writes LiveContext first and then pushes the whole notify-watch state;
        // reversing the order would send the old value.
        GarminConnectIqBridge.ApplyNotifyWatchAsync();
        // Turning watching on or off re-checks access so the access label and buttons follow at
        // once.
        _ = ProbeAccess();
    }

    void OnVoiceToggled(object? sender, ToggledEventArgs e)
    {
        LiveContext.Current.NotifyVoiceSuppressed = !e.Value;
        GarminConnectIqBridge.ApplyNotifyWatchAsync();
    }

    void OnDismissToggled(object? sender, ToggledEventArgs e)
    {
        LiveContext.Current.NotifyDismissSuppressed = !e.Value;
        GarminConnectIqBridge.ApplyNotifyWatchAsync();
    }

    void OnConfirmToggled(object? sender, ToggledEventArgs e)
    {
        LiveContext.Current.NotifyConfirmEnabled = e.Value;
        GarminConnectIqBridge.ApplyNotifyWatchAsync();
    }

    void OnHeadsetTestClicked(object? sender, EventArgs e)
    {
        // The test is ignored unless watching, the listener and voice are all on; the voice and
        // recognise tests use the same guard.
        if (!LiveContext.Current.IsWatching || !LiveContext.Current.NotifyListenerActive ||
            !LiveContext.Current.NotifyVoiceEnabled) return;
        _ = GarminConnectIqBridge.StartHeadsetVoiceTestAsync();
    }

    async void OnAccessClicked(object? sender, EventArgs e)
    {
        try { await GarminConnectIqBridge.OpenNotificationAccessSettingsAsync(); }
        catch (Exception ex) { Log.Warn("NotifyWatchSettingsPage.AccessClick: " + ex.Message); }
    }

    async void OnAppDetailsClicked(object? sender, EventArgs e)
    {
        try { await GarminConnectIqBridge.OpenAppDetailsSettingsAsync(); }
        catch (Exception ex) { Log.Warn("NotifyWatchSettingsPage.AppDetailsClick: " + ex.Message); }
    }

    void OnTtsSettingsClicked(object? sender, EventArgs e)
    {
        _ = GarminConnectIqBridge.OpenTtsSettingsAsync();
    }

    void OnVoiceTestClicked(object? sender, EventArgs e)
    {
        if (!LiveContext.Current.IsWatching || !LiveContext.Current.NotifyListenerActive ||
            !LiveContext.Current.NotifyVoiceEnabled) return;
        _ = GarminConnectIqBridge.ForwardPhoneTtsTestAsync();
    }

    void OnRecognizeTestClicked(object? sender, EventArgs e)
    {
        if (!LiveContext.Current.IsWatching || !LiveContext.Current.NotifyListenerActive ||
            !LiveContext.Current.NotifyVoiceEnabled) return;
        _ = GarminConnectIqBridge.ForwardRecognizeTestAsync();
    }

    void OnShareJournalClicked(object? sender, EventArgs e)
    {
        _ = Log.ShareZip("notify-watch-journal.zip");
    }

    void OnClearClicked(object? sender, EventArgs e)
    {
        // The feed is redrawn right after clearing so the emptied journal shows at once.
        NotifyEventJournal.Clear();
        RefreshFeed();
    }

    void OnRefreshClicked(object? sender, EventArgs e) => RefreshFeed();

    void OnDiagToggled(object? sender, ToggledEventArgs e)
    {
        // The flag is set before RefreshDiag so the size label reads the new mode.
        LiveContext.Current.NotifyDiagMode = e.Value;
        RefreshDiag();
        GarminConnectIqBridge.ApplyNotifyWatchAsync();
    }

    void RefreshDiag()
    {
        var showDiag = LiveContext.Current.IsWatching;
        // When not watching the label always shows the narrow text, whatever the stored diag mode.
        DiagSizeLabel.Text = showDiag
            ? LiveContext.Current.NotifyDiagMode ? Loc.T("notify_watch.diag.wide") : Loc.T("notify_watch.diag.narrow")
            : Loc.T("notify_watch.diag.narrow");
        DiagSwitch.IsToggled = LiveContext.Current.NotifyDiagMode;
    }

    void RefreshFeed()
    {
        FeedLabel.Text = LiveContext.Current.IsWatching
            ? NotifyEventJournal.Tail()
            : Loc.T("notify_watch.feed.watch_off");
        JournalLabel.Text = NotifyEventJournal.JournalTail();
    }

    /// <summary>
    /// Returns true so the system back is always consumed: an open menu is closed first, otherwise
    /// the page navigates back itself.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        if (Parent is MenuPage menu && menu.IsPresented) menu.IsPresented = false;
        else _ = Back();
        return true;
    }
#endif
}
