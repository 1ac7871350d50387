/*
 * Builds the settings hub screen from a profile card, groups of rows generated from
 * SettingsCatalog, and an about footer, keeping each row in _rows under its catalog title. The
 * constructor builds the layout once and fills it through ShowValues. OnAppearing repeats
 * ShowValues and ShowAbout so subtitles reflect changes made in sections opened on top, sets the
 * admin row by the user's role, and opens a requested section once. Tapping a row goes through
 * OpenRowAsync, which builds the section page and pushes it, behind Ui.OpenSignedIn when the
 * catalog marks it online. The tint switch writes to ChatSettings only while _syncing is false.
 */
using System.Linq;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using EucAppProject.Shared;
using AppRow = EucAppProject.Mobile.Controls.Ui.Row;

using AppInfo = EucAppProject.Shared.AppInfo;

namespace EucAppProject.Mobile.Pages;

/// <summary>«Настройки» — экран-хаб: заголовок-шеврон по стандарту, карточка профиля
/// и сгруппированные строки. Открытый раздел идёт в Navigation поверх хаба.</summary>
public sealed class SettingsHubPage : ContentPage
{
    private readonly ApiClient _api;
    /// <summary>
    /// Keyed by the raw catalog title, not the displayed text. A row that was filtered out or
    /// skipped in the constructor has no entry, so lookups by its title find nothing.
    /// </summary>
    private readonly Dictionary<string, AppRow> _rows = new Dictionary<string, AppRow>();
    private readonly AppRow _adminRow;
    /// <summary>
    /// The view just above the admin row in its group container, hidden and shown together with it.
    /// It is null when the row is first in its container or has no layout parent.
    /// </summary>
    private readonly View? _adminSep;
    private readonly Switch _tint;
    private Label? _profileTitle;
    private Label? _profileSub;
    private Label? _profileInitial;

    public SettingsHubPage(ApiClient api) : this(api, null) { }
    /// <summary>
    /// openSectionTitle is a catalog title to open on first appearance; the one-argument
    /// constructor passes null, so the hub opens alone.
    /// </summary>
    public SettingsHubPage(ApiClient api, string openSectionTitle)
    {
        _api = api;
        _openSection = openSectionTitle;
        Shell.SetNavBarIsVisible(this, false);
        Background = Ui.PageBrush();

        var list = new VerticalStackLayout { Spacing = 18, Padding = new Thickness(16, 4, 16, 16) };
        list.Add(Profile());
        // Toggle rows whose title is not «Ждать уведомлений» get this switch as their trailing
        // control.
        _tint = new Switch { OnColor = Ui.Accent, VerticalOptions = LayoutOptions.Center };
        _tint.Toggled += (_, e) =>
        {
            if (!_syncing) OnTintToggled(e.Value);
        };
        foreach (var g in SettingsCatalog.Groups)
        {
            var rows = new List<View>();
            foreach (var r in g.Rows)
            {
                // Visibility is checked as for an admin, so a row limited to admins is not dropped
                // here. Whether it shows for the real role is set later through ShowAdmin.
                if (!SettingsCatalog.Visible(r, isAdmin: true, isAndroid: false)) continue;
                AppRow row;
                if (r.Kind == SettingsRowKind.Toggle)
                {
                    var sw = r.Title == "Ждать уведомлений" ? _notifyWait : _tint;
                    // With no switch for this row, the row is left out entirely and never enters
                    // _rows.
                    if (sw is null) continue;
                    row = new AppRow(r.Icon, ColorOf(r.Color), r.Title, sub: ToggleSub(r.Title),
                                     trailing: WithHint(sw, r.Hint));
                    SemanticProperties.SetDescription(sw, r.Title);
                }
                else
                {
                    // The tap closure captures this title and passes it to OpenRowAsync.
                    var title = r.Title;
                    row = new AppRow(r.Icon, ColorOf(r.Color), r.Title, sub: null,
                                     tap: () => OpenRowAsync(title), trailing: null);
                }
                // Only the shown text comes from DisplayTitle. _rows keeps the raw catalog title
                // as the key that Set, ShowValues and the admin lookup match against.
                row.Title.Text = SettingsCatalog.DisplayTitle(r.Title);
                _rows[r.Title] = row;
                rows.Add(row);
            }
            // A group with no remaining rows gets no heading either.
            if (rows.Count == 0) continue;
            var group = new VerticalStackLayout { Spacing = 8 };
            group.Add(Ui.GroupTitle(SettingsCatalog.DisplayGroup(g.Title)));
            group.Add(Ui.Rows(rows.ToArray()));
            list.Add(group);
        }
        if (_rows.TryGetValue("Администрирование", out var adminRow))
        {
            _adminRow = adminRow;
            // This must run after Ui.Rows has placed the row in its container, because Separator
            // reads the row's Parent.
            _adminSep = Separator(adminRow);
            ShowAdmin(_api.IsSupervisor);
        }
        list.Add(About());

        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { Ui.BackHeader(this, L.T("settings.title")).Row(0), new ScrollView { Content = list }.Row(1) }
        };
        // Fills subtitles, switch states and the profile card now that _rows and the labels exist.
        ShowValues();
    }

    /// <summary>Имя цвета иконки → фирменный цвет страницы.</summary>
    private static Color ColorOf(string name) => name switch
    {
        "Red" => Ui.Red,
        "Amber" => Ui.Amber,
        "Sky" => Ui.Sky,
        "Soft" => Ui.Soft,
        _ => Ui.AccentText
    };

    /// <summary>Подпись у переключателей из каталога берётся по ключу заголовка.</summary>
    private static string ToggleSub(string title) => title switch
    {
        "Ждать уведомлений" => L.T("settings.hub.notify_wait_sub"),
        _ => L.T("settings.hub.tint_sub")
    };

    /// <summary>Переключатель с подсказкой рядом — иногда нужно объяснить, как его использовать.</summary>
    private View WithHint(Switch sw, string? hint)
    {
        // Without a hint, the switch is returned on its own with no wrapper.
        if (hint is null) return sw;
        var button = new Button
        {
            Text = "?",
            WidthRequest = 26, HeightRequest = 26, CornerRadius = 13, Padding = 0,
            VerticalOptions = LayoutOptions.Center
        };
        // The button takes the app's HintButton style only when that resource exists and is a
        // Style; otherwise it keeps the inline size and corner radius.
        if (Application.Current?.Resources.TryGetValue("HintButton", out var style) == true
            && style is Style s) button.Style = s;
        SemanticProperties.SetDescription(button, L.T("settings.hub.hint"));
        button.Clicked += async (_, _) =>
        {
            // A failing hint popup is logged by exception type only, so the click handler never
            // throws.
            try { await SettingsHints.ShowAsync(this, hint); }
            catch (Exception ex) { AppLog.Warn("UI", "подсказка в настройках: " + ex.GetType().Name); }
        };
        var stack = new HorizontalStackLayout { Spacing = 10, VerticalOptions = LayoutOptions.Center };
        stack.Add(button);
        stack.Add(sw);
        return stack;
    }

    /// <summary>Линия над строкой — граница группы, которую строка прячет вместе с собой.</summary>
    private static View? Separator(View row)
    {
        if (row.Parent is not Layout parent) return null;
        var i = parent.Children.IndexOf(row);
        // Takes the previous sibling as the line above the row. For a row at index 3, the view at
        // index 2 is returned. Index 0, or -1 for a row missing from the children, gives null.
        return i > 0 ? parent.Children[i - 1] as View : null;
    }

    /// <summary>«Администрирование» — только для админов: иначе её не видно и дорогу туда не показывают.</summary>
    private void ShowAdmin(bool visible)
    {
        if (_adminRow is null) return;
        // Each property is written only when the value differs, so the repeated calls from
        // OnAppearing leave unchanged views alone.
        if (_adminRow.IsVisible != visible) _adminRow.IsVisible = visible;
        if (_adminSep != null && _adminSep.IsVisible != visible) _adminSep.IsVisible = visible;
    }

    private Switch? _notifyWait;
    /// <summary>Раздел, который открыть поверх хаба при первом показе; null — никакой.</summary>
    private string? _openSection;
    private Label? _aboutVersion;
    private Label? _aboutLink;

    private async Task OpenRowAsync(string title)
    {
        // Support does not go through SettingsSections. It opens through the sign-in gate with the
        // localized title, and the Russian title is passed as an extra argument.
        if (title == "Техподдержка")
        {
            await Ui.OpenSignedIn(this, _api, L.T("journal.cat.msg_support"),
                async nav => await Controls.Nav.OpenSupportAsync(nav, this, _api),
                null, LangBook.Ru.T("journal.cat.msg_support"));
            return;
        }
        Page? page = null;
        // A section whose constructor throws is treated like a title with no page: it is logged,
        // then the unavailable alert is shown.
        try { page = SettingsSections.Make(title, _api); }
        catch (Exception ex) { AppLog.Warn("SET", "раздел настроек не создан: " + ex.GetType().Name); }
        if (page is null)
        {
            await DisplayAlert(title, L.T("settings.hub.unavailable"), "OK");
            return;
        }
        // Rows the catalog marks Online are pushed from inside Ui.OpenSignedIn as a callback. All
        // other rows are pushed directly, keeping the menu.
        var online = SettingsCatalog.Find(title)?.Online == true;
        if (online)
            await Ui.OpenSignedIn(this, _api, title, nav => Nav.Push(nav, page, keepMenu: true));
        else
            await Nav.Push(Navigation, page, keepMenu: true);
    }

    /// <summary>Профиль: нет входа — страница входа, иначе страница профиля.</summary>
    private async Task OpenProfileAsync()
    {
        // With no session, the login page opens instead of the profile.
        if (SignInGate.SignedOut(_api.State))
        {
            await Nav.OpenLoginAsync();
            return;
        }
        await Nav.OpenProfile(Navigation);
    }

    private static void OnTintToggled(bool on)
    {
        // Called only from the switch handler while _syncing is false, so it records user choices
        // and not refreshes.
        ChatSettings.TintUnchecked = on;
        AppLog.Info("SET", "приглушать непроверенное: " + (on ? "вкл" : "выкл"));
    }

    private static void OnNotifyWaitToggled(bool on)
    {
        NotifyWaitSettings.Enabled = on;
        AppLog.Info("SET", "ждать уведомлений: " + (on ? "вкл" : "выкл"));
    }

    private void ShowValues()
    {
        // Set for the whole refresh so the IsToggled writes below don't reach OnTintToggled. The
        // finally clears it even if a step throws.
        _syncing = true;
        try
        {
            // Each Set call is guarded separately, so one failing summary leaves the others
            // filled.
            Set("Трансляция", () => SettingsSummary.Broadcast(
                LiveBroadcastSettings.AutoOffHours, RecordingSettings.PulseEnabled));
            Set("Захват", () => SettingsSummary.CaptureUi(
                CaptureSettings.VoiceMilestoneKm, CaptureSettings.VoicePulseMinutes, null));
            Set("Запись трека", () => SettingsSummary.Recording(
                RecordingSettings.AutoResume, RecordingSettings.AutoResumeFreshnessMinutes));
            Set("Навигация", () => SettingsSummary.Navigation(NavigationSettings.GpsAlarm));
            Set("Звук и голос", () => SettingsSummary.Voice(VoiceSettings.VolumePercent, VoiceSettings.Duck));
            Set("Вид", () => SettingsSummary.View(FontSizes.Scale, RecordingSettings.MapTextScale));
            Set("Озвучка сообщений", NotifyVoiceLine);
            Set("Колесо", () => SettingsSummary.Wheel(LastWheel()));
            Set("Диагностика", () => L.T("settings.hub.diag_sub"));
            Set("Справка", () => L.T("settings.hub.help_sub"));
            Set("Техподдержка", () => L.T("settings.hub.support_sub"));
            Set("Администрирование", () => L.T("settings.hub.admin_sub"));
            // «Оповещение о падении» — без Set(): у её подписи ещё и цвет предупреждения.
            try
            {
                // The fall summary counts direct-message, SMS and group recipients. When it
                // reports Warn, the subtitle turns amber; otherwise it is muted.
                var falls = Controls.FallReach.SignedIn(_api);
                var fall = SettingsSummary.Fall(FallAlertSettings.MasterEnabled,
                    Controls.FallReach.Dm(falls).Count,
                    Controls.FallReach.Sms().Count,
                    Controls.FallReach.Groups(falls).Count);
                if (_rows.TryGetValue("Оповещение о падении", out var row))
                {
                    row.SetSub(fall.Text);
                    var col = fall.Warn ? Ui.Amber : Ui.Muted;
                    if (row.Sub.TextColor != col) row.Sub.TextColor = col;
                }
            }
            catch (Exception ex) { AppLog.Warn("SET", "подпись «Оповещение о падении»: " + ex.GetType().Name); }
            // Переключатели — к сохранённым значениям; _syncing не даёт принять это за действие пользователя.
            try { if (_tint.IsToggled != ChatSettings.TintUnchecked) _tint.IsToggled = ChatSettings.TintUnchecked; }
            catch { }
            // The switch is only written when it differs from the stored value, which avoids
            // raising Toggled without need.
            try { if (_notifyWait != null && _notifyWait.IsToggled != NotifyWaitSettings.Enabled) _notifyWait.IsToggled = NotifyWaitSettings.Enabled; }
            catch { }
            // Signed in means the state holds a token. Only then is the cached display name
            // passed, while region and wheel are passed either way.
            var signed = _api.State?.HasToken == true;
            var me = _api.CachedMe;
            var (title, sub, initials) = SettingsSummary.Profile(
                signed, signed ? me.ShownName : null, me.Region, me.Wheel);
            _profileTitle.Text = title;
            _profileSub.Text = sub;
            _profileInitial.Text = initials;
        }
        finally { _syncing = false; }
    }

    private bool _syncing;

    /// <summary>Подпись строки; нет такой строки — ничего не делаем, сбой — в лог.</summary>
    private void Set(string title, Func<string?> text)
    {
        // Titles absent from _rows are ignored. The text delegate runs only for rows that exist,
        // and its exceptions are logged by type.
        if (!_rows.TryGetValue(title, out var row)) return;
        try { row.SetSub(text()); }
        catch (Exception ex) { AppLog.Warn("SET", "подпись строки настроек: " + ex.GetType().Name); }
    }

    /// <summary>Сводка озвучки новых сообщений — из её хранилища.</summary>
    private static string NotifyVoiceLine()
    {
        // Opens the store from the app data directory on each refresh and summarises its two
        // flags.
        var store = NotifyWatchStore.Open(FileSystem.AppDataDirectory);
        return SettingsSummary.NotifyVoice(store.Enabled, store.VoiceEnabled);
    }

    /// <summary>Последнее известное колесо — так сводка не требует подключения.</summary>
    private static string? LastWheel()
    {
        try
        {
            // Picks the wheel with the greatest LastSeenUtc, compared as ordinal strings. No
            // service, an empty store or any exception gives null to the summary.
            return IPlatformApplication.Current?.Services?.GetService<WheelSession>()?
                .Store.All()
                .OrderByDescending(w => w.LastSeenUtc, StringComparer.Ordinal)
                .FirstOrDefault()?.Title;
        }
        catch { return null; }
    }

    /// <summary>«О приложении» — версия билда и состояние подключения.</summary>
    private View About()
    {
        var stack = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(16, 6, 16, 24) };
        stack.Add(_aboutVersion = new Label
        {
            TextColor = Ui.Soft, FontSize = 14, HorizontalOptions = LayoutOptions.Center
        });
        stack.Add(_aboutLink = new Label
        {
            FontSize = 13, HorizontalOptions = LayoutOptions.Center
        });
        // Fills the labels right after creating them. OnAppearing calls ShowAbout again so the
        // connection state stays current.
        ShowAbout();
        return stack;
    }

    private void ShowAbout()
    {
        try
        {
            _aboutVersion.Text = "EUC Community " + AppInfo.ProjectVersion;
            var app = IPlatformApplication.Current?.Services?
                .GetService<AppState>();
            // Without an AppState service, the state counts as NotSignedIn: the text is "" plus
            // null, which is empty, and the colour falls to Muted.
            var link = app?.State ?? AppLink.NotSignedIn;
            _aboutLink.Text = (app == null ? "" : app.Icon() + " ") + app?.ShortLabel();
            // Signed in but offline shows AmberText, online shows OkText, and any other state is
            // muted.
            _aboutLink.TextColor = link switch
            {
                AppLink.SignedInOffline => Ui.AmberText,
                AppLink.SignedInOnline => Ui.OkText,
                _ => Ui.Muted
            };
        }
        catch (Exception ex) { AppLog.Warn("UI", "настройки: «о приложении» не показано: " + ex.GetType().Name); }
    }

    private View Profile()
    {
        _profileInitial = new Label
        {
            TextColor = Ui.AccentText, FontSize = 20, FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        };
        // InputTransparent on the avatar and on the text column lets taps fall through to the
        // card's tap handler.
        var avatar = new Border
        {
            WidthRequest = 48, HeightRequest = 48, StrokeThickness = 0,
            StrokeShape = Ui.Round(24), BackgroundColor = Ui.AccentChip,
            Content = _profileInitial, InputTransparent = true
        };
        _profileTitle = new Label
        {
            TextColor = Ui.Ink, FontSize = 17, FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 1
        };
        _profileSub = new Label
        {
            TextColor = Ui.Muted, FontSize = 13, LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        var column = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        column.Add(_profileTitle);
        column.Add(_profileSub);
        // Avatar and chevron columns size to their content. The middle column takes the rest, and
        // its labels truncate to one line.
        var row = new Grid
        {
            Padding = new Thickness(14, 0), ColumnSpacing = 14,
            ColumnDefinitions =
                { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star),
                  new ColumnDefinition(GridLength.Auto) }
        };
        var chevron = new LineIcon("chevron", Ui.Chevron, 18, 1.8);
        Grid.SetColumn(avatar, 0);
        Grid.SetColumn(column, 1);
        Grid.SetColumn(chevron, 2);
        row.Add(avatar);
        row.Add(column);
        row.Add(chevron);
        var card = Ui.Card(row);
        card.HeightRequest = 76;
        // The whole card is the tap target and runs OpenProfileAsync.
        Ui.Tap(card, OpenProfileAsync, "профиль из настроек");
        SemanticProperties.SetDescription(card, L.T("profile.title"));
        return card;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs on every appearance, including returns from sections pushed on top, so subtitles
        // show values changed there.
        ShowValues();
        ShowAbout();
        // Роль ещё не пришла (первый запуск с токеном) — догружаем и тогда прячем/показываем.
        if (_api.MyRole is null && _adminRow != null)
            Task.Run(async () =>
            {
                // The role is fetched off the UI thread. ShowAdmin is posted back to the main
                // thread only when EnsureRoleAsync returns true, and a failure leaves the row as
                // it was.
                try { if (await _api.EnsureRoleAsync()) MainThread.BeginInvokeOnMainThread(() => ShowAdmin(_api.IsSupervisor)); }
                catch { /* сеть/разбор — оставим как есть */ }
            });
        else ShowAdmin(_api.IsSupervisor);
        AppLog.Mark("NAV", "настройки: построены");
        // Открыт сразу на разделе: раздел встаёт в Navigation поверх хаба, один раз.
        if (_openSection is { } section)
        {
            // Cleared before the section opens, so returning from that section to the hub does not
            // open it again.
            _openSection = null;
            MainThread.BeginInvokeOnMainThread(async () => await OpenRowAsync(section));
        }
    }
}
