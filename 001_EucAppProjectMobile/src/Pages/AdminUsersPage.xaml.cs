/*
 * Lets a supervisor list, search, create and edit user accounts, and credit a user's capture
 * tracks. OnAppearing checks the role, then ReloadListAsync fills the list with cards built by
 * MakeUserCard. Tapping a card or Add calls OpenEditor, which records the target in _editing and
 * swaps the list section for the edit section. OnSaveClicked either creates or updates depending
 * on _editing, and keeps the last login and password for the copy button. Inside the editor,
 * OnTracksClicked loads tracks whose cards call the two replay methods, which reload the track
 * list after a successful credit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages
{
    // Администрирование пользователей: список, создание и редактирование.
    // Доступно только супервизору — проверка через EnsureRoleAsync.
    public partial class AdminUsersPage : ContentPage
    {
        /// <summary>
        /// Array order matches the picker indexes used in OpenEditor and OnSaveClicked: index 0 is
        /// "user" or "active", index 1 is "supervisor" or "blocked".
        /// </summary>
        private static readonly string[] RoleNames = ["Пользователь", "Супервизор"];
        private static readonly string[] StatusNames = ["Активен", "Заблокирован"];

        private readonly ApiClient _api;
        // null = создание нового пользователя; иначе — редактирование _editing.
        private AdminUserDto? _editing;
        // Последние данные на панели — для кнопки «скопировать логин и пароль».
        private string? _lastLogin;
        private string? _lastPassword;

        /// <summary>
        /// Builds the breadcrumb trail and fills both pickers once; the last crumb has no action
        /// because it is the current page.
        /// </summary>
        public AdminUsersPage(ApiClient api)
        {
            InitializeComponent();
            _api = api;
            Crumbs.SetPath(
                ("Главная", () => Nav.GoHome(Navigation)),
                ("Настройки", () => Nav.GoToSection(Navigation)),
                ("Администрирование", null)
            );
            RolePicker.ItemsSource = RoleNames;
            StatusPicker.ItemsSource = StatusNames;
        }

        /// <summary>
        /// Runs every time the page appears, so the list is re-fetched after returning from another
        /// page; any exception is swallowed so the page stays open.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                // When the role check returns false the user is told and the page is popped before
                // any list request is made.
                if (!await _api.EnsureRoleAsync())
                {
                    await DisplayAlert("Администрирование", "Доступно только супервизору.", "Ок");
                    await Navigation.PopAsync();
                    return;
                }
                await ReloadListAsync();
            }
            catch { /* страница не должна падать */ }
        }

        /// <summary>
        /// Shows a loading label, clears old cards, then fetches with the current search text; a
        /// null result (failed request) and an empty list get different messages, and the label is
        /// hidden only when there are cards to show.
        /// </summary>
        private async Task ReloadListAsync()
        {
            ListStatusLabel.IsVisible = true;
            ListStatusLabel.Text = "Загрузка…";
            // Clearing before the await keeps stale cards from staying on screen while the new
            // list loads or if the request fails.
            UsersHost.Clear();
            var users = await _api.AdminListUsersAsync(SearchEntry.Text);
            if (users == null)
            {
                ListStatusLabel.Text = "Не удалось получить список (сеть или доступ).";
                return;
            }
            if (users.Count == 0)
            {
                ListStatusLabel.Text = "Никого не найдено.";
                return;
            }
            ListStatusLabel.IsVisible = false;
            foreach (var u in users)
                UsersHost.Add(MakeUserCard(u));
        }

        /// <summary>
        /// Builds a tappable card with three rows: display name (or nickname if the display name is
        /// blank) with build version and status in row 0, handle and e-mail in row 1, presence line
        /// in row 2.
        /// </summary>
        private View MakeUserCard(AdminUserDto u)
        {
            // v2.0.29: рядом с именем — версия сборки клиента (с сервера).
            string ver = PresenceRule.ShortVersion(u.AppVersion);
            // The version is compared with the available update version, or the app's own project
            // version when none is known; if it is behind, the version text is drawn in amber
            // instead of the muted colour.
            bool behind = PresenceRule.VersionBehind(u.AppVersion, UpdateNotice.Available ?? EucAppProject.Shared.AppInfo.ProjectVersion);
            var nick = new Label
            {
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        new Span { Text = string.IsNullOrWhiteSpace(u.DisplayName) ? u.Nickname : u.DisplayName, FontAttributes = FontAttributes.Bold, TextColor = Res<Color>("TextBody") },
                        new Span { Text = "  (" + ver + ")", FontSize = 12, TextColor = behind ? Ui.AmberText : Res<Color>("TextMuted") }
                    }
                },
                LineBreakMode = LineBreakMode.TailTruncation
            };
            var status = new Label { FontSize = 12 };
            // Status priority: blocked wins over supervisor, so a blocked supervisor shows only as
            // blocked; the tester mark is appended afterwards in every case.
            if (u.Status == "blocked")
            {
                status.Text = "⛔ заблокирован";
                status.TextColor = Res<Color>("Danger");
            }
            else if (u.Role == "supervisor")
            {
                status.Text = "🛡 супервизор";
                status.TextColor = Res<Color>("GoldBright");
            }
            else
            {
                status.Text = "активен";
                status.TextColor = Res<Color>("TextMuted");
            }
            // Categories may be null, which is treated as not a tester.
            if (u.Categories?.Contains("tester") ?? false)
                status.Text += "  ·  тестер";
            var meta = new Label
            {
                Text = "@" + u.Nickname + (string.IsNullOrWhiteSpace(u.Email) ? "" : "  ·  " + u.Email),
                TextColor = Res<Color>("TextMuted"),
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Строка присутствия: платформа (если известна), значки и давность.
            var now = DateTime.UtcNow;
            // The same UTC "now" is passed to both Online and Describe so the icons and the
            // elapsed-time text agree.
            bool online = PresenceRule.Online(u.LastSeenAt, now);
            string platform = PresenceRule.PlatformLabel(u.LastPlatform);
            // When the platform label is empty the whole "icon platform ·" prefix is left out
            // rather than leaving a dangling separator.
            string platformPart = platform.Length > 0
                ? PresenceRule.PlatformIcon(u.LastPlatform) + " " + platform + "  ·  "
                : "";
            var presence = new Label
            {
                Text = platformPart + PresenceRule.Icons(online, u.Activity) + "  " + PresenceRule.Describe(u.LastSeenAt, now),
                TextColor = online ? Res<Color>("TextBody") : Res<Color>("TextMuted"),
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation
            };

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnSpacing = 8
            };
            grid.Add(nick, 0, 0);
            grid.Add(status, 1, 0);
            // Rows 1 and 2 span both columns so the e-mail and presence text can use the width the
            // status label takes in row 0.
            grid.Add(meta, 0, 1); Grid.SetColumnSpan(meta, 2);
            grid.Add(presence, 0, 2); Grid.SetColumnSpan(presence, 2);

            var card = new Border
            {
                Content = grid,
                Margin = new Thickness(0, 4)
            };
            // The shared "Card" style is applied only if the application resources contain it and
            // it really is a Style; otherwise the border keeps default styling.
            if (Application.Current?.Resources.TryGetValue("Card", out var st) == true && st is Style cst)
                card.Style = cst;

            var tap = new TapGestureRecognizer();
            // The handler captures this card's DTO, so the editor opens with the data as it was
            // when the list was loaded.
            tap.Tapped += (_, _) => OpenEditor(u);
            card.GestureRecognizers.Add(tap);
            return card;
        }

        /// <summary>
        /// Looks a key up in application resources; returns null when there is no current
        /// application, the key is missing, or the value is not of type T.
        /// </summary>
        private static T? Res<T>(string key) where T : class
            => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as T : default;

        /// <summary>
        /// Search re-runs the full list request with the entry text; errors are ignored.
        /// </summary>
        private async void OnSearchCompleted(object? s, EventArgs e)
        {
            try { await ReloadListAsync(); } catch { }
        }

        private void OnAddClicked(object? s, EventArgs e) => OpenEditor(null);

        // Вкладка «Модерация»: открываем её и убираем эту страницу из стека.
        private async void OnModerationTabTapped(object sender, TappedEventArgs e)
        {
            try
            {
                var nav = Navigation;
                await Nav.OpenAdminModeration(nav, _api, "violation");
                nav.RemovePage(this);
            }
            catch { }
        }

        /// <summary>
        /// Passing null prepares a blank creation form; passing a user fills the form from that
        /// DTO. In both cases saved credentials, the copy button and any previously loaded tracks
        /// are reset so nothing from the last user remains.
        /// </summary>
        private void OpenEditor(AdminUserDto? user)
        {
            _editing = user;
            _lastLogin = _lastPassword = null;
            CopyCredsButton.IsVisible = false;
            // v2.0.16: «Треки захвата» — только для существующего пользователя.
            TracksButton.IsVisible = user != null;
            TracksHost.Clear();
            TracksHost.IsVisible = false;
            TracksStatusLabel.IsVisible = false;
            if (user == null)
            {
                EditTitleLabel.Text = "Новый пользователь";
                EditNameEntry.Text = "";
                EditEmailEntry.Text = "";
                EditPassEntry.Text = "";
                RolePicker.SelectedIndex = 0;
                StatusPicker.SelectedIndex = 0;
                TesterSwitch.IsToggled = false;
                TesterSwitch.IsEnabled = true;
                SaveButton.Text = "Создать";
            }
            else
            {
                EditTitleLabel.Text = "Редактирование @" + user.Nickname;
                EditNameEntry.Text = user.DisplayName ?? "";
                EditEmailEntry.Text = user.Email ?? "";
                EditPassEntry.Text = "";
                // Any role other than "supervisor" maps to index 0, and any status other than
                // "blocked" maps to index 0.
                RolePicker.SelectedIndex = user.Role == "supervisor" ? 1 : 0;
                StatusPicker.SelectedIndex = user.Status == "blocked" ? 1 : 0;
                // null = категории неизвестны — переключатель «тестер» заблокирован.
                TesterSwitch.IsToggled = user.Categories?.Contains("tester") ?? false;
                // With unknown categories the switch is disabled, and OnSaveClicked then sends
                // null categories so the server value is left alone.
                TesterSwitch.IsEnabled = user.Categories != null;
                SaveButton.Text = "Сохранить";
            }
            ListSection.IsVisible = false;
            EditSection.IsVisible = true;
        }

        /// <summary>
        /// Returning to the list reloads it so changes made in the editor show up on the cards.
        /// </summary>
        private async void OnBackToListClicked(object? s, EventArgs e)
        {
            EditSection.IsVisible = false;
            ListSection.IsVisible = true;
            try { await ReloadListAsync(); } catch { }
        }

        /// <summary>
        /// Fills the password field with 10 characters drawn by the cryptographic random generator
        /// from a 54-character alphabet that leaves out look-alike characters such as 0, O, 1, l
        /// and I.
        /// </summary>
        private void OnGenPassClicked(object? s, EventArgs e)
        {
            const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
            Span<char> buf = stackalloc char[10];
            for (int i = 0; i < buf.Length; i++) buf[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            EditPassEntry.Text = new string(buf);
        }

        /// <summary>
        /// One handler for both modes. Validation alerts return early; the inner finally re-enables
        /// Save on every path, including early returns and failed requests.
        /// </summary>
        private async void OnSaveClicked(object? s, EventArgs e)
        {
            try
            {
                var displayName = (EditNameEntry.Text ?? "").Trim();
                var email = (EditEmailEntry.Text ?? "").Trim();
                var pass = EditPassEntry.Text ?? "";
                var role = RolePicker.SelectedIndex == 1 ? "supervisor" : "user";
                var status = StatusPicker.SelectedIndex == 1 ? "blocked" : "active";

                // Only a lower bound on the trimmed name is checked here; a one-letter name is
                // rejected before any request.
                if (displayName.Length < 2)
                {
                    await DisplayAlert("Проверка", "Имя: от 2 до 32 символов.", "Ок");
                    return;
                }

                SaveButton.IsEnabled = false;
                try
                {
                    if (_editing == null)
                    {
                        if (pass.Length < 6)
                        {
                            await DisplayAlert("Проверка", "Пароль: минимум 6 символов.", "Ок");
                            return;
                        }
                        // On create a blank e-mail is sent as null, while on edit the trimmed
                        // string, possibly empty, is sent as is.
                        var (created, text) = await _api.AdminCreateUserAsync(
                            new AdminCreateUserRequest(displayName, string.IsNullOrWhiteSpace(email) ? null : email, pass, role, status));
                        if (created == null)
                        {
                            await DisplayAlert("Не получилось", text ?? "Неизвестная ошибка", "Ок");
                            return;
                        }
                        // «Тестер» ставим сразу второй операцией.
                        if (TesterSwitch.IsToggled)
                        {
                            // Categories are set with a follow-up update whose other fields are
                            // all null; if it fails, the user still exists and the original
                            // created DTO is kept.
                            var (with, err) = await _api.AdminUpdateUserAsync(created.Id,
                                new AdminUpdateUserRequest(null, null, null, null, null, ["tester"]));
                            if (with != null) created = with;
                            else await DisplayAlertAsync("Тестер", "Пользователь создан, но «тестер» не поставлен: " + (err ?? "ошибка"), "Ок");
                        }
                        // Setting _editing turns the open panel into edit mode, so pressing Save
                        // again updates this user instead of creating a duplicate.
                        _editing = created;
                        // The login shown and copied is the e-mail when present, otherwise the
                        // nickname.
                        _lastLogin = string.IsNullOrWhiteSpace(created.Email) ? created.Nickname : created.Email;
                        _lastPassword = pass;
                        CopyCredsButton.IsVisible = true;
                        EditTitleLabel.Text = "Создан @" + created.Nickname;
                        SaveButton.Text = "Сохранить";
                        // Панель не закрываем — пароль виден, можно скопировать.
                        await DisplayAlert("Готово",
                            $"Пользователь создан.\nЛогин: {_lastLogin}\nПароль: {pass}\n\n" +
                            "Кнопка «Копировать» положит их в буфер.", "Ок");
                        return;
                    }

                    // Редактирование.
                    // Пароль — только если введён (пусто = не менять).
                    if (pass.Length > 0 && pass.Length < 6)
                    {
                        await DisplayAlert("Проверка", "Новый пароль: минимум 6 символов (или оставьте пустым).", "Ок");
                        return;
                    }
                    // Example of the categories decision: was not a tester and switch now on gives
                    // ["tester"]; was a tester and switch off gives an empty list; no change, or a
                    // disabled switch, gives null.
                    var wasTester = _editing.Categories?.Contains("tester") ?? false;
                    var cats = TesterSwitch.IsEnabled && TesterSwitch.IsToggled != wasTester
                        ? (TesterSwitch.IsToggled ? ["tester"] : new List<string>())
                        : null;                       // null — не трогать
                    var (updated, editErr) = await _api.AdminUpdateUserAsync(_editing.Id,
                        new AdminUpdateUserRequest(displayName, email, role, status,
                            pass.Length == 0 ? null : pass, cats));
                    if (updated == null)
                    {
                        await DisplayAlert("Не получилось", editErr ?? "Неизвестная ошибка", "Ок");
                        return;
                    }
                    _editing = updated;
                    // Credentials are offered for copying only when a new password was actually
                    // sent in this save.
                    if (pass.Length > 0)
                    {
                        _lastLogin = string.IsNullOrWhiteSpace(updated.Email) ? updated.Nickname : updated.Email;
                        _lastPassword = pass;
                        CopyCredsButton.IsVisible = true;
                    }
                    await DisplayAlert("Готово", "Изменения сохранены.", "Ок");
                    return;
                }
                finally
                {
                    SaveButton.IsEnabled = true;
                }
            }
                catch { }
        }

        // v2.0.16: треки захвата пользователя за последние 60 дней.
        private async void OnTracksClicked(object? s, EventArgs e)
        {
            try
            {
                if (_editing == null) return;
                TracksButton.IsEnabled = false;
                TracksStatusLabel.Text = "Загружаю треки…";
                TracksStatusLabel.IsVisible = true;
                try
                {
                    var (tracks, err) = await _api.AdminCaptureTracksAsync(_editing.Nickname);
                    TracksHost.Clear();
                    if (err != null) { TracksStatusLabel.Text = err; return; }
                    if (tracks == null || tracks.Count == 0)
                    {
                        TracksStatusLabel.Text = "Треков захвата за последние 60 дней нет.";
                        return;
                    }
                    // Counts tracks that have points but no credit time, e.g. three tracks where
                    // one is credited and one has zero points give "not credited: 1".
                    int pending = tracks.Count(t => t.CreditedAt == null && t.Points > 0);
                    TracksStatusLabel.Text = $"Треков: {tracks.Count}, из них не зачтено: {pending}";
                    foreach (var t in tracks)
                        TracksHost.Add(MakeTrackCard(t));
                    TracksHost.IsVisible = true;
                }
                finally { TracksButton.IsEnabled = true; }
            }
                catch { }
        }

        // Карточка трека захвата: даты, длина, точки, зачёт; кнопки «Зачесть» и «С точки».
        private View MakeTrackCard(AdminTrackDto t)
        {
            var title = new Label
            {
                Text = $"{t.StartedAt.ToLocalTime():dd.MM HH:mm} — {t.UpdatedAt.ToLocalTime():HH:mm}  ·  {t.LengthM / 1000.0:0.#} км  ·  точек {t.Points}",
                FontAttributes = FontAttributes.Bold,
                TextColor = Res<Color>("TextBody"),
                LineBreakMode = LineBreakMode.WordWrap
            };
            var meta = new Label
            {
                Text = (t.CreditedAt is { } c ? $"зачтён {c.ToLocalTime():dd.MM HH:mm}" + (t.CreditedM2 is { } m2 ? $", {m2 / 10000.0:0.##} га" : "") : "не зачтён")
                       + $"  ·  {t.State}  ·  петель {t.LoopsDuring}" + (string.IsNullOrWhiteSpace(t.Device) ? "" : "  ·  " + t.Device),
                TextColor = Res<Color>("TextMuted"),
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap
            };
            var replay = new Button { Text = "Зачесть" };
            replay.Clicked += async (_, _) => await ReplayTrackAsync(t, replay);
            var from = new Button { Text = "С точки" };
            from.Clicked += async (_, _) => await ReplayTrackFromAsync(t, from);
            // Зачитывать нечего, если в треке нет точек.
            replay.IsEnabled = from.IsEnabled = t.Points > 0;
            var card = new Border
            {
                Content = new VerticalStackLayout
                {
                    Spacing = 4,
                    Children = { title, meta, new HorizontalStackLayout { Spacing = 8, Children = { replay, from } } }
                },
                Margin = new Thickness(0, 4)
            };
            if (Application.Current?.Resources.TryGetValue("Card", out var st) == true && st is Style cst)
                card.Style = cst;
            return card;
        }

        // v2.0.16: зачёт трека как петли от имени пользователя.
        private async Task ReplayTrackAsync(AdminTrackDto t, Button btn)
        {
            try
            {
                if (_editing == null) return;
                if (!await DisplayAlert("Зачесть трек?",
                        $"Трек @{_editing.Nickname} от {t.StartedAt.ToLocalTime():dd.MM HH:mm} " +
                        $"({t.LengthM / 1000.0:0.#} км, точек {t.Points}) будет зачтён как петля от его имени. " +
                        $"Чужая земля под петлёй отрежется — это необратимо.", "Зачесть", "Отмена"))
                    return;
                btn.IsEnabled = false;
                try
                {
                    var (resp, err) = await _api.AdminCaptureReplayAsync(_editing.Nickname, trackId: t.Id);
                    var r = resp?.Result;
                    if (r != null)
                    {
                        await DisplayAlert("Зачтено", $"Точек {resp!.Points}. {Services.CaptureFormat.Captured(r)}", "Ок");
                        OnTracksClicked(this, EventArgs.Empty);
                    }
                    else
                        await DisplayAlert("Не зачтено", err ?? "Пустой ответ сервера", "Ок");
                }
                finally { btn.IsEnabled = true; }
            }
            catch { }
        }

        // Зачёт трека начиная с номера точки: контур от неё до конца трека
        // (конец не выбираем).
        private async Task ReplayTrackFromAsync(AdminTrackDto t, Button btn)
        {
            try
            {
                if (_editing == null) return;
                var input = await DisplayPromptAsync(
                    "Зачесть с точки",
                    "Номер точки следа, с которой начинается петля: точки до неё в зачёт не идут, " +
                    "петля — от этой точки до последней точки трека (конец не выбрать) и прямая " +
                    "назад к ней; разрывы внутри сервер соединит прямыми. Номер подскажет разбор журнала.",
                    "Дальше", "Отмена", placeholder: "номер точки", maxLength: 9, keyboard: Keyboard.Numeric);
                // The prompt returns null when Cancel is pressed, which ends the flow without a
                // message.
                if (input == null) return;
                if (!AdminReplayRule.TryFromSeq(input, out var from))
                {
                    await DisplayAlert("Зачесть с точки", "Нужен номер точки — целое число больше нуля.", "Ок");
                    return;
                }
                if (!await DisplayAlert("Зачесть трек с точки?",
                        AdminReplayRule.ConfirmText(_editing.Nickname, t.StartedAt.ToLocalTime(),
                            t.UpdatedAt.ToLocalTime(), t.LengthM / 1000.0, from),
                        "Зачесть", "Отмена"))
                    return;
                btn.IsEnabled = false;
                try
                {
                    var (resp, err) = await _api.AdminCaptureReplayAsync(_editing.Nickname, trackId: t.Id, fromSeq: from);
                    var r = resp?.Result;
                    if (r != null)
                    {
                        await DisplayAlertAsync("Зачтено", $"С точки №{from}: точек {resp!.Points}. " +
                            $"{Services.CaptureFormat.Captured(r)}", "Ок");
                        OnTracksClicked(this, EventArgs.Empty);
                    }
                    else
                        await DisplayAlertAsync("Не зачтено", err ?? "Пустой ответ сервера", "Ок");
                }
                finally { btn.IsEnabled = true; }
            }
            catch (Exception ex) { AppLog.Warn("ADMIN", "зачёт с точки: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Both values are set only after a successful create or a password change, so the copy
        /// does nothing until then.
        /// </summary>
        private async void OnCopyCredsClicked(object? s, EventArgs e)
        {
            try
            {
                if (_lastLogin == null || _lastPassword == null) return;
                await Clipboard.SetTextAsync($"Логин: {_lastLogin}\nПароль: {_lastPassword}");
                await DisplayAlert("Скопировано", "Логин и пароль в буфере обмена — вставьте в мессенджер.", "Ок");
            }
                catch { }
        }

        /// <summary>
        /// Exceptions during back navigation are logged by type name instead of being silently
        /// dropped.
        /// </summary>
        private async void OnBackClicked(object? s, EventArgs e)
        {
            try { await Nav.Back(Navigation, this); }
            catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
        }
    }
}
