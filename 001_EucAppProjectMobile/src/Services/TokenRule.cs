using System;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Что ответ 401 делает со входом.
/// </summary>
public static class TokenRule
{
    /// <summary>Выйти при 401, только если запрос ушёл с текущим токеном или токена нет хотя бы с одной стороны. Отказ по уже сменённому токену вход не сбрасывает. Сравнение строк — порядковое.</summary>
    public static bool LogoutOn401(string? sentToken, string? currentToken)
        => string.IsNullOrEmpty(sentToken) || string.IsNullOrEmpty(currentToken)
           || string.Equals(sentToken, currentToken, StringComparison.Ordinal);
}
