using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Тест смартфона: локально и после загрузки (ServerId, владелец - Owner).</summary>
public sealed record LocalPhoneTest(string PhoneModel, int Verdict, List<DragIssue> Why, PhoneTestSummary Summary, DateTime AtUtc, long ServerId, string Owner = "");

/// <summary>Результат отправки теста смартфона серверу: сам тест и исход запроса.</summary>
public sealed record DragTestUpload(LocalPhoneTest Test, ApiResult<PhoneTestSavedDto> Result);

/// <summary>Отложенный забег с владельцем.</summary>
public sealed record PendingRun(string Owner, DragRunUploadDto Run);
