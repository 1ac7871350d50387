using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Разбор ответа движка голоса о поддерживаемых языках — чистая часть проверки голоса,
/// вынесена отдельно, чтобы отличать «движка нет» от «русского нет».
/// </summary>
public static class VoiceCheckRule
{
    /// <summary>Движок голоса не ответил или языков не знает.</summary>
    public static string NoEngine => L.T("vcheck.no_engine");

    /// <summary>Движок отвечает, но русского языка среди известных нет.</summary>
    public static string NoRussian => L.T("vcheck.no_russian");

    /// <summary>Пустая строка — русский есть; иначе текст результата проверки.
    /// failed — сервис не ответил или упал; null вместо списка означает то же.</summary>
    public static string Verdict(IEnumerable<string>? locales, bool failed)
    {
        if (failed || locales == null) return NoEngine;
        bool any = false, ru = false;
        foreach (var locale in locales)
        {
            if (string.IsNullOrWhiteSpace(locale)) continue;
            any = true;
            // Any tag starting with "ru" counts, such as "ru-RU"; the match ignores case and
            // leading spaces.
            if (locale.Trim().StartsWith("ru", StringComparison.OrdinalIgnoreCase)) ru = true;
        }
        // A list with only blank entries counts as no engine, not as no Russian.
        if (!any) return NoEngine;
        if (!ru) return NoRussian;
        return "";
    }
}
