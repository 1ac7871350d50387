namespace EucAppProject.Mobile.Services;

/// <summary>
/// One BLE write the adapter ASKS for (§rule.sequence_in_fact, §rule.fact_before_action).
/// The adapter never writes: it names where the write goes and the controller actually puts
/// it on the bus. That is what unifies the handshake writes, the periodic history request,
/// the param reads and the param writes.
/// </summary>
/// <param name="Char">Write characteristic short uuid.</param>
/// <param name="Data">Bytes written as one request.</param>
/// <param name="DelayAfterMs">Pause in ms that goes with this write.</param>
public sealed record WheelCommand(string Char, byte[] Data, int DelayAfterMs = 0);
