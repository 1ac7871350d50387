namespace EucAppProject.Shared;

/// <summary>Данные текущего пользователя.
/// Email/EmailVerified/DisplayName/Gender/Role — null/false/null/null/null если не заполнены.
/// Categories — категории пользователя. Photos — фото профиля.</summary>
public record MeResponse2(
    Guid Id,
    string Nickname,
    bool IsAnonymous,
    Guid? HomeNodeId,
    string HomeRegionPath,
    string WheelModel,
    string AvatarUrl,
    string? Email = null,
    bool EmailVerified = false,
    string? DisplayName = null,
    string? Gender = null,
    string? Role = null,
    List<string>? Categories = null,
    List<UserPhotoDto>? Photos = null);

/// <summary>Краткая карточка пользователя для поиска.</summary>
public record UserSearchItemDto(
    Guid Id,
    string Nickname,
    string? DisplayName,
    string? AvatarUrl,
    string? WheelModel,
    DateTime CreatedAt = default,
    DateTime? LastSeenAt = null,
    bool Online = false,
    string? LastPlatform = null);

/// <summary>Публичный профиль пользователя.</summary>
public record PublicProfileDto(
    Guid Id,
    string Nickname,
    string? AvatarUrl,
    string? WheelModel,
    string HomeRegionPath,
    DateTime CreatedAt,
    List<UserPhotoDto>? Photos = null);
