using System;
using System.Collections.Generic;
using EucAppProject.Shared;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services;

/// <summary>Место в записях журнала: координаты в тексте либо hidden-паттерн.</summary>
public static class JournalPlace
{
    /// <summary>
    /// Hidden patterns stand where coordinates would go, so surrounding text keeps its shape.
    /// </summary>
    public const string HiddenPair = "место не пишется";
    public const string HiddenLatLon = "lat=— lon=—";

    /// <summary>Трек пишет место, только если не локальный.</summary>
    public static bool ForTrack(bool localOnly) => !localOnly;

    /// <summary>«lat=12.34567 lon=76.54321» или hidden-паттерн.</summary>
    public static string LatLon(bool write, double lat, double lon) =>
        write ? FormattableString.Invariant($"lat={lat:F5} lon={lon:F5}") : HiddenLatLon;

    /// <summary>«12.34567,76.54321» или hidden-паттерн.</summary>
    public static string Pair(bool write, double lat, double lon) =>
        write ? FormattableString.Invariant($"{lat:F5},{lon:F5}") : HiddenPair;

    /// <summary>Строки записи: (text, internal). Text всегда с местом; Internal — с местом,
    /// только если journalPlace, иначе с hidden-паттерном. pair — формат «lat,lon».</summary>
    public static (string Text, string Internal) Lines(string before, double lat, double lon,
        string after, bool journalPlace, bool pair = false)
    {
        // The visible text always carries real coordinates, five decimals with invariant culture,
        // e.g. lat=12.34567 lon=76.54321.
        var text = before + (pair ? Pair(true, lat, lon) : LatLon(true, lat, lon)) + after;
        // The internal line repeats the text only when journalPlace is set; otherwise the same
        // before/after wrap the hidden pattern.
        var internalLine = journalPlace ? text : before + (pair ? Pair(false, lat, lon) : LatLon(false, lat, lon)) + after;
        return (text, internalLine);
    }
}

/// <summary>Выключенные категории ленты журнала; хранятся в Preferences.</summary>
public static class JournalPrefs
{
    public const string OffKey = "journal_cats_off";
    public static HashSet<string> Off()
    {
        // A failing read or parse yields an empty ordinal set, so no category is hidden.
        try { return JournalCategories.Parse(Preferences.Get(OffKey, "")); }
        catch { return new HashSet<string>(StringComparer.Ordinal); }
    }
    public static void SetOff(IEnumerable<string> off)
    {
        // A failing write is dropped; the previous stored value stays.
        try { Preferences.Set(OffKey, JournalCategories.Format(off)); } catch { }
    }
}
