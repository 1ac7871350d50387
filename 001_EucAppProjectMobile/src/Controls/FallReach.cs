using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Куда сейчас уйдёт тревога о падении — из тех же настроек, что и сама отправка
/// (<see cref="FallAlertSettings"/>): всё, что включено и непустое. Одна надпись под выбором —
/// чтобы показанное и составленное руками не расходились.
/// </summary>
public static class FallReach
{
    /// <summary>В аккаунте — только тогда у сервера есть кому писать личку.</summary>
    public static bool SignedIn(ApiClient api) => api?.State?.HasToken == true;

    /// <summary>
    /// Личка — только если канал включён (если выключен, список отправкой тоже игнорится, и надпись
    /// не должна врать про него) и есть вход в аккаунт (без входа писать личку некому).
    /// </summary>
    public static IReadOnlyList<string> Dm(bool signedIn) =>
        !signedIn || !FallAlertSettings.DmEnabled
            ? Array.Empty<string>()
            : FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients).Select(r => r.Name).ToList();

    /// <summary>
    /// Группы — тоже только при входе в аккаунт и включённом канале. Название — в «ёлочках».
    /// </summary>
    public static IReadOnlyList<string> Groups(bool signedIn) =>
        !signedIn || !FallAlertSettings.GroupsEnabled
            ? Array.Empty<string>()
            : FallAlertSettings.ParseRecipients(FallAlertSettings.GroupsList).Select(r => "«" + r.Name + "»").ToList();

    /// <summary>
    /// СМС — только если канал включён и на устройстве есть отправитель СМС, который поддерживается
    /// и имеет разрешение. Вход в аккаунт для СМС не нужен. Вместо пустого имени — номер.
    /// </summary>
    public static IReadOnlyList<string> Sms() =>
        !FallAlertSettings.SmsEnabled || !(Microsoft.Maui.IPlatformApplication.Current?.Services?.GetService<ISmsSender>() is { IsSupported: true, HasPermission: true })
            ? Array.Empty<string>()
            : SmsAlert.ParseContacts(FallAlertSettings.SmsContacts)
                      .Select(c => string.IsNullOrWhiteSpace(c.Name) ? c.Phone : c.Name.Trim())
                      .ToList();

    /// <summary>Весь список: личка, затем СМС, затем группы.</summary>
    public static IReadOnlyList<string> All(bool signedIn) =>
        Dm(signedIn).Concat(Sms()).Concat(Groups(signedIn)).ToList();

    /// <summary>
    /// Куда тревога уйдёт <b>прямо сейчас</b> — это и есть надпись под списком в настройках:
    /// <see cref="All"/> с учётом того, есть ли вход в аккаунт.
    /// </summary>
    public static IReadOnlyList<string> Now(ApiClient api) => All(SignedIn(api));

    /// <summary>
    /// Выбран ли хоть кто-то — для отметки у пункта «Куда слать»: есть получатели при включённой
    /// личке, или номера при включённых СМС, или группы при включённых группах. Вход в аккаунт
    /// здесь не проверяется.
    /// </summary>
    public static bool AnySelected() =>
        (FallAlertSettings.DmEnabled && FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients).Count > 0) ||
        (FallAlertSettings.SmsEnabled && SmsAlert.ParseContacts(FallAlertSettings.SmsContacts).Count > 0) ||
        (FallAlertSettings.GroupsEnabled && FallAlertSettings.ParseRecipients(FallAlertSettings.GroupsList).Count > 0);
}
