using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Stub for platforms without speech engines: an empty list and an empty default package.
/// </summary>
public sealed class VoiceEnginesNoop : IVoiceEngines
{
    public IReadOnlyList<(string Pkg, string Label)> List() => System.Array.Empty<(string, string)>();
    public string DefaultPackage => "";
}

/// <summary>Подпись движка в UI: (пусто)=системный+движок по умолчанию; пакет нашли — его
/// читаемое имя; нет на этом телефоне — честная пометка «не найден», не тихое переключение.</summary>
public static class VoiceEngineLabel
{
    public static string SystemLabel => L.T("w8c.voice.sys");
    public static string For(string? chosen,
        System.Collections.Generic.IReadOnlyList<(string Pkg, string Label)> engines, string defaultPackage)
    {
        // No choice means the system engine; its name is added only when the default package is in
        // the list.
        if (string.IsNullOrEmpty(chosen))
        {
            var d = engines.FirstOrDefault(e => e.Pkg == defaultPackage);
            return !string.IsNullOrEmpty(d.Label) ? $"{SystemLabel} ({d.Label})" : SystemLabel;
        }
        // A chosen package that is missing from this phone is labelled as not found, never swapped
        // for another engine.
        var hit = engines.FirstOrDefault(x => x.Pkg == chosen);
        return !string.IsNullOrEmpty(hit.Label) ? hit.Label : L.F("w8c.voice.notfound", chosen);
    }
}
