namespace EucAppProject.Shared;

///<summary>Description of the clan for its members.</summary>
public record ClanDto(ClanBriefDto Clan, List<ClanMemberDto> Members, bool IAmMember, bool IAmLeader, List<ClanRequestDto> Requests, double Points, int Stones, DateTime? RenamedAt, Guid? CommunityId, List<LookRequestDto>? Looks = null, DateTime? LastColorAt = null, List<string>? NearColors = null);

///<summary>Current state of the clan system for the view.</summary>
public record ClanMeDto(bool Enabled, ClanBriefDto? Clan, bool Leader, List<ClanRequestDto> Requests, double MyLandM2, double MyPiecesM2, Dictionary<string, int> Prices, Guid? CommunityId, int RenameDays);

///<summary>Entry for the clans leaderboard.</summary>
public record ClanTopDto(ClanBriefDto Clan, double Points, int Stones);

///<summary>Request to create a clan.</summary>
public record ClanCreateRequest(string Name, string Tag, List<long> Stones, int? Price = null, bool Exact = false);
