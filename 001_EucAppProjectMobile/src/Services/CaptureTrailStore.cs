namespace EucAppProject.Mobile.Services;

using SQLite;

/// <summary>One captured GPS fix as a row in the local ride database.
/// <b>Seq</b> — the point's key; <b>Gap</b> — the first point after a
/// break, no line is drawn to it; <b>Sent</b> — already delivered;
/// <b>Hole</b> — ring index, 0 = outer boundary;
/// <b>WheelM</b>/<b>WheelTag</b> — wheel distance up to this fix and its
/// session tag.</summary>
[SQLite.TableAttribute("cap_points")]
public sealed class CapPointRow
{
    /// <summary>
    /// Seq is set by the caller, not auto-incremented; CapStateRow.NextSeq holds the next value.
    /// </summary>
    [PrimaryKey]
    public int Seq { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    /// <summary>
    /// The timestamp is stored as DateTime ticks.
    /// </summary>
    public long TsTicks { get; set; }
    public bool Gap { get; set; }
    public bool Sent { get; set; }
    public double WheelM { get; set; }
    public int WheelTag { get; set; }
    /// <summary>Ring index, 0 = outer boundary.</summary>
    public int Hole { get; set; }
}

/// <summary>Persisted state of the current ride.</summary>
[SQLite.TableAttribute("cap_state")]
public sealed class CapStateRow
{
    /// <summary>
    /// The ride state has its own key and no autoincrement.
    /// </summary>
    [PrimaryKey]
    public int Id { get; set; }
    public string TrackId { get; set; } = "";
    public string State { get; set; } = "";
    public long StartedTicks { get; set; }
    public int NextSeq { get; set; }
    /// <summary>
    /// The captured area is kept as whole square metres; 1 ha is 10000.
    /// </summary>
    public long CapturedM2 { get; set; }
}
