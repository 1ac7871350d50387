/*
 * Shows the signed-in user's profile: name, login, avatar and photo gallery, home region, wheel
 * model, rider weight, and wallet and clan summaries. Region and wheel save themselves with no
 * save button. LoadProfile fetches the profile once per sign-in generation and stores the server's
 * copy in _saved, and every later save compares what is on screen (Current) against that copy.
 * SaveAsync merges triggers: while a RunSaveAsync is running, a new trigger sets _again, so the
 * loop sends the latest fields once more. Leaving the page saves any pending change and asks
 * before throwing away a failed save; logout and account deletion set _closing so that no further
 * saves start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Graphics;
using EucAppProject.Mobile.Controls;
using EucAppProject.Shared;
using EucAppProject.Mobile.Services;
using static EucAppProject.Mobile.Controls.Ui;

namespace EucAppProject.Mobile.Pages;

// Профиль: явного «Сохранить» нет — поля сохраняются сами.
public partial class ProfilePage : ContentPage
{
    /// <summary>
    /// Used both as the ClassId of the "?" button next to the name and as the key passed to
    /// SettingsHints.ShowAsync.
    /// </summary>
    public const string NameHintKey = "profile_name";

    /// <summary>
    /// Every server call goes through this client, and its AuthGeneration decides when the profile
    /// has to be fetched again.
    /// </summary>
    readonly ApiClient _api;
    /// <summary>
    /// Region currently chosen on screen; it is set by LoadProfile and by the region picker's
    /// callback, and is half of what Current() compares with _saved.
    /// </summary>
    Guid? _homeNodeId;
    Row _nameRow;      // подпись под именем в строке = отображаемое имя
    Row _loginRow;     // логин для входа
    /// <summary>
    /// _login feeds the name checks (ShowsLogin, Problem) and the delete confirmation, where an
    /// empty value means the profile has not loaded yet.
    /// </summary>
    string _name = "", _login = "";
    /// <summary>
    /// Display path of the chosen region; after a save it is replaced from the server only if the
    /// region did not change while the request was running.
    /// </summary>
    string _homeRegionPath;
    /// <summary>
    /// Gates autosave, the region picker and the wheel TextChanged status reset, because all of
    /// them compare with _saved, which only exists after a load.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// Set at the start of LoadProfile; since _loaded stays false when the fetch fails, the next
    /// appearance still retries even though the generation matches.
    /// </summary>
    int _loadedGen;    // ApiClient.AuthGeneration при последней загрузке

    // Что уже на сервере — сравнение всегда с ЭТИМ, не с «последним
    // отправленным», иначе отмены гонятся друг за другом и поздний ответ
    // перезаписывает свежий выбор.
    ProfileFields _saved;
    /// <summary>
    /// The running RunSaveAsync task; callers arriving during a save get this same task back and
    /// await its result.
    /// </summary>
    Task<bool> _inflight;
    /// <summary>
    /// Set when a save is asked for while one is running; RunSaveAsync checks it after each request
    /// to decide on another pass.
    /// </summary>
    bool _again;
    bool _closing;    // закрываемся: новые сохранения не стартуют
    bool _discarded;   // выбрали «уйти без сохранения» — сохранение не лезет вдогонку
    /// <summary>
    /// Last status shown: TextChanged leaves a Saving label alone, and a tap on the status retries
    /// only when it is Failed.
    /// </summary>
    ProfileSaveState _state;

    /// <summary>
    /// Local copy of the server's gallery list, replaced as a whole on every server reply; its
    /// order is also the index order used by the photo viewer.
    /// </summary>
    readonly List<UserPhotoDto> _photos = new();
    /// <summary>
    /// Shared by upload, removal and the photo menu so that a new photo action returns at once
    /// while another holds the flag.
    /// </summary>
    bool _photosBusy;
    Row _regionRow;
    Row _walletRow;
    Row _clanRow;
    Row _weightRow;
    /// <summary>
    /// Stops LeaveAsync from running twice when back is pressed again while a save or a dialog is
    /// still awaited.
    /// </summary>
    bool _leaving;
    /// <summary>
    /// Blocks a second delete flow while the first is still uploading logs or waiting for the
    /// server.
    /// </summary>
    bool _deleting;

    // Колесо — Entry прямо в строке, без кнопки «Сохранить».
    readonly Entry _wheelEntry = new()
    {
        Placeholder     = L.T("profile.wheel.placeholder"),
        MaxLength       = 60,
        ReturnType      = Microsoft.Maui.ReturnType.Done,
        TextColor       = Ui.Body,
        PlaceholderColor = Ui.Muted,
        FontSize        = 15,
        BackgroundColor = Colors.Transparent,
        Margin          = new Thickness(-4, 0, 0, 0),
    };

    /// <summary>
    /// Rows are built once here; their contents are filled in later by OnAppearing, once the
    /// profile has loaded.
    /// </summary>
    public ProfilePage(ApiClient api)
    {
        InitializeComponent();
        _api = api;
        BuildRows();
    }

    /// <summary>
    /// Builds every row of the page, wiring each tappable row to its action; subtitles start as
    /// placeholders ("…") until the profile loads.
    /// </summary>
    void BuildRows()
    {
        _regionRow = new Row("pin", Ui.Accent, L.T("profile.region"),
            L.T("profile.region.none"), PickRegionAsync, null, LangBook.Ru.T("profile.region"));
        // Small round "?" button placed at the end of the name row; it opens the explanation of
        // how the display name differs from the login.
        var nameHint = new Button
        {
            Text = "?", ClassId = NameHintKey, WidthRequest = 32, HeightRequest = 32,
            Padding = 0, CornerRadius = 16,
            BackgroundColor = Ui.Edge, TextColor = Ui.Accent,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center,
        };
        nameHint.Clicked += async (_, _) =>
        {
            // The handler is an async lambda with no caller to observe it, so any failure of the
            // hint is swallowed here rather than allowed to escape.
            try { await SettingsHints.ShowAsync(this, NameHintKey); } catch { }
        };
        _nameRow = new Row("user", Ui.Accent, L.T("profile.name"), "…", EditNameAsync,
            nameHint, "Имя");

        _loginRow = new Row("shield", Ui.Soft, L.T("profile.login"), "…", null, null, "Логин для входа");

        // Колесо — в ТОЙ ЖЕ карточке, что остальные поля профиля, отдельной
        // строкой (не отдельным «экраном»): рядом с Регионом и Весом.
        var wheelRow = new Grid
        {
            Padding = new Thickness(14, 6, 10, 2),
            ColumnSpacing = 14,
            MinimumHeightRequest = 58,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
        };
        // Icon in the auto-sized first column and title plus entry in the star column, matching
        // the layout of the other profile rows.
        wheelRow.Add(new LineIcon("wheel", Ui.Accent, 22) { VerticalOptions = LayoutOptions.Center }, 0, 0);
        wheelRow.Add(new VerticalStackLayout
        {
            Spacing = 0, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = L.T("profile.wheel"), TextColor = Ui.Ink, FontSize = 16 },
                _wheelEntry,
            },
        }, 1, 0);
        // The entry has no label of its own, so screen readers get the field title as its
        // description.
        SemanticProperties.SetDescription(_wheelEntry, L.T("profile.wheel"));
        // «готово» на клавиатуре сохраняет; уход из поля тоже.
        _wheelEntry.Completed += (_, _) => SaveAsync("колесо, готово");
        // Both Completed and Unfocused can fire for one edit; the second call finds either a save
        // already running (and sets _again) or no difference from _saved, so only one request goes
        // out.
        _wheelEntry.Unfocused += (_, _) => SaveAsync("колесо, ушли из поля");
        // When the typed text starts to differ from the server copy, any stale "Saved" is replaced
        // by Idle. This is skipped before load, because LoadProfile sets the text itself, and
        // skipped during Saving, so the in-progress label stays.
        _wheelEntry.TextChanged += (_, _) =>
        {
            if (_loaded && _state != ProfileSaveState.Saving
                && ProfileAutoSave.Differs(_saved, Current()))
                ShowSaveState(ProfileSaveState.Idle);
        };

        // Wallet and clan rows open their own pages; their subtitles are replaced by
        // ShowWalletAsync on every appearance.
        _walletRow = new Row("gem", Ui.Amber, WalletRules.Title(L.Book),
            L.T("profile.wallet_sub"), () => Nav.Push(Navigation, new WalletPage(_api)), null, "Кошелёк");
        _clanRow = new Row("people", Ui.Accent, ClanRules.Title(L.Book),
            L.T("profile.clan_sub"), () => Nav.Push(Navigation, new ClanPage(_api)), null, "Клан");
        // Weight is kept in the local garage rather than the server profile, so its subtitle is
        // computed now and recomputed after each edit.
        _weightRow = new Row("user", Ui.Soft, GarageText.WeightTitle, WeightSub(),
            EditWeightAsync, null, "Вес с экипировкой");

        // Two cards: personal fields first, then wallet and clan.
        FieldsHost.Content = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                Ui.Rows(_nameRow, _loginRow, _regionRow, wheelRow, _weightRow),
                Ui.Rows(_walletRow, _clanRow),
            },
        };
        // Пароль меняют редко — отдельная строка, а не рядом с Регионом/Весом.
        PasswordHost.Content = Ui.Rows(
            new Row("shield", Ui.Soft, L.T("profile.change_password"), null,
                () => Nav.Push(Navigation, new ChangePasswordPage(_api)), null,
                LangBook.Ru.T("profile.change_password")));
    }

    /// <summary>
    /// Reads the rider weight from the garage in kilograms and formats it with "0.#", so 72.5 shows
    /// as "72.5" and 72.0 as "72"; no garage, no weight or an exception gives the "not set" text
    /// with its hint.
    /// </summary>
    static string WeightSub()
    {
        double? kg = null;
        // A failure while reading the garage is treated the same as no weight set.
        try { kg = Nav.Garage?.RiderWeightKg; } catch { }
        return kg is { } k
            ? L.F("profile.weight.sub", UnitText.Kg(k, L.Unit(k.ToString("0.#", L.Culture), "unit.kg"), null))
            : L.F("profile.weight.none", GarageText.WeightHint);
    }

    /// <summary>
    /// Prompts in the user's unit system, and WeightInput.Decide turns the text into a verdict:
    /// Unchanged does nothing, Clear and Save write kilograms to the garage, and any other verdict
    /// shows the allowed range. Exceptions are logged by type only.
    /// </summary>
    async Task EditWeightAsync()
    {
        try
        {
            var g = Nav.Garage;
            // Without a garage there is nothing to store the weight in, so the prompt is not
            // shown.
            if (g is null) return;
            var u     = L.Units;
            var inPounds = u == UnitSystem.Imperial;
            // The starting text is already converted to the user's units and is passed to Decide
            // too, so text left as it was is recognised as Unchanged.
            var init  = WeightInput.Shown(g.RiderWeightKg, u);
            var s = await DisplayPromptAsync(GarageText.WeightTitle,
                inPounds ? L.T("profile.weight.prompt_lb") : L.T("profile.weight.prompt"),
                L.T("common.save"), L.T("common.cancel"), null, 5,
                Keyboard.Numeric, init);
            // A null result means the prompt was cancelled.
            if (s is null) return;
            var (verdict, kg) = WeightInput.Decide(s, init, u);
            if (verdict == WeightInput.Verdict.Unchanged) return;
            if (verdict == WeightInput.Verdict.Clear)
            {
                g.SetRiderWeight(null);
                AppLog.Info("UI", "профиль: вес убран");
            }
            else if (verdict == WeightInput.Verdict.Save)
            {
                g.SetRiderWeight(kg);
                AppLog.Info("UI", "профиль: вес указан");
            }
            else
            {
                // For imperial units, the kilogram limits are converted into the user's units and
                // shown with no decimals.
                if (inPounds)
                {
                    var (lo, hi) = UnitsRule.RangeUser(UnitKind.Weight, GarageBook.MinWeightKg, GarageBook.MaxWeightKg, u, 0);
                    await DisplayAlert(GarageText.WeightTitle,
                        L.F("profile.weight.range_lb", lo.ToString("0", L.NumCulture), hi.ToString("0", L.NumCulture)),
                        L.T("common.got_it"));
                }
                else
                    await DisplayAlert(GarageText.WeightTitle,
                        L.F("profile.weight.range", GarageBook.MinWeightKg.ToString("0", L.NumCulture), GarageBook.MaxWeightKg.ToString("0", L.NumCulture)),
                        L.T("common.got_it"));
                // An invalid value changes nothing, so the subtitle is not refreshed.
                return;
            }
            _weightRow.SetSub(WeightSub());
        }
        catch (Exception ex) { AppLog.Warn("UI", "профиль: вес: " + ex.GetType().Name); }
    }

    void ShowName(string name)
    {
        // A null name is treated as empty; the trimmed value is what later edits compare against.
        _name = (name ?? "").Trim();
        NickLabel.Text = _name.Length > 0 ? _name : L.T("profile.name.unset");
        AvatarInitial.Text = ProfileName.Initial(_name);
        // The subtitle picks one case in order: empty name, name equal to the login, automatically
        // generated name, otherwise the plain name.
        _nameRow?.SetSub(_name.Length == 0 ? L.T("profile.name.sub_unset")
            : (ProfileName.ShowsLogin(_name, _login) ? L.F("profile.name.is_login", _name)
            : (ProfileName.IsAutomatic(_name) ? L.F("profile.name.auto", _name) : _name)));
    }

    async Task EditNameAsync()
    {
        // An automatic name or one that equals the login is not offered for editing, so the field
        // starts empty instead.
        var s = await DisplayPromptAsync(L.T("profile.name"), L.T("profile.name.prompt"),
            L.T("common.save"), L.T("common.cancel"), L.T("profile.name"),
            maxLength: ProfileName.MaxLength, keyboard: Keyboard.Text,
            initialValue: ProfileName.IsAutomatic(_name) || ProfileName.ShowsLogin(_name, _login) ? "" : _name);
        if (s is null) return;
        var name = s.Trim();
        // A name that is the same after trimming sends no request.
        if (name == _name) return;
        // Problem returns null for an acceptable name; otherwise its message is shown and nothing
        // is sent.
        var problem = ProfileName.Problem(name, _login, _name);
        if (problem is not null)
        {
            await DisplayAlertAsync(L.T("profile.name.not_saved"), problem, L.T("common.got_it"));
            return;
        }
        // The name is saved on its own call, outside autosave, so it does not touch _saved or the
        // status label.
        var (ok, err) = await _api.SetDisplayNameAsync(name);
        AppLog.Info("PROFILE", ok ? "имя: изменено" : "имя: не сохранено");
        if (ok) ShowName(name);
        else await DisplayAlertAsync(L.T("profile.name.not_saved"), err ?? L.T("profile.err.no_connection"), L.T("common.got_it"));
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // _discarded is reset so that autosave works again after a "leave without saving".
        _discarded = false;    // вернулись на экран — решение сброшено
        // The profile is fetched once per sign-in (ApiClient.AuthGeneration): after another sign-in
        // it is loaded afresh and the _closing left by logging out is lifted; later appearances
        // only refresh wallet and clan.
        if (_loadedGen != _api.AuthGeneration) _loaded = _closing = false;
        if (!_loaded) await LoadProfile();
        // Not awaited: the wallet and clan refresh runs while the page is shown and catches its
        // own exceptions.
        ShowWalletAsync();
    }

    /// <summary>Кошелёк и клан — краткая сводка, только если фича включена.
    /// Не загрузилось — строки стоят как есть, без ошибки.</summary>
    async Task ShowWalletAsync()
    {
        try
        {
            // Wallet and clan are fetched one after the other; a null or disabled reply leaves
            // that row's subtitle as it was. One try covers both calls, so an exception from the
            // wallet request also leaves the clan row unchanged.
            var w = await _api.GetWalletAsync();
            if (w is not null && w.Enabled)
                _walletRow.SetSub(WalletRules.ProfileSub(w.TotalCents, L.Book));
            var c = await _api.GetClanMeAsync();
            if (c is not null && c.Enabled)
            {
                // Only requests of kind "invite" are counted, and the count is shown only when the
                // user is in no clan: two invites give the plural text for 2, and zero gives the
                // "no clan" text.
                var invites = c.Requests.Count(r => r.Kind == "invite");
                _clanRow.SetSub(c.Clan is { } b
                    ? (c.Leader ? L.F("profile.clan.leader", ClanRules.Display(b.Tag, b.Name))
                                : ClanRules.Display(b.Tag, b.Name))
                    : (invites > 0 ? L.N("profile.clan.invites.n", invites) : L.T("profile.clan.none")));
            }
        }
        catch (Exception ex) { AppLog.Warn("WALLET", "профиль: " + ex.GetType().Name); }
    }

    protected override void OnDisappearing()
    {
        // Pending changes are sent when the page is hidden, unless logout or deletion is under way
        // or the user chose to leave without saving; the save is not awaited.
        base.OnDisappearing();
        if (!_closing && !_discarded) SaveAsync("уход с экрана");
    }

    async Task LoadProfile()
    {
        _loadedGen = _api.AuthGeneration;
        // A null profile means the fetch failed; the token check then separates "signed out" from
        // "server unavailable".
        var me = await _api.GetMe2Async();
        if (me is null)
        {
            // Токена больше нет — выходим на экран входа.
            if (IPlatformApplication.Current?.Services?.GetService<AppState>() is not { HasToken: true })
            {
                // No token left, so the user is sent to the login route instead of seeing an
                // error.
                await Shell.Current.GoToAsync("//login");
                return;
            }
            // Профиль не загрузился, но сессия жива: сообщаем и уходим на главный.
            await DisplayAlert(L.T("profile.unavailable.title"), L.T("profile.unavailable.body"), L.T("common.ok"));
            await Shell.Current.GoToAsync("//main");
            return;
        }

        // _login is set before ShowName, because ShowName compares the display name against the
        // login.
        _login = (me.Nickname ?? "").Trim();
        ShowName(me.DisplayName);
        _loginRow?.SetSub(L.F("profile.login.sub", _login));
        ShowAvatar(me.AvatarUrl);
        ApplyPhotos(me.Photos);
        _homeNodeId = me.HomeNodeId;
        _homeRegionPath = me.HomeRegionPath;
        UpdateHomeRegionLabel();
        // Setting Text fires TextChanged, but _loaded is still false here, so the status label is
        // not touched.
        _wheelEntry.Text = me.WheelModel ?? string.Empty;
        // Снимок того, что сейчас на сервере: дальше сравниваем с ним.
        _saved = new ProfileFields(me.HomeNodeId, me.WheelModel);
        // Marked loaded only after _saved exists, since every save path compares with it.
        _loaded = true;
        // Status starts at Idle, since the screen now matches the server.
        ShowSaveState(ProfileSaveState.Idle);
    }

    /// <summary>
    /// A missing or whitespace-only path shows the "no region" text.
    /// </summary>
    void UpdateHomeRegionLabel()
        => _regionRow.SetSub(string.IsNullOrWhiteSpace(_homeRegionPath)
            ? L.T("profile.region.none")
            : _homeRegionPath);

    /// <summary>Что на экране прямо сейчас.</summary>
    ProfileFields Current() => new(_homeNodeId, _wheelEntry.Text);

    void ShowAvatar(string avatarUrl)
    {
        // The server may return a relative path; AbsoluteUrl resolves it, and an empty result
        // means no avatar.
        var abs = _api.AbsoluteUrl(avatarUrl);
        if (!string.IsNullOrEmpty(abs))
        {
            AvatarImage.Source = ImageSource.FromUri(new Uri(abs));
            AvatarImage.IsVisible = true;
            AvatarInitial.IsVisible = false;
            RemoveAvatarBtn.IsVisible = true;
        }
        else
        {
            // With no avatar, the initial letter is shown and the remove button is hidden; this is
            // also the state after ShowAvatar(null).
            AvatarImage.IsVisible = false;
            AvatarInitial.IsVisible = true;
            RemoveAvatarBtn.IsVisible = false;
        }
    }

    async void OnAvatarClicked(object sender, EventArgs e)
    {
        try
        {
            // With photos in the gallery, tapping the avatar opens the viewer at the first photo;
            // otherwise it starts picking a photo to upload as the main avatar.
            if (_photos.Count > 0)
            {
                await OpenPhotosAsync(0);
                return;
            }
            await UploadPickedPhotoAsync(true);
        }
        catch (Exception ex) { AppLog.Warn("UI", "профиль: аватар: " + ex.GetType().Name); }
    }

    async void OnChangeAvatarClicked(object sender, EventArgs e)
    {
        try { await UploadPickedPhotoAsync(true); }
        catch (Exception ex) { AppLog.Warn("UI", "профиль: сменить фото: " + ex.GetType().Name); }
    }

    /// <summary>
    /// The "+" tile adds a photo to the gallery instead of replacing the main avatar.
    /// </summary>
    Task PickAndUploadPhotoAsync() => UploadPickedPhotoAsync(false);

    /// <summary>
    /// Picks a photo and uploads it, either as the main avatar or as a gallery photo. A gallery
    /// request that fails with status 503 is treated as a server without a gallery, and the photo
    /// is sent as the avatar instead. The busy flag is cleared in finally on every path, including
    /// a cancelled pick.
    /// </summary>
    async Task UploadPickedPhotoAsync(bool replaceMain)
    {
        if (_photosBusy) return;
        _photosBusy = true;
        try
        {
            var photo = await MediaPicker.Default.PickPhotoAsync(null);
            // The picker returns null when cancelled; the return still passes through finally.
            if (photo is null) return;
            SetAvatarStatus(L.T("profile.avatar.uploading"));

            // The whole image is read into memory, since the API client takes a byte array.
            byte[] bytes;
            using (var stream = await photo.OpenReadAsync())
            using (var ms = new MemoryStream())
            {
                await stream.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            // If the platform gives no content type or file name, a JPEG type and a fixed name are
            // used.
            var ct = photo.ContentType ?? "image/jpeg";
            var name = photo.FileName ?? "avatar.jpg";

            if (replaceMain)
            {
                var me = await _api.UploadAvatarAsync(bytes, name, ct);
                if (me is null)
                {
                    SetAvatarStatus(L.T("profile.avatar.err_upload"), true);
                    return;
                }
                ApplyPhotoState(me.AvatarUrl, me.Photos);
                SetAvatarStatus(L.T("profile.avatar.updated"));
                AppLog.Info("PROFILE", "фото: обновлено");
                return;
            }

            var res = await _api.UploadProfilePhotoAsync(bytes, name, ct);
            if (res.Ok && res.Value is { } v)
            {
                ApplyPhotoState(v.AvatarUrl, v.Photos);
                SetAvatarStatus(L.T("profile.photos.uploaded"));
                AppLog.Info("PROFILE", "фото: добавлено");
                return;
            }
            // Any failure other than 503 is shown with the server's error text, or the generic
            // upload error.
            if (res.Status != 503)
            {
                SetAvatarStatus(res.Error ?? L.T("profile.avatar.err_upload"), true);
                AppLog.Info("PROFILE", "фото: не добавлено (код " + res.Status + ")");
                return;
            }

            // Сервер без галереи: фото уходит как аватар.
            var fallback = await _api.UploadAvatarAsync(bytes, name, ct);
            // The fallback upload failed too, so the ordinary upload error is shown.
            if (fallback is null)
            {
                SetAvatarStatus(L.T("profile.avatar.err_upload"), true);
                return;
            }
            ApplyPhotoState(fallback.AvatarUrl, fallback.Photos);
            SetAvatarStatus(L.T("profile.photos.fallback_avatar"));
            AppLog.Info("PROFILE", "фото: добавлено как аватар (на сервере нет миграции 142)");
        }
        catch (FeatureNotSupportedException)
        {
            // No media picker on this device.
            SetAvatarStatus(L.T("profile.avatar.err_unsupported"), true);
        }
        catch (PermissionException)
        {
            // Photo access was refused.
            SetAvatarStatus(L.T("profile.avatar.err_access"), true);
        }
        catch
        {
            // Any other failure while picking, reading or uploading ends up here.
            SetAvatarStatus(L.T("profile.avatar.err_pick"), true);
        }
        finally
        {
            _photosBusy = false;
        }
    }

    async void OnRemoveAvatarClicked(object sender, EventArgs e)
    {
        if (_photosBusy) return;
        // The flag is set before the confirmation dialog, so other photo actions return at once
        // while it is open.
        _photosBusy = true;
        try
        {
            if (!await DisplayAlert(L.T("profile.avatar.title"), L.T("profile.avatar.remove_ask"),
                    L.T("profile.avatar.remove"), L.T("common.cancel")))
                return;
            // With a main gallery photo, it is removed through the gallery; with none, the plain
            // avatar-delete call is used.
            var main = _photos.FirstOrDefault(p => p.IsMain);
            if (main is null)
            {
                if (!await _api.DeleteAvatarAsync())
                {
                    SetAvatarStatus(L.T("profile.avatar.err_remove"), true);
                    return;
                }
                ShowAvatar(null);
                SetAvatarStatus(L.T("profile.avatar.removed"));
                return;
            }
            await RemovePhotoAsync(main);
        }
        catch (Exception ex) { AppLog.Warn("PROFILE", "аватар: убрать: " + ex.GetType().Name); }
        finally { _photosBusy = false; }
    }

    /// <summary>
    /// Updates avatar and gallery from one server reply and stores the new avatar URL in the
    /// client's cached profile; null for both clears everything.
    /// </summary>
    void ApplyPhotoState(string avatarUrl, List<UserPhotoDto> photos)
    {
        ShowAvatar(avatarUrl);
        ApplyPhotos(photos);
        _api.Profile?.SaveAvatar(avatarUrl);
    }

    void ApplyPhotos(List<UserPhotoDto> photos)
    {
        _photos.Clear();
        // A null list leaves the gallery empty.
        if (photos is not null) _photos.AddRange(photos);
        ShowPhotos();
    }

    void ShowPhotos()
    {
        // The strip is rebuilt from scratch, and each thumbnail's tap handler captures its own
        // photo object.
        PhotosStrip.Children.Clear();
        foreach (var p in _photos)
        {
            var thumb = AvatarViewPage.Thumb(_api.AbsoluteUrl(p.ThumbUrl), p.IsMain);
            Ui.Tap(thumb, () => OnPhotoClickedAsync(p), "фото: меню");
            PhotosStrip.Children.Add(thumb);
        }
        // The "+" tile appears only while UserPhotoRule.CanAdd allows one more photo.
        if (UserPhotoRule.CanAdd(_photos.Count))
        {
            // «+» — отдельная плитка в конце ленты.
            var add = AvatarViewPage.Tile(new Label
            {
                Text = "+", TextColor = Ui.AccentText, FontSize = 28,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            }, false);
            SemanticProperties.SetDescription(add, L.T("profile.photos.add"));
            Ui.Tap(add, PickAndUploadPhotoAsync, "фото: добавить");
            PhotosStrip.Children.Add(add);
        }
        // The strip is made visible even when empty, so the "+" tile can still be reached.
        PhotosScroll.IsVisible = true;
    }

    async Task OnPhotoClickedAsync(UserPhotoDto p)
    {
        if (_photosBusy) return;
        var view = L.T("profile.photos.view");
        var main = L.T("profile.photos.set_main");
        var del  = L.T("profile.photos.delete");
        // The main photo gets no "set as main" option; delete is passed as the destructive button.
        var choice = await DisplayActionSheetAsync(L.T("profile.photos.sheet_title"), L.T("common.cancel"), del,
            p.IsMain ? new[] { view } : new[] { view, main });
        if (choice == view)
        {
            // IndexOf gives the position in the current list; OpenPhotosAsync raises -1 to 0.
            await OpenPhotosAsync(_photos.IndexOf(p));
            return;
        }
        // Cancel or dismissing the sheet returns neither choice, so nothing happens; viewing never
        // sets the busy flag.
        if (choice != main && choice != del) return;

        _photosBusy = true;
        try
        {
            if (choice == main) await SetMainPhotoAsync(p);
            else await DeletePhotoAsync(p);
        }
        catch (Exception ex) { AppLog.Warn("PROFILE", "фото: " + ex.GetType().Name); }
        finally { _photosBusy = false; }
    }

    Task OpenPhotosAsync(int index)
    {
        if (_photos.Count == 0) return Task.CompletedTask;
        // A URL that cannot be resolved becomes an empty string, so the viewer's indexes still
        // line up with _photos.
        var urls = _photos.Select(x => _api.AbsoluteUrl(x.Url) ?? "").ToList();
        return Nav.Push(Navigation, new AvatarViewPage(urls, Math.Max(0, index), null));
    }

    async Task SetMainPhotoAsync(UserPhotoDto p)
    {
        var res = await _api.SetMainProfilePhotoAsync(p.Id);
        if (res.Ok && res.Value is { } v)
        {
            ApplyPhotoState(v.AvatarUrl, v.Photos);
            SetAvatarStatus(L.T("profile.photos.main_set"));
            AppLog.Info("PROFILE", "фото: главное изменено");
            return;
        }
        SetAvatarStatus(res.Error ?? L.T("profile.photos.err_main"), true);
        AppLog.Info("PROFILE", "фото: главное не изменилось (код " + res.Status + ")");
    }

    async Task DeletePhotoAsync(UserPhotoDto p)
    {
        if (await DisplayAlertAsync(L.T("profile.photos.delete_ask_title"), L.T("profile.photos.delete_ask"),
                L.T("profile.photos.delete"), L.T("common.cancel")))
            await RemovePhotoAsync(p);
    }

    async Task RemovePhotoAsync(UserPhotoDto p)
    {
        // On success the server's reply replaces avatar and gallery together.
        var res = await _api.DeleteProfilePhotoAsync(p.Id);
        if (res.Ok && res.Value is { } v)
        {
            ApplyPhotoState(v.AvatarUrl, v.Photos);
            SetAvatarStatus(L.T("profile.photos.deleted"));
            AppLog.Info("PROFILE", "фото: удалено");
            return;
        }
        // Status 503 for the main photo means a server without a gallery, so the plain avatar
        // delete is tried; for any other photo, 503 is reported as an ordinary error.
        if (res.Status == 503 && p.IsMain)
        {
            // Сервер без галереи: убираем аватар по-старому.
            if (await _api.DeleteAvatarAsync())
            {
                ApplyPhotoState(null, null);
                SetAvatarStatus(L.T("profile.avatar.removed"));
                AppLog.Info("PROFILE", "аватар: убран (на сервере нет миграции 142)");
                return;
            }
            SetAvatarStatus(L.T("profile.avatar.err_remove"), true);
            return;
        }
        SetAvatarStatus(res.Error ?? L.T("profile.photos.err_delete"), true);
        AppLog.Info("PROFILE", "фото: не удалено (код " + res.Status + ")");
    }

    void SetAvatarStatus(string text, bool isError = false)
    {
        // Once shown, the status line stays visible; only its text and colour change with later
        // messages.
        AvatarStatus.Text = text;
        AvatarStatus.TextColor = isError
            ? (Color)Application.Current.Resources["Danger"]
            : (Color)Application.Current.Resources["TextFaint"];
        AvatarStatus.IsVisible = true;
    }

    async Task PickRegionAsync()
    {
        // Ignored until the profile has loaded, so LoadProfile cannot overwrite a region picked
        // before it finished.
        if (!_loaded) return;
        var picker = new RegionPickerPage(_api, (id, path) =>
        {
            _homeNodeId = id;
            _homeRegionPath = path;
            UpdateHomeRegionLabel();
            // The callback updates the region on screen and starts an autosave; SaveAsync works
            // out whether anything actually changed.
            SaveAsync("регион");
        });
        await Nav.Push(Navigation, picker);
    }

    Task<bool> SaveAsync(string why)
    {
        // true means "nothing left to save". LeaveAsync reads the result to decide whether to
        // warn, so these early exits must not report failure.
        if (!_loaded || _closing || _discarded) return Task.FromResult(true);
        // During a running save, _again asks RunSaveAsync for another pass, and the caller awaits
        // the same task.
        if (_inflight is { IsCompleted: false })
        {
            // Уже идёт сохранение — после него пройдём ещё раз.
            _again = true;
            return _inflight;
        }
        if (!ProfileAutoSave.Differs(_saved, Current())) return Task.FromResult(true);
        _inflight = RunSaveAsync(why);
        return _inflight;
    }

    /// <summary>
    /// Each pass sends the fields on screen right now and takes the server's reply as the new
    /// _saved. Passes repeat while another save was asked for, the page is not closing and the
    /// screen still differs. Example: pick region A, then pick B while A is being sent; the reply
    /// stores A as saved but keeps the path of B, and a second pass sends B.
    /// </summary>
    async Task<bool> RunSaveAsync(string why)
    {
        ShowSaveState(ProfileSaveState.Saving);
        var ok = true;
        do
        {
            _again = false;
            var fields = Current();
            MeResponse updated = null;
            try
            {
                // An exception is logged and treated like a null reply, which stops the loop as a
                // failure.
                updated = await _api.UpdateProfileAsync(ProfileAutoSave.Request(fields));
            }
            catch (Exception ex) { AppLog.Warn("UI", "профиль: сохранение: " + ex.GetType().Name); }
            if (updated is null)
            {
                ok = false;
                break;
            }
            _saved = new ProfileFields(updated.HomeNodeId, updated.WheelModel);
            // Путь региона с сервера — только если пока ждали, регион не сменили.
            if (updated.HomeNodeId == _homeNodeId)
            {
                _homeRegionPath = updated.HomeRegionPath;
                UpdateHomeRegionLabel();
            }
        } while (_again && !_closing && ProfileAutoSave.Differs(_saved, Current()));

        AppLog.Info("UI", "профиль: " + (ok ? "сохранён" : "не сохранился") + " (" + why + ")");
        // After success, the status shows Idle if the screen still differs from the server (an
        // edit made with no new trigger), otherwise Saved.
        ShowSaveState(!ok ? ProfileSaveState.Failed
            : ProfileAutoSave.Differs(_saved, Current()) ? ProfileSaveState.Idle
            : ProfileSaveState.Saved);
        return ok;
    }

    void ShowSaveState(ProfileSaveState s)
    {
        _state = s;
        StatusLabel.Text = ProfileAutoSave.Status(s);
        // Saved uses the accent colour, Failed the danger colour, and Idle and Saving the muted
        // colour.
        var key = s == ProfileSaveState.Saved ? "Accent"
            : s == ProfileSaveState.Failed ? "Danger"
            : "TextMuted";
        // A missing colour resource leaves the previous text colour in place.
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color c)
            StatusLabel.TextColor = c;
    }

    void OnStatusTapped(object sender, TappedEventArgs e)
    {
        // Tapping the status retries only after a failed save.
        if (_state == ProfileSaveState.Failed) SaveAsync("повтор");
    }

    async Task LeaveAsync()
    {
        if (_leaving) return;
        _leaving = true;
        try
        {
            // Something is pending if a save is still running or the screen differs from the
            // server copy; before load, or while closing, nothing counts as pending.
            var pending = _loaded && !_closing
                && (_inflight is { IsCompleted: false } || ProfileAutoSave.Differs(_saved, Current()));
            // Awaiting SaveAsync either joins the running save or starts one; pending stays true
            // only if it failed.
            if (pending) pending = !await SaveAsync("назад");
            if (pending)
            {
                // The page may have been left during the await; then it is not the place to show
                // the dialog.
                if (!OnTop()) return;
                if (!await DisplayAlert(ProfileAutoSave.LeaveTitle, ProfileAutoSave.LeaveText,
                        ProfileAutoSave.LeaveYes, ProfileAutoSave.LeaveNo))
                    return;
                // Leaving without saving sets _discarded so that OnDisappearing does not send the
                // changes anyway.
                _discarded = true;
            }
            if (OnTop()) await Nav.Back(Navigation, this);
        }
        finally
        {
            _leaving = false;
        }
    }

    bool OnTop()
    {
        // Counts as on top if it is last on the navigation stack or is the Shell's current page;
        // an exception counts as not on top.
        try { return Navigation.NavigationStack.LastOrDefault() == this || Shell.Current?.CurrentPage == this; }
        catch { return false; }
    }

    protected override bool OnBackButtonPressed()
    {
        // The same pending check as LeaveAsync, done synchronously because this override must
        // answer at once.
        var pending = _loaded && !_closing
            && (_inflight is { IsCompleted: false } || ProfileAutoSave.Differs(_saved, Current()));
        if (!pending) return base.OnBackButtonPressed();
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await LeaveAsync(); }
            catch (Exception ex) { AppLog.Warn("NAV", "профиль: «назад»: " + ex.GetType().Name); }
        });
        // true stops the system's own back navigation; LeaveAsync then decides on the main thread
        // whether and when to go back.
        return true;
    }

    async void OnLogoutClicked(object sender, EventArgs e)
    {
        // Asks before anything is changed; declining leaves the button and the session as they
        // were.
        if (!await DisplayAlert(L.T("profile.logout.title"), L.T("profile.logout.ask"),
                L.T("profile.logout.yes"), L.T("common.cancel")))
            return;
        var btn = sender as Button;
        var was = btn?.Text;
        if (btn is not null)
        {
            btn.IsEnabled = false;
            btn.Text = L.T("profile.logout.busy");
        }
        try
        {
            // Pending changes are sent before the session ends, and a failure there does not stop
            // logout.
            try { await SaveAsync("выход"); } catch { }
            // From here on no save starts; the flag is lifted only in OnAppearing, once
            // AuthGeneration changes after another sign-in.
            _closing = true;
            await _api.LogoutAsync();
        }
        finally
        {
            // The button is restored even if logout throws; navigation to main happens only after
            // logout completes.
            if (btn is not null)
            {
                btn.IsEnabled = true;
                btn.Text = was;
            }
        }
        await Shell.Current.GoToAsync("//main");
    }

    async void OnDeleteAccountTapped(object sender, EventArgs e)
    {
        if (_deleting) return;
        // The login the user must retype to confirm; empty means the profile never loaded.
        var nick = _login;
        if (nick.Length == 0)
        {
            await DisplayAlert(L.T("profile.delete.title"), L.T("profile.delete.not_loaded"), L.T("common.ok"));
            return;
        }
        if (!await DisplayAlert(L.T("profile.delete.ask_title"), L.T("profile.delete.warn"),
                L.T("common.continue"), L.T("common.cancel")))
            return;
        var typed = await DisplayPromptAsync(L.T("profile.delete.last.title"), L.F("profile.delete.last.body", nick),
            L.T("profile.delete.forever"), L.T("common.cancel"), nick, 64, null, "");
        if (typed is null) return;
        // Compared after trimming and ignoring case, so " rider " matches "Rider".
        if (!string.Equals(typed.Trim(), nick, StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlert(L.T("profile.delete.mismatch.title"), L.T("profile.delete.mismatch.body"), L.T("common.ok"));
            return;
        }

        _deleting = true;
        DeleteAccountLink.IsEnabled = false;
        DeleteAccountLink.Text = L.T("profile.delete.busy");
        try
        {
            // Set before the log upload so that no autosave runs during deletion; it is reset if
            // the server refuses.
            _closing = true;
            // Перед удалением отправляем накопленный журнал, но не дольше 10 с.
            try
            {
                // The token cancels the upload after 10 seconds, and any failure is ignored so
                // deletion continues.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await AppLogUploader.RunOnceAsync(cts.Token);
            }
            catch { }

            var (ok, err) = await _api.DeleteAccountAsync();
            if (!ok)
            {
                _closing = false;
                await DisplayAlert(L.T("profile.delete.failed.title"), err ?? L.T("profile.delete.no_reply"), L.T("common.ok"));
                return;
            }
            // After a successful delete, unsent logs are dropped and the local session is cleared
            // before the final message.
            await AppLogUploader.SkipUnsentAsync();
            _api.Logout();
            await DisplayAlert(L.T("profile.deleted.title"), L.T("profile.deleted.body"), L.T("common.ok"));
            await Shell.Current.GoToAsync("//main");
        }
        finally
        {
            // The link is restored in every case, including after a successful deletion.
            _deleting = false;
            DeleteAccountLink.IsEnabled = true;
            DeleteAccountLink.Text = L.T("profile.delete.link");
        }
    }

    async void OnBackClicked(object sender, EventArgs e)
    {
        // The back-button tap goes through the same save-or-ask flow as the hardware back button.
        try { await LeaveAsync(); }
        catch (Exception ex) { AppLog.Warn("NAV", "профиль: «назад»: " + ex.GetType().Name); }
    }

    async void OnMenuClicked(object sender, EventArgs e)
    {
        // The menu button always goes to the main route, with no save check.
        await Shell.Current.GoToAsync("//main");
    }
}
