namespace EucAppProject.Shared;

/// <summary>
/// Один объект общей карты кружка вместе с ником автора.
/// </summary>
public record MapPointDto(
    Guid     Id,
    string   Kind,
    string   Title,
    string   Description,
    double   Lat,
    double   Lon,
    string   Status,
    string?  RejectReason,
    string?  AuthorNick,
    DateTime CreatedAt,
    Guid?    ReplacesId);
