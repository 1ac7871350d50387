/*
 * Drives a login screen with three sections: nickname-and-password login, registration, and
 * password reset. Registration and reset are confirmed through a social provider in a browser. The
 * confirmation stores the returned token with the ApiClient, and the follow-up API call is made
 * after that. Social buttons start as the markup declares them and are trimmed to the server's
 * enabled providers once a list arrives. A shared busy flag and a single status label are used by
 * all three flows, and each successful flow clears the password fields and navigates to "//main".
 */
namespace EucAppProject.Mobile.Pages;

using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Authentication;
using Microsoft.Maui.Controls.Xaml;


/// <summary>Вход и регистрация. Вход — по нику и паролю. Регистрация (ник, пароль, имя) и сброс
/// пароля подтверждаются через соцсеть в браузере.</summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class LoginPage : ContentPage
{
    /// <summary>
    /// API client injected through the constructor; every server call on this page and the social
    /// start URL go through it.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Set by SetBusy; registration and reset ignore new taps while it is true.
    /// </summary>
    private bool _busy;

    // Кнопки соцсетей показываются только для провайдеров, включённых на сервере.
    // Пока список не получен — кнопки остаются как в разметке.
    private bool _providersApplied;

    /// <summary>
    /// Sets the title and version labels, then opens on the login section.
    /// </summary>
    public LoginPage(ApiClient api)
    {
        _api = api;
        InitializeComponent();
        TitleLabel.Text = AppInfo.AppName;
        VersionLabel.Text = $"v{AppInfo.ProjectVersion} · {AppInfo.BuildTag}";
        ShowSection(Section.Login);
    }

    /// <summary>
    /// Provider visibility is applied at most once per page instance, and only after a non-null
    /// list. A null result leaves _providersApplied false so the next appearance asks again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_providersApplied) return;
        var providers = await _api.GetSocialProvidersAsync();
        if (providers == null) return; // ответа нет — попробуем при следующем показе
        _providersApplied = true;
        ApplyProvider(providers, "google", RegGoogleButton, ResetGoogleButton);
        ApplyProvider(providers, "apple", RegAppleButton, ResetAppleButton);
        ApplyProvider(providers, "vk", RegVkButton, ResetVkButton);
        ApplyProvider(providers, "yandex", RegYandexButton, ResetYandexButton);
        ApplyProvider(providers, "telegram", RegTelegramButton, ResetTelegramButton);
    }

    /// <summary>
    /// A provider's register and reset buttons are shown only if its key appears in the list,
    /// compared without case, so "Google" matches "google"; an empty list hides all of them.
    /// </summary>
    private static void ApplyProvider(List<string> enabled, string key, params Button[] buttons)
    {
        var on = enabled.Contains(key, StringComparer.OrdinalIgnoreCase);
        foreach (var b in buttons) b.IsVisible = on;
    }

    private enum Section { Login, Register, Reset }

    /// <summary>
    /// Hides any earlier error and makes exactly one of the three sections visible; the default
    /// switch arm is unreachable for the three enum values.
    /// </summary>
    private void ShowSection(Section s)
    {
        StatusLabel.IsVisible = false;
        LoginSection.IsVisible = s == Section.Login;
        RegisterSection.IsVisible = s == Section.Register;
        ResetSection.IsVisible = s == Section.Reset;
        // «Создать аккаунт» видна только в режиме входа.
        CreateButton.IsVisible = s == Section.Login;
        SubtitleLabel.Text = s switch
        {
            Section.Login => L.T("login.subtitle.login"),
            Section.Register => L.T("login.subtitle.register"),
            Section.Reset => L.T("login.subtitle.reset"),
            _ => ""
        };
    }

    private void OnShowLogin(object? sender, EventArgs e) => ShowSection(Section.Login);

    private void OnShowRegister(object? sender, EventArgs e)
    {
        if (RequireMobileForSocial()) return;
        ShowSection(Section.Register);
    }

    private void OnShowForgot(object? sender, EventArgs e)
    {
        if (RequireMobileForSocial()) return;
        ShowSection(Section.Reset);
    }

    /// <summary>Регистрация и сброс — через соцсети (WebAuthenticator); на десктопе его нет —
    /// вход по нику доступен по-прежнему, а эти формы показываем с пояснением.</summary>
    private bool RequireMobileForSocial()
    {
        // Only WinUI is blocked; every other platform returns false and the section opens.
        if (DeviceInfo.Platform != DevicePlatform.WinUI) return false;
        ShowError(L.T("login.err.mobile_only"));
        return true;
    }

    /// <summary>
    /// Both fields are required; the login is trimmed but the password is sent as typed. A server
    /// message, when present, takes priority over the generic bad-login text.
    /// </summary>
    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        var login = LoginIdEntry.Text?.Trim();
        var pass = LoginPassEntry.Text ?? "";
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(pass))
        {
            ShowError(L.T("login.err.fill_both"));
            return;
        }
        SetBusy(true);
        var (ok, error) = await _api.LoginExAsync(login, pass);
        SetBusy(false);
        if (ok) await GoToMain();
        else ShowError(error ?? L.T("login.err.bad_login"));
    }

    // Регистрация подтверждается через выбранную соцсеть.
    private void OnRegGoogleClicked(object? sender, EventArgs e) => RegisterAsync("google");
    private void OnRegAppleClicked(object? sender, EventArgs e) => RegisterAsync("apple");
    private void OnRegVkClicked(object? sender, EventArgs e) => RegisterAsync("vk");
    private void OnRegYandexClicked(object? sender, EventArgs e) => RegisterAsync("yandex");
    private void OnRegTelegramClicked(object? sender, EventArgs e) => RegisterAsync("telegram");

    /// <summary>Регистрация = ник + пароль + имя и вход через соцсеть. Ник, пароль и имя
    /// проверяются первыми — чтобы не открывать браузер соцсети зря.</summary>
    private async Task RegisterAsync(string provider)
    {
        // Checks run in order, and the first failing check is the only message shown. For example,
        // nick "a@" fails the length check, so the '@' check is never reached.
        if (_busy) return;
        var nick = RegNickEntry.Text?.Trim() ?? "";
        var pass = RegPassEntry.Text ?? "";
        var name = RegNameEntry.Text?.Trim() ?? "";
        if (nick.Length is < 2 or > 32) { ShowError(L.T("login.err.nick_len")); return; }
        if (nick.Contains('@')) { ShowError(L.T("login.err.nick_at")); return; }
        if (pass.Length < 6) { ShowError(L.T("login.err.pass_min")); return; }
        if (name.Length < 2) { ShowError(L.T("login.err.name_min")); return; }
        var nameProblem = ProfileName.Problem(name, nick);
        if (nameProblem != null) { ShowError(nameProblem); return; }
        // SocialConfirmAsync has already shown any error and cleared busy when it returns null. On
        // success it leaves busy set through the following call.
        if (await SocialConfirmAsync(provider) is not { } token) return; // ошибка уже показана
        // Runs after the social token has been stored, so it is the first API call made after
        // confirmation.
        var (ok, taken, error, linked, notice) = await _api.SetCredentialsAsync(nick, pass, name);
        // Clears the busy state set inside SocialConfirmAsync; the nickname-taken case is checked
        // before the generic failure.
        SetBusy(false);
        if (taken) { ShowError(L.T("login.err.nick_taken")); return; }
        if (!ok) { ShowError(error ?? L.T("login.err.reg_failed")); return; }
        // When the account was not linked, the notice, or a default text, is shown before leaving,
        // and navigation waits until the alert is dismissed.
        if (!linked)
        {
            await this.DisplayAlert(L.T("login.signed_in.title"), notice ?? L.T("login.signed_in.body"), L.T("common.got_it"));
        }
        await GoToMain();
    }

    private void OnResetGoogleClicked(object? sender, EventArgs e) => ResetAsync("google");
    private void OnResetAppleClicked(object? sender, EventArgs e) => ResetAsync("apple");
    private void OnResetVkClicked(object? sender, EventArgs e) => ResetAsync("vk");
    private void OnResetYandexClicked(object? sender, EventArgs e) => ResetAsync("yandex");
    private void OnResetTelegramClicked(object? sender, EventArgs e) => ResetAsync("telegram");

    /// <summary>
    /// Reset asks only for a new password of at least six characters. The social confirmation is
    /// the proof of identity, and the returned token itself is not used here.
    /// </summary>
    private async Task ResetAsync(string provider)
    {
        if (_busy) return;
        var pass = ResetPassEntry.Text ?? "";
        if (pass.Length < 6) { ShowError(L.T("login.err.pass_min")); return; }
        if (await SocialConfirmAsync(provider) == null) return;
        var (ok, error) = await _api.ResetPasswordSocialAsync(pass);
        SetBusy(false);
        if (!ok) { ShowError(error ?? L.T("login.err.reset_failed")); return; }
        await GoToMain();
    }

    /// <summary>Подтверждение через соцсеть: браузер, затем сохранение полученного токена.</summary>
    private async Task<string?> SocialConfirmAsync(string provider)
    {
        try
        {
            SetBusy(true);
            var result = await WebAuthenticator.Default.AuthenticateAsync(new Uri(_api.SocialStartUrl(provider)), new Uri("eucapp://auth"));
            // An error property wins even if a token is also present.
            if (result.Properties.TryGetValue("error", out var err) && !string.IsNullOrWhiteSpace(err))
            {
                SetBusy(false);
                ShowError(err);
                return null;
            }
            if (!result.Properties.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token))
            {
                SetBusy(false);
                ShowError(L.T("login.err.no_confirm"));
                return null;
            }
            // The token is saved before returning, so the API call that follows runs after it is
            // stored.
            await _api.SetTokenAsync(token);
            return token;
        }
        catch (TaskCanceledException)
        {
            // A cancelled authentication clears busy and shows no message.
            SetBusy(false);
            return null;
        }
        catch (Exception ex) when (ex is FeatureNotSupportedException or PlatformNotSupportedException)
        {
            // Platforms without a browser authenticator get a dedicated message instead of the raw
            // exception text.
            SetBusy(false);
            ShowError(L.T("login.err.social_unavailable"));
            return null;
        }
        catch (Exception ex)
        {
            // Any other failure is shown with the exception message inserted into a localized
            // template.
            SetBusy(false);
            ShowError(L.F("login.err.confirm_failed", ex.Message));
            return null;
        }
    }

    private async void OnLaterClicked(object? sender, EventArgs e)
    {
        // Отложенный до входа переход больше не нужен.
        Nav.ForgetPendingAfterLogin();
        ForgetPasswords();
        // Navigation errors are swallowed so leaving the page never throws from the event handler.
        try { await Shell.Current.GoToAsync("//main"); } catch { }
    }

    /// <summary>Аппаратный «Назад» ведёт себя как «позже»: забывает отложенный переход
    /// и уходит на «//main».</summary>
    protected override bool OnBackButtonPressed()
    {
        Nav.ForgetPendingAfterLogin();
        ForgetPasswords();
        // The override must return synchronously, so the async navigation is posted to the main
        // thread and runs afterwards.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try { await Shell.Current.GoToAsync("//main"); } catch { }
        });
        // Returning true stops the platform's default back handling.
        return true;
    }

    private void ForgetPasswords()
    {
        LoginPassEntry.Text = string.Empty;
        RegPassEntry.Text = string.Empty;
        ResetPassEntry.Text = string.Empty;
    }

    /// <summary>После входа — на главную; push-сервис, если он зарегистрирован, запускается.</summary>
    private async Task GoToMain()
    {
        ForgetPasswords();
        // PushService is looked up in the app's service container; if it is not registered, push
        // is null and nothing is started.
        var push = Microsoft.Maui.IPlatformApplication.Current?.Services.GetService(typeof(PushService)) as PushService;
        // StartAsync is not awaited, so navigation does not wait for push setup.
        push?.StartAsync();
        await Shell.Current.GoToAsync("//main");
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        Busy.IsRunning = busy;
        Busy.IsVisible = busy;
        // Starting work hides any earlier error; ending it leaves the label as it is, so a later
        // ShowError is not hidden.
        if (busy) StatusLabel.IsVisible = false;
    }

    private void ShowError(string msg)
    {
        // Errors are the only status this page shows, always in red.
        StatusLabel.TextColor = Ui.Red;
        StatusLabel.Text = msg;
        StatusLabel.IsVisible = true;
    }
}
