using System.Text.Json.Serialization;

namespace EucAppProject.Shared
{
    /// <summary>Запрос авторизации ЛК.</summary>
    public record AuthRequest(string Nickname, string Password);

    /// <summary>Ответ авторизации ЛК: сессионный токен.</summary>
    public record AuthResponse(string Token);

    /// <summary>Запрос установки учётных данных ЛК.</summary>
    public record SetCredentialsRequest(string Nickname, string Password, string DisplayName);

    /// <summary>
    /// Ответ установки учётных данных ЛК: новый токен сессии (или null), итоговый ник,
    /// признак применения и необязательное уведомление.
    /// </summary>
    public record SetCredentialsResponse(string? Token, string Nickname, bool Applied, string? Notice = null);
}
