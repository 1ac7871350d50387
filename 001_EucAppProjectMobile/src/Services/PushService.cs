namespace EucAppProject.Mobile.Services;

/// <summary>
/// Push-регистрация устройства под аккаунтом: после входа токен устройства уходит на сервер
/// (devices/register), перед выходом снимается (devices/unregister). Токен выдаёт платформенная
/// служба push; где её нет, токена нет и регистрировать нечего.
/// </summary>
public sealed class PushService
{
    private readonly ApiClient _api;

    public PushService(ApiClient api) => _api = api;

    /// <summary>Токен устройства от платформенной службы push; null — не выдан.</summary>
    public string? Token { get; private set; }

    public bool Registered { get; private set; }

    /// <summary>Платформа выдала (новый) токен: запоминаем и регистрируем.</summary>
    public Task<bool> OnNewTokenAsync(string token)
    {
        Token = token;
        return StartAsync();
    }

    /// <summary>После входа: регистрирует токен устройства; без токена — ничего.</summary>
    public async Task<bool> StartAsync()
    {
        if (string.IsNullOrEmpty(Token)) return false;
        var platform = AppPlatform.Current();
        Registered = await _api.RegisterDeviceAsync(Token, platform.Length > 0 ? platform : "android");
        return Registered;
    }

    /// <summary>Перед выходом: снимает регистрацию, пока токен аккаунта ещё действует.</summary>
    public async Task StopAsync()
    {
        if (string.IsNullOrEmpty(Token) || !Registered) return;
        if (await _api.UnregisterDeviceAsync(Token)) Registered = false;
    }
}
