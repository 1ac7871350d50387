namespace EucAppProject.Mobile.Services;

/// <summary>
/// The voice phrase for one answered place query: spoken once per state, not once per answer.
/// The no-answer phrase is spoken once until <see cref="Reset"/>.
/// </summary>
public sealed class TerritoryNotice
{
    /// <summary>
    /// Wait before asking again for every state except no land at all.
    /// </summary>
    public const double RetrySec = 60;

    /// <summary>How long to wait before asking again after an answer with no land at all.</summary>
    public const double NoLandRetrySec = 600;

    /// <summary>
    /// States said once per Reset regardless of what was said between; only NoAnswer uses it.
    /// </summary>
    readonly HashSet<TerritoryState> _once = new();
    TerritoryState _said;

    /// <summary>The state last spoken (None at first).</summary>
    public TerritoryState LastSaid => _said;

    public void Reset()
    {
        _said = TerritoryState.None;
        _once.Clear();
    }

    /// <summary>The state of one answer. <c>NoAnswer</c> is kept apart from an answered but empty
    /// one.</summary>
    public static TerritoryState StateOf(bool answered, bool emptyNearby, double totalAreaM2)
    {
        // An empty-nearby answer with no total area is told apart from one with land elsewhere,
        // because it retries ten times slower.
        if (!answered) return TerritoryState.NoAnswer;
        if (!emptyNearby) return TerritoryState.Loaded;
        return totalAreaM2 <= 0 ? TerritoryState.NoLandAtAll : TerritoryState.NoneNearby;
    }

    /// <summary>
    /// The phrase for a state not yet said, or null when it was already said.
    /// </summary>
    public string? Phrase(TerritoryState now, int pieces)
    {
        if (now == TerritoryState.None) return null;
        if (now == TerritoryState.NoAnswer)
        {
            // NoAnswer is said at most once until Reset, and does not replace the last said state,
            // so a later repeat of that state stays silent.
            if (!_once.Add(now)) return null;
        }
        else
        {
            // Other states are said only when they differ from the last said one, so a switch away
            // and back speaks again.
            if (now == _said) return null;
            _said = now;
        }
        return now switch
        {
            TerritoryState.NoAnswer    => L.T("voice.terr.noanswer"),
            TerritoryState.NoLandAtAll => L.T("voice.terr.noland"),
            TerritoryState.NoneNearby  => L.T("voice.terr.nonearby"),
            TerritoryState.Loaded      => L.N("voice.terr.loaded.n", pieces),
            _ => null,
        };
    }

    /// <summary>
    /// How long before asking again: the answered case with no land at all waits much longer
    /// (<see cref="NoLandRetrySec"/>); everything else waits <see cref="RetrySec"/>.
    /// </summary>
    public static double RetryAfterSec(TerritoryState now) =>
        now == TerritoryState.NoLandAtAll ? NoLandRetrySec : RetrySec;
}
