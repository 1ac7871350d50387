/*
 * Immutable data records carrying direct-message request and result payloads, device registration,
 * ride creation and limit details, and point-marker settings between callers; none holds logic.
 */
using System;

namespace EucAppProject.Shared {
    /// <summary>
    /// ReplyToId defaults to null, so callers may omit it.
    /// </summary>
    public record SendDmRequest(string Text, long? ReplyToId = null);

    public record EditDmRequest(string Text);

    public record DmMarkReadRequest(long LastReadMessageId);

    public record DmDeleteManyRequest(long[] Ids);

    public record DmClearRequest(long? UpTo);

    public record DmDeleteManyResult(long[] Deleted, long[] Hidden);

    public record DmClearResult(long ClearedUpto);

    /// <summary>
    /// Platform defaults to "android" when the caller omits it.
    /// </summary>
    public record RegisterDeviceRequest(string Token, string Platform = "android");

    public record CreateRideRequest(string? Title = null);

    public record CreateRideResponse(Guid RideId, DateTime StartedAt);

    /// <summary>
    /// Current and Limit are plain integers tagged by Code; no check ties them together here.
    /// </summary>
    public record RideLimitInfo(string Code, int Current, int Limit);

    public record SetPointMarkerRequest(string Marker);
}
