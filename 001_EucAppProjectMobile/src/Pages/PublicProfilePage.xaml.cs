/*
 * Shows another user's public profile. On each appearance it fetches the profile, fills the labels
 * and avatar, builds a thumbnail strip, and then checks the live-subscription list to set the
 * subscribe button's label. Full-size photo URLs are kept in _full, so a tap on the avatar or on
 * any thumbnail opens the same viewer at the tapped position. The subscribe and message buttons
 * call the API and report the outcome through StatusLabel.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Graphics;

namespace EucAppProject.Mobile.Pages;

public partial class PublicProfilePage : ContentPage
{
    private readonly ApiClient _api;
    private readonly Guid _userId;
    /// <summary>
    /// Kept from the last load so the photo viewer and the subscription status messages can show
    /// the nickname.
    /// </summary>
    private string _nick = "";
    /// <summary>
    /// Full-size URLs in the same order as the thumbnails, so a thumbnail index maps directly to
    /// its entry. A missing URL becomes "" to keep positions aligned. With no photos it holds only
    /// the avatar, and it stays empty when neither exists.
    /// </summary>
    private IReadOnlyList<string> _full = Array.Empty<string>();
    private bool _isSubscribed;
    /// <summary>
    /// Stops a second click from starting another subscribe or unsubscribe request while one is
    /// still pending.
    /// </summary>
    private bool _subBusy;

    public PublicProfilePage(ApiClient api, Guid userId)
    {
        InitializeComponent();
        _api = api;
        _userId = userId;
        // Крошки: главная → люди → страница участника.
        Crumbs.SetPath(
            (L.T("tab.home"),   () => Nav.GoHome(Navigation)),
            (L.T("tab.people"), () => Nav.GoToSection(Navigation)),
            (L.T("pubprof.title"), null));
    }

    /// <summary>
    /// Runs every time the page becomes visible again, for example after returning from the photo
    /// viewer, so Load re-fetches and redraws the profile each time.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Load();
    }

    private async Task Load()
    {
        var p = await _api.GetPublicProfileAsync(_userId);
        // With no profile the page ends: it shows an alert and pops itself, touching no labels.
        if (p is null)
        {
            await DisplayAlert(L.T("pubprof.title"),
                L.T("pubprof.load.failed"), L.T("common.ok"));
            await Navigation.PopAsync();
            return;
        }

        _nick = p.Nickname;
        NickLabel.Text = p.Nickname;
        // Takes the first character of the trimmed nickname, upper-cased; " anna" gives "A".
        AvatarInitial.Text = string.IsNullOrEmpty(p.Nickname)
            ? "?"
            : p.Nickname.Trim()[..1].ToUpper();

        // Во весь экран — полные фото из Photos; если их нет, открывается аватар.
        // Лента внизу — миниатюры тех же фото.
        var avatar = _api.AbsoluteUrl(p.AvatarUrl);
        _full = p.Photos?.Select(x => _api.AbsoluteUrl(x.Url) ?? "").ToList()
             ?? new List<string>();
        // With no photos, the avatar alone becomes the full-screen image, so tapping it still
        // opens the viewer.
        if (_full.Count == 0 && !string.IsNullOrEmpty(avatar))
            _full = new List<string> { avatar! };
        ShowPhotos(p.Photos);

        if (!string.IsNullOrEmpty(avatar))
        {
            AvatarImage.Source = avatar;
            AvatarImage.IsVisible = true;
            AvatarInitial.IsVisible = false;
            // Clearing first leaves a single tap handler when a repeated Load wires the avatar
            // again.
            AvatarBorder.GestureRecognizers.Clear();
            Ui.Tap(AvatarBorder, () => OpenPhotosAsync(0), "аватар во весь экран");
        }

        WheelLabel.Text = string.IsNullOrWhiteSpace(p.WheelModel)
            ? L.T("pubprof.wheel.none") : p.WheelModel;
        // С модели колеса — короткий путь к карточке колеса.
        if (!string.IsNullOrWhiteSpace(p.WheelModel))
        {
            WheelLabel.TextColor = Ui.AccentText;
            WheelLabel.GestureRecognizers.Clear();
            Ui.Tap(WheelLabel, () => AvatarViewPage.OpenWheelByNameAsync(Navigation, _api, p.WheelModel!),
                "колесо из профиля");
        }
        RegionLabel.Text = string.IsNullOrWhiteSpace(p.HomeRegionPath)
            ? L.T("profile.region.none") : p.HomeRegionPath;
        // Shows only the full month name and the four-digit year, in the current culture's format.
        SinceLabel.Text = p.CreatedAt.ToLocalTime().ToString("MMMM yyyy");

        await RefreshSubscribeButton();
    }

    private void ShowPhotos(List<UserPhotoDto>? photos)
    {
        PhotosStrip.Children.Clear();
        // The strip appears only for two or more photos.
        if (photos is null || photos.Count <= 1)
        {
            PhotosScroll.IsVisible = false;  // если одно — дублирует аватар
            return;
        }
        for (var i = 0; i < photos.Count; i++)
        {
            var border = AvatarViewPage.Thumb(_api.AbsoluteUrl(photos[i].ThumbUrl), photos[i].IsMain);
            // Copies the index so each lambda captures its own value. All closures share the for
            // variable, so without the copy every tap would receive photos.Count.
            var index = i;
            Ui.Tap(border, () => OpenPhotosAsync(index), "фото профиля");
            PhotosStrip.Children.Add(border);
        }
        PhotosScroll.IsVisible = true;
    }

    private Task OpenPhotosAsync(int index)
    {
        if (_full.Count == 0) return Task.CompletedTask;
        // A single URL uses the single-image viewer; otherwise the viewer gets the whole list and
        // a start index.
        return _full.Count == 1
            ? Nav.Push(Navigation, new AvatarViewPage(_full[0], _nick))
            : Nav.Push(Navigation, new AvatarViewPage(_full, index, _nick));
    }

    /// Состояние подписки — по списку live-подписок: участник в нём — значит подписан.
    private async Task RefreshSubscribeButton()
    {
        try
        {
            var subs = await _api.GetLiveSubscriptionsAsync();
            // The comparison with true treats a null list as not subscribed. A thrown exception
            // also falls back to not subscribed.
            _isSubscribed = subs?.Any(s => s.TargetUserId == _userId) == true;
        }
        catch { _isSubscribed = false; }

        ApplySubscribeButton();
        // Made visible only after its label is set from the check, including when the check
        // failed.
        SubscribeButton.IsVisible = true;
    }

    private void ApplySubscribeButton()
    {
        SubscribeButton.Text = _isSubscribed
            ? L.T("pubprof.sub.off_btn") : L.T("pubprof.sub.on_btn");
    }

    private async void OnSubscribeClicked(object? sender, EventArgs e)
    {
        if (_subBusy) return;
        _subBusy = true;
        SubscribeButton.IsEnabled = false;
        // Requests the opposite of the current state. On failure _isSubscribed is left unchanged,
        // so the button label still matches the server's last known state.
        var target = !_isSubscribed;
        var ok = target
            ? await _api.LiveSubscribeAsync(_userId)
            : await _api.LiveUnsubscribeAsync(_userId);
        if (ok)
        {
            _isSubscribed = target;
            ApplySubscribeButton();
            StatusLabel.Text = _isSubscribed
                ? L.F("pubprof.sub.on", _nick) : L.F("pubprof.sub.off", _nick);
            StatusLabel.IsVisible = true;
        }
        else
        {
            StatusLabel.Text = L.T("pubprof.sub.failed");
            StatusLabel.IsVisible = true;
        }
        SubscribeButton.IsEnabled = true;
        _subBusy = false;
    }

    private async void OnMessageClicked(object? sender, EventArgs e)
    {
        // Disabled while the conversation is being started, and re-enabled before the result is
        // checked, whether or not it succeeded.
        MessageButton.IsEnabled = false;
        var conv = await _api.StartDmAsync(_userId);
        MessageButton.IsEnabled = true;
        if (conv is null)
        {
            StatusLabel.Text = L.T("pubprof.dm.failed");
            StatusLabel.IsVisible = true;
            return;
        }

        await Nav.Push(Navigation, new DmChatPage(_api, conv));
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        // Catches any navigation error and logs only its type name.
        try { await Nav.Back(Navigation, this); }
        catch (Exception ex) { AppLog.Warn("NAV", "«назад»: " + ex.GetType().Name); }
    }
}
