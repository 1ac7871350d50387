namespace EucAppProject.Shared;

/// <summary>Тело запроса отклонения заявки модератором.</summary>
public record MapPointRejectRequest(string Reason);
