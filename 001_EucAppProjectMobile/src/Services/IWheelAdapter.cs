using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// One wheel family's protocol, as data the generic connection reads
/// (two-plane pattern: facts in, facts out; no UI, no I/O in here).
///
/// The transport owns the link to the wheel; the adapter never discovers a
/// service or holds a socket. The transport hands the wheel's bytes to
/// Push() as they arrive, and writes what the adapter asks for.
/// </summary>
public interface IWheelAdapter
{
    /// <summary>
    /// Id and Title are the adapter's identity; Hint does the matching to devices.
    /// </summary>
    string Id { get; }
    string Title { get; }
    /// <summary>The protocol family this adapter speaks.</summary>
    WheelProtocolKind Kind { get; }
    /// <summary>Probed on a real wheel? When false the Settings panel asks
    /// rider-experimenters to verify.</summary>
    bool Verified { get; }
    /// <summary>
    /// Fit to an advertised device (name + advertised service UUIDs).
    /// 0 = no fit; higher = stronger.
    /// </summary>
    int Hint(string bleName, IReadOnlyCollection<string> serviceUuids);
    /// <summary>What the adapter sends to probe the wheel.</summary>
    IReadOnlyList<WheelCommand> Probe { get; }
    /// <summary>True once this family's exchange with the wheel succeeded.</summary>
    bool Recognized { get; }
    /// <summary>One chunk of bytes the wheel sent.</summary>
    int Push(byte[] data);
    /// <summary>Model memory + live values.</summary>
    SvState State { get; }
    /// <summary>The clock the adapter stamps its notes and polls with.</summary>
    System.Func<System.DateTime> Clock { set; }
    /// <summary>
    /// Reset clears state so the same adapter instance can serve a new connection.
    /// </summary>
    void Reset();
    /// <summary>
    /// What the adapter needs from the transport to talk at all (link facts, not protocol facts —
    /// see WheelLinkNeeds).
    /// </summary>
    WheelLinkNeeds LinkNeeds { get; }
    /// <summary>
    /// After recognized: optional follow-up writes (e.g. ask for the
    /// exact model name).
    /// </summary>
    IReadOnlyList<WheelCommand> OnRecognized();
    /// <summary>The transport restored the same wheel's link after a blip.</summary>
    void OnLinkResumed();
    /// <summary>Periodic chatter: param reads, optional history request.</summary>
    IReadOnlyList<WheelCommand> Periodic(DateTime nowUtc);
    /// <summary>Toast queue the UI drains: the next adapter-side notice, or null.</summary>
    string? TakeNote();

    // The parameter legend:
    //   WriteChar            the characteristic writes go to (display only)
    //   Groups + Params      the parameter map: GROUP titles in protocol order, and
    //                        every parameter with its group and spec
    //   Read                 last confirmed raw value, or null when unknown
    //   Command              the protocol bytes to set a value — an EMPTY list when the
    //                        wheel has no command for it
    //   Blocked              why writing is refused right now (null = ok)
    //   ForgetSent           drop the value sent to the wheel for this parameter
    string WriteChar { get; }
    /// <summary>
    /// Group titles are kept in protocol order; each parameter names its group.
    /// </summary>
    IReadOnlyList<string> Groups { get; }
    IReadOnlyList<WheelParam> Params { get; }
    /// <summary>
    /// Null means the value is unknown, which is different from a read of zero.
    /// </summary>
    int? Read(WheelParam p);
    /// <summary>
    /// An empty list means the wheel has no command for this parameter; several arrays are several
    /// writes.
    /// </summary>
    IReadOnlyList<byte[]> Command(WheelParam p, int value);
    /// <summary>
    /// Callers must check this before sending Command; null means writing is allowed.
    /// </summary>
    string? Blocked(WheelParam p);
    /// <summary>
    /// before is the value to fall back to once the sent value is dropped; null when there was
    /// none.
    /// </summary>
    void ForgetSent(WheelParam p, int? before);

    /// <summary>One human line about identity (board). First layer of result shown.</summary>
    string Describe();
    /// <summary>Raw facts for support. Second layer of result shown.</summary>
    string? Stats();
    /// <summary>True while this parameter is advertised but not yet confirmed.</summary>
    bool Hidden(WheelParam p) => false;
}
