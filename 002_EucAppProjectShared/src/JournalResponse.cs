namespace EucAppProject.Shared;

/// <summary>
/// Response for GET /api/sessions/journal.
/// </summary>
public record JournalResponse(
    List<JournalEntry> Entries,
    JournalSummary Summary,
    JournalOnAir? OnAir = null);
