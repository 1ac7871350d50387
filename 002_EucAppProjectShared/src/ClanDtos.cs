/*
 * Declares three immutable positional records that carry clan summaries, member rows and clan
 * requests as plain data with value-based equality.
 */
using System;

#nullable enable
namespace EucAppProject.Shared {
    /// <summary>
    /// LeaderId is nullable, so a clan summary can have no leader id while LeaderName still needs a
    /// string.
    /// </summary>
    public record ClanBriefDto(Guid Id, string Name, string Tag, string Color, string Emblem, string EmblemPixels, Guid? LeaderId, string LeaderName, int Members, double AreaM2, int Rank, bool Dissolved, DateTime CreatedAt);

    public record ClanMemberDto(Guid UserId, string Name, string WheelModel, DateTime JoinedAt, bool Leader, double PiecesM2, double Points);

    public record ClanRequestDto(long Id, Guid ClanId, string ClanTag, string ClanName, Guid UserId, string UserName, string Kind, DateTime CreatedAt);
}
