/*
 * Shows and edits notification-watch settings kept in a store opened from the app data directory,
 * along with a tree of notification sources and their chats, a journal and the diagnostic log
 * size. Refresh copies the store flags into switches while _loading is set, and every Toggled
 * handler returns early on that flag, so values loaded into the UI are not written back. While the
 * page is visible it listens to store, access, reply-status and speech events, and these are
 * marshalled to the main thread. Store changes are throttled to one data-only redraw per
 * LiveRefreshSec. Leaving the page unsubscribes and saves the store on a background task.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Text;

namespace EucAppProject.Mobile.Pages;

public partial class NotifyWatchSettingsPage : ContentPage
{
    /// <summary>
    /// Resolved from the service container, falling back to NotifyAccessNoop when no INotifyAccess
    /// is registered.
    /// </summary>
    private readonly INotifyAccess _access;
    private readonly NotifyWatchStore _store;
    /// <summary>
    /// True while code assigns switch states; handlers and the Row toggle callback ignore Toggled
    /// events raised during that time.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// LiveRefreshSec is the minimum gap between live redraws; NodesShown caps the chat rows listed
    /// under an expanded source, and a muted line reports the rest.
    /// </summary>
    public const int LiveRefreshSec = 2, NodesShown = 30;
    /// <summary>
    /// Guards _redrawPending, because OnStoreChanged can be raised off the main thread;
    /// _lastRedrawUtc is only written inside the main-thread callback.
    /// </summary>
    private readonly object _redrawGate = new object();
    private DateTime _lastRedrawUtc;
    private bool _redrawPending;
    /// <summary>
    /// Signature of the tree last built; null never matches a computed one, so it forces BuildTree.
    /// </summary>
    private string _treeSig;
    /// <summary>
    /// Packages whose chat list is expanded; nothing clears it on disappearing, so expansion
    /// persists for this page instance.
    /// </summary>
    private readonly HashSet<string> _expanded = new();
    /// <summary>
    /// Keys are "s|package" for source rows and "n|package|id" for chat rows; values let UpdateTree
    /// change a row's subtitle and switch without recreating it.
    /// </summary>
    private readonly Dictionary<string, (Label sub, Switch sw)> _rows = new();

    /// <summary>
    /// The TextMuted resource colour is applied only when it exists and is a Color; otherwise the
    /// label keeps its default colour.
    /// </summary>
    private static Label Muted(string text)
    {
        var l = new Label { Text = text, FontSize = 13 };
        if (Application.Current?.Resources.TryGetValue("TextMuted", out var m) == true && m is Color c)
            l.TextColor = c;
        return l;
    }

    private void OnWatchToggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        _store.Enabled = e.Value;
        Refresh();
    }

    /// <summary>
    /// When voice is turned on, microphone permission is requested if not yet granted; permission
    /// errors are swallowed and the flag is stored whatever the outcome.
    /// </summary>
    private async void OnVoiceToggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        if (e.Value)
        {
            try
            {
                if (await Permissions.CheckStatusAsync<Permissions.Microphone>() != PermissionStatus.Granted)
                    await Permissions.RequestAsync<Permissions.Microphone>();
            }
            catch
            {
            }
        }
        // Turning voice on also enables the whole watch; turning it off leaves Enabled unchanged.
        if (e.Value && !_store.Enabled) _store.Enabled = true;
        _store.VoiceEnabled = e.Value;
        Refresh();
    }

    /// <summary>
    /// Formats the board's AtUtc as local HH:mm:ss next to the text, on the main thread.
    /// </summary>
    private void OnReplyStatus(string text)
    {
        MainThread.BeginInvokeOnMainThread(() =>
            ReplyStatusLabel.Text = L.F("notify_watch.reply.status",
                ReplyStatusBoard.AtUtc.ToLocalTime().ToString("HH:mm:ss", L.NumCulture), text));
    }

    /// <summary>
    /// Like the headset and voice tests, this only shows an alert that the feature is Android-only.
    /// </summary>
    private async void OnRecognizeTestClicked(object sender, EventArgs e)
    {
        await this.Host().DisplayAlert(L.T("notify_watch.recognize.title"), L.T("notify_watch.android_only"), "OK");
    }

    /// <summary>
    /// Confirm and dismiss skip Refresh because no other element on the page reads these two flags.
    /// </summary>
    private void OnConfirmToggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        _store.ConfirmByPress = e.Value;
    }

    private void OnDismissToggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        _store.DismissRead = e.Value;
    }

    private async void OnHeadsetTestClicked(object sender, EventArgs e)
    {
        await this.Host().DisplayAlert(L.T("notify_watch.headset.title"), L.T("notify_watch.headset.android_only"), "OK");
    }

    private async void OnVoiceTestClicked(object sender, EventArgs e)
    {
        await this.Host().DisplayAlert(L.T("notify_watch.voice.title"), L.T("notify_watch.voice.android_only"), "OK");
    }

    private void OnDiagToggled(object sender, ToggledEventArgs e)
    {
        if (_loading) return;
        _store.DiagEnabled = e.Value;
        Refresh();
    }

    private void OnAccessClicked(object sender, EventArgs e) => _access.OpenAccessSettings();

    /// <summary>
    /// The warning and TTS settings button appear only when access is supported and the message
    /// engine has no voice; any exception hides them.
    /// </summary>
    private void ShowNoVoice()
    {
        var show = false;
        try { show = _access.IsSupported && SpeechStatus.NoMessageVoice(SpeechStatus.MessageEngine); } catch { }
        var text = show ? VoiceProblemText.PageNoVoice(L.T("notify_watch.test_phrase")) : "";
        if (NoVoiceLabel.Text != text) NoVoiceLabel.Text = text;
        NoVoiceLabel.IsVisible = NoVoiceButton.IsVisible = show;
    }

    private void OnSpeechChanged()
    {
        MainThread.BeginInvokeOnMainThread(() => { try { ShowNoVoice(); } catch { } });
    }

    private void OnTtsSettingsClicked(object sender, EventArgs e) => SpeechStatus.SettingsOpened();

    private void OnAccessChanged() =>
        MainThread.BeginInvokeOnMainThread(() => { try { ShowAccess(); } catch { } });

    private void OnAppDetailsClicked(object sender, EventArgs e) => _access.OpenAppDetails();

    /// <summary>
    /// The constructor opens one store per page instance; the last breadcrumb has no action.
    /// </summary>
    public NotifyWatchSettingsPage()
    {
        _access = IPlatformApplication.Current?.Services.GetService<INotifyAccess>() ?? new NotifyAccessNoop();
        _store = NotifyWatchStore.Open(FileSystem.AppDataDirectory);
        InitializeComponent();
        Crumbs.SetPath(
            (L.T("tab.home"), () => Nav.GoHome(Navigation)),
            (L.T("settings.title"), () => Nav.GoToSection(Navigation)),
            (L.T("notify_watch.crumb.voice"), null));
    }

    /// <summary>
    /// Handlers are attached before Refresh, and the last reply status is replayed if non-empty.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _store.Changed += OnStoreChanged;
        _access.Changed += OnAccessChanged;
        ReplyStatusBoard.Changed += OnReplyStatus;
        SpeechStatus.Changed += OnSpeechChanged;
        try { SpeechStatus.RequestRecheck(); } catch { }
        if (!string.IsNullOrEmpty(ReplyStatusBoard.Text)) OnReplyStatus(ReplyStatusBoard.Text);
        // rebuildTree makes the tree be built from scratch on every appearance.
        Refresh(rebuildTree: true);
    }

    protected override void OnDisappearing()
    {
        // Each -= matches a += in OnAppearing, so a hidden page stops redrawing and handlers are
        // not doubled on return.
        _store.Changed -= OnStoreChanged;
        _access.Changed -= OnAccessChanged;
        ReplyStatusBoard.Changed -= OnReplyStatus;
        SpeechStatus.Changed -= OnSpeechChanged;
        // The save runs off the UI thread and its errors are ignored.
        Task.Run(() => { try { _store.SaveNow(); } catch { } });
        base.OnDisappearing();
    }

    // Раз в 2 с (троттлом), пока страница на экране: данные меняются без действий пользователя.
    private void OnStoreChanged()
    {
        // Only the first change in a window schedules a redraw; later ones return while one is
        // pending. Example: last redraw 0.5 s ago gives due = 1.5 s; a long-past redraw gives a
        // negative value, clamped to zero.
        lock (_redrawGate) { if (_redrawPending) return; _redrawPending = true; }
        var due = TimeSpan.FromSeconds(LiveRefreshSec) - (DateTime.UtcNow - _lastRedrawUtc);
        if (due < TimeSpan.Zero) due = TimeSpan.Zero;
        Task.Delay(due).ContinueWith(_ => MainThread.BeginInvokeOnMainThread(() =>
        {
            // Pending is cleared before redrawing, so a change arriving during RefreshLive
            // schedules the next pass.
            lock (_redrawGate) { _redrawPending = false; }
            _lastRedrawUtc = DateTime.UtcNow;
            RefreshLive();
        }));
    }

    private void Refresh() => Refresh(rebuildTree: false);

    // Полный проход; дерево перестраивается при rebuildTree (первый показ / возврат на страницу).
    private void Refresh(bool rebuildTree)
    {
        // Assigning IsToggled raises Toggled when the value changes, so the flag must be set
        // first; finally resets it even if a step throws.
        _loading = true;
        try
        {
            WatchSwitch.IsToggled = _store.Enabled;
            DiagSwitch.IsToggled = _store.DiagEnabled;
            VoiceSwitch.IsToggled = _store.VoiceEnabled;
            DismissSwitch.IsToggled = _store.DismissRead;
            ConfirmSwitch.IsToggled = _store.ConfirmByPress;
            ShowAccess();
            ShowNoVoice();
            // Clearing the signature makes UpdateTree call BuildTree.
            if (rebuildTree) _treeSig = null;
            RefreshLiveCore();
        }
        finally
        {
            _loading = false;
        }
    }

    // Только данные: дерево, журнал, размер diag — фид без setter'ов.
    private void RefreshLive()
    {
        // Also sets _loading because UpdateTree assigns IsToggled on existing switches.
        _loading = true;
        try { RefreshLiveCore(); }
        finally { _loading = false; }
    }

    private void RefreshLiveCore()
    {
        SetText(FeedLabel, L.T("notify_watch.feed.android_only"));

        // Integer division truncates: 1536 bytes shows as 1 KB.
        var diagKb = _store.Diag.Size / 1024;
        SetText(DiagSizeLabel, _store.DiagEnabled ? L.F("notify_watch.diag.on", diagKb) : L.T("notify_watch.diag.off"));

        UpdateTree();

        var lines = _store.Journal.Lines();
        SetText(JournalLabel, lines.Count == 0
            ? L.T("notify_watch.journal.empty")
            : string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 50)).Reverse()));
    }

    // Через !=: безусловный Text заново меряет метку при каждом обновлении.
    private static void SetText(Label l, string text)
    {
        if (l.Text != text) l.Text = text;
    }

    // Четыре состояния: доступ есть / нет / отключили вручную / нас отрезали.
    private void ShowAccess()
    {
        // Without support, only the no-shade text is shown and all three access controls are
        // hidden.
        if (!_access.IsSupported)
        {
            AccessLabel.Text = L.T("notify_watch.access.no_shade");
            AccessButton.IsVisible = AppDetailsButton.IsVisible = RestrictedLabel.IsVisible = false;
            return;
        }
        var granted = _access.IsGranted();
        var connected = _access.IsListenerConnected;
        // Gave-up applies only when permission is granted, the listener is disconnected, the watch
        // is enabled and the listener reports giving up.
        var gaveUp = granted && !connected && _store.Enabled && _access.ListenerGaveUp;
        AccessLabel.Text = VoiceProblemText.Access(granted, _store.Enabled, connected, gaveUp, _access.HasAutostart);
        AccessButton.IsVisible = !granted || gaveUp;
        // Restricted is shown when access is not granted on API level 33 or higher; then the
        // app-details button is offered too.
        var restricted = !granted && _access.ApiLevel >= 33;
        RestrictedLabel.IsVisible = restricted;
        AppDetailsButton.IsVisible = restricted || gaveUp;
    }

    // Детерминированный порядок: тот же снимок = то же дерево.
    private static IEnumerable<NotifySource> Ordered(IReadOnlyList<NotifySource> src)
        => src.OrderBy(s => s.Label, StringComparer.CurrentCultureIgnoreCase).ThenBy(s => s.Package, StringComparer.Ordinal);

    /// <summary>
    /// Chats sorted by name ignoring case, then by id ordinally; returned as a list so callers can
    /// count and take.
    /// </summary>
    private static List<NotifyNode> OrderedNodes(NotifySource s)
        => s.Nodes.OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(n => n.Id, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Encodes each source in display order as package, a 0 or 1 for having chats and, if expanded,
    /// the first NodesShown chat ids plus the hidden count, e.g. "a|1[x,y,0];b|0;". Counts and
    /// enabled flags are left out so they never trigger a rebuild.
    /// </summary>
    private string TreeSig(IReadOnlyList<NotifySource> src)
    {
        var b = new StringBuilder();
        foreach (var s in Ordered(src))
        {
            b.Append(s.Package).Append('|').Append(s.Nodes.Count > 0 ? '1' : '0');
            if (_expanded.Contains(s.Package))
            {
                b.Append('[');
                foreach (var n in OrderedNodes(s).Take(NodesShown)) b.Append(n.Id).Append(',');
                b.Append(Math.Max(0, s.Nodes.Count - NodesShown)).Append(']');
            }
            b.Append(';');
        }
        return b.ToString();
    }

    // Дерево пере-рисовывается только при смене СТРУКТУРЫ (пакет/чат появился, пропал, порядок,
    // раскрытие). Счётчики между этими событиями обновляются на месте — иначе переключатель под
    // пальцем пересоздавался бы каждые 2 с и гасился на отпускании.
    private void UpdateTree()
    {
        var src = _store.Tree.Snapshot();
        var key = TreeSig(src);
        // A changed structure rebuilds the whole tree and skips the in-place pass.
        if (key != _treeSig) { BuildTree(src); _treeSig = key; return; }

        foreach (var s in src)
        {
            // Lookups use TryGetValue because chat rows exist only for expanded sources and only
            // for the first NodesShown chats; other chats have no row.
            if (_rows.TryGetValue("s|" + s.Package, out var row))
            {
                SetText(row.sub, SourceSub(s));
                if (row.sw.IsToggled != s.Enabled) row.sw.IsToggled = s.Enabled;
            }
            if (!_expanded.Contains(s.Package)) continue;
            foreach (var n in s.Nodes)
            {
                if (_rows.TryGetValue("n|" + s.Package + "|" + n.Id, out var nr))
                {
                    SetText(nr.sub, NodeSub(n));
                    if (nr.sw.IsToggled != n.Enabled) nr.sw.IsToggled = n.Enabled;
                }
            }
        }
    }

    private void BuildTree(IReadOnlyList<NotifySource> src)
    {
        // Views and the row map are cleared together so _rows never holds switches that are no
        // longer shown.
        TreeHost.Children.Clear();
        _rows.Clear();
        if (src.Count == 0)
        {
            TreeHost.Children.Add(Muted(L.T("notify_watch.tree.empty")));
            return;
        }
        foreach (var s in Ordered(src))
        {
            var pkg = s.Package;
            var expanded = _expanded.Contains(pkg);
            var hasNodes = s.Nodes.Count > 0;
            // The arrow and the tap-to-expand action appear only for sources that have chats.
            var title = (hasNodes ? (expanded ? "▾ " : "▸ ") : "") + s.Label;
            // pkg and id are copied into locals captured by each toggle closure.
            var row = Row(title, SourceSub(s), s.Enabled,
                on => Toggle(() => _store.Tree.SetSourceEnabled(pkg, on)), out var sub, out var sw,
                hasNodes ? () => ToggleExpanded(pkg) : null);
            _rows["s|" + pkg] = (sub, sw);
            TreeHost.Children.Add(row);

            if (!expanded) continue;
            var ch = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(18, 0, 0, 0) };
            var nodes = OrderedNodes(s);
            foreach (var n in nodes.Take(NodesShown))
            {
                var id = n.Id;
                var nr = Row((n.IsGroup ? "👥 " : "") + n.Name, NodeSub(n), n.Enabled,
                    on => Toggle(() => _store.Tree.SetNodeEnabled(pkg, id, on)), out var nsub, out var nsw, null);
                _rows["n|" + pkg + "|" + id] = (nsub, nsw);
                ch.Children.Add(nr);
            }
            // With 45 chats, 30 rows are shown and the muted line reports 15 more.
            if (nodes.Count > NodesShown) ch.Children.Add(Muted(L.F("notify_watch.more", nodes.Count - NodesShown)));
            TreeHost.Children.Add(ch);
        }
    }

    private void ToggleExpanded(string pkg)
    {
        // Remove returns false when the package was absent, so one call toggles membership; the
        // changed signature then forces a rebuild.
        if (!_expanded.Remove(pkg)) _expanded.Add(pkg);
        RefreshLive();
    }

    private void Toggle(Func<bool> apply)
    {
        // The store is saved in the background only when apply returns true; save errors are
        // ignored.
        if (apply()) Task.Run(() => { try { _store.SaveNow(); } catch { } });
    }

    private static string SourceSub(NotifySource s)
    {
        var kind = s.Kind switch
        {
            NotifySourceKind.Messenger => L.T("notify_watch.kind.messenger"),
            NotifySourceKind.Sms => "SMS",
            NotifySourceKind.Mail => L.T("notify_watch.kind.mail"),
            _ => L.T("notify_watch.kind.other"),
        };
        // The warning is added when MaxActive reaches 40, with 50 passed as its second value.
        var warn = s.MaxActive >= 40 ? L.F("notify_watch.src.warn", s.MaxActive, 50) : "";
        // The package is appended only when the label differs from it.
        var pkg = s.Label == s.Package ? "" : " · " + s.Package;
        var chats = s.Nodes.Count > 0 ? L.F("notify_watch.src.chats", s.Nodes.Count) : "";
        return L.F("notify_watch.src.sub", kind, pkg, s.Count, chats, warn);
    }

    private static string NodeSub(NotifyNode n) => L.F("notify_watch.node.sub", n.Count);

    // Строка: title сверху, sub под ним, справа — переключатель. Возвращает и sub-лейбл, и switch,
    // чтобы UpdateTree менял их без пересоздания строки.
    private View Row(string title, string sub, bool on, Action<bool> toggled, out Label subLabel, out Switch sw, Action tapped)
    {
        // A star column holds the text and an auto column holds the switch.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var textStack = new VerticalStackLayout { Spacing = 2 };
        textStack.Children.Add(new Label { Text = title, FontAttributes = FontAttributes.Bold });
        subLabel = Muted(sub);
        textStack.Children.Add(subLabel);
        // Only the text stack is tappable, so tapping the switch never expands the row.
        if (tapped != null)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => tapped();
            textStack.GestureRecognizers.Add(tap);
        }

        sw = new Switch { IsToggled = on, VerticalOptions = LayoutOptions.Center };
        if (Application.Current?.Resources.TryGetValue("Accent", out var acc) == true && acc is Color gold)
            sw.OnColor = gold;
        // Toggles made by code while _loading is set are not passed to the store.
        sw.Toggled += (_, e) => { if (!_loading) toggled(e.Value); };

        grid.Add(textStack, 0, 0);
        grid.Add(sw, 1, 0);
        return grid;
    }

    /// <summary>
    /// Forces a full tree rebuild along with the normal refresh.
    /// </summary>
    private void OnRefreshClicked(object sender, EventArgs e) => Refresh(rebuildTree: true);
}
