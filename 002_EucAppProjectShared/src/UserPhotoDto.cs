namespace EucAppProject.Shared;

/// <summary>One gallery photo the client can show or open.</summary>
/// <param name="IsMain">True for the profile photo itself.</param>
public sealed record UserPhotoDto(Guid Id, string Url, string ThumbUrl, bool IsMain, int SortOrder);

/// <summary>The avatar plus the whole gallery.</summary>
public sealed record ProfilePhotosResponse(string AvatarUrl, List<UserPhotoDto> Photos);
