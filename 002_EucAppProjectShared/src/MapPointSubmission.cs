using System;

namespace EucAppProject.Shared;

/// <summary>
/// Заявка на метку с модерацией.
/// </summary>
public record MapPointSubmitRequest(
    string Kind, string? Title, string? Description, double Lat, double Lon,
    Guid? SourcePointId = null, Guid? ReplacesId = null);

/// <summary>Ответ на подачу заявки: id созданной метки и её начальный статус.</summary>
public record MapPointSubmitResponse(Guid Id, string Status);
