using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EucAppProject.Shared
{
    // --- Соц-провайдеры ---

    /// <summary>Ответ со списком соц-провайдеров.</summary>
    public record SocialProvidersResponse(List<string> Providers);

    // --- Авторизация ЛК ---

    /// <summary>Запрос сброса пароля после соц-входа.</summary>
    public record ResetPasswordSocialRequest(string NewPassword);
}
