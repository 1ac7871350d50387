namespace EucAppProject.Shared;

using System.Text.Json.Serialization;

/// <summary>
/// One merged occurrence on the personal, per-character account timeline — plain JSON
/// value types only (UTC time, kind string, nicks, a number, text, an optional map point,
/// optional message references, a preview and the squads it names), so it serializes
/// straight into a response with no shared object model. Optional members are left out
/// of the JSON when null.
/// </summary>
public record JournalEntry(
    DateTime At,
    string Kind,
    string Nick,
    string Nick2,
    double Num,
    string Text,
    double? Lat = null,
    double? Lon = null,
    Guid? Ref = null,
    Guid? Ref2 = null,
    string? Preview = null,
    JournalClan? Clan = null,
    JournalClan? Clan2 = null)
{
    /// <summary>
    /// Re-declaring the optional positional members is what lets the JsonIgnore attribute land on
    /// the properties; without these lines a null point, reference, preview or squad would be
    /// written as an explicit JSON null instead of being left out.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Lat { get; init; } = Lat;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Lon { get; init; } = Lon;
    /// <summary>
    /// Ref and Ref2 are written independently, so a consumer can see Ref2 without Ref.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? Ref { get; init; } = Ref;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? Ref2 { get; init; } = Ref2;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Preview { get; init; } = Preview;
    /// <summary>
    /// Clan and Clan2 follow the same rule; an entry naming one squad carries only Clan.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JournalClan? Clan { get; init; } = Clan;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public JournalClan? Clan2 { get; init; } = Clan2;
}

/// <summary>
/// The squad named by a journal entry — id and tag, with optional colour and emblem
/// that are left out of the JSON when absent. <see cref="Gone"/> flags a squad that is
/// gone; it is only written when set.
/// </summary>
public record JournalClan(
    Guid Id,
    string Tag,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Color = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Emblem = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? EmblemPixels = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool Gone = false);

/// <summary>
/// A rough one-line read of an account's journal: totals of hours, messages,
/// communities, captures and captured area, hunts and newbies, plus
/// <see cref="Broadcasts"/> with <see cref="LiveMinutes"/> of it streamed.
/// </summary>
public record JournalSummary(int Hours, int Messages, int Communities,
        int Captures, double CapturedM2, int Hunts, int Newbies,
        int Broadcasts = 0, int LiveMinutes = 0);

/// <summary>
/// How many riders and foxes are on air.
/// </summary>
public record JournalOnAir(int Riders, int Foxes);
