using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Поля профиля, которые сохраняются сами: домашний регион и колесо.</summary>
public sealed record ProfileFields(Guid? HomeNodeId, string? WheelModel);

public enum ProfileSaveState { Idle, Saving, Saved, Failed }

/// <summary>Автосохранение профиля: есть ли что слать, сам запрос и строка статуса.</summary>
public static class ProfileAutoSave
{
    // Пустое и пробелы — «колеса нет».
    static string? Wheel(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    public static bool Differs(ProfileFields? saved, ProfileFields now) =>
        saved is null || saved.HomeNodeId != now.HomeNodeId || Wheel(saved.WheelModel) != Wheel(now.WheelModel);

    /// <summary>Пустое поле уходит как явное «стереть» (Clear*), а не как «не менять».</summary>
    public static UpdateProfileRequest Request(ProfileFields f) =>
        new(f.HomeNodeId, Wheel(f.WheelModel), ClearHomeNode: f.HomeNodeId is null, ClearWheel: Wheel(f.WheelModel) is null);

    // Уйти, не сохранив: вопрос и кнопки.
    public static string LeaveTitle => L.T("profile.leave.title");
    public static string LeaveText => L.T("profile.leave.text");
    public static string LeaveYes => L.T("profile.leave.yes");
    public static string LeaveNo => L.T("profile.leave.no");

    public static string Status(ProfileSaveState s) => s switch
    {
        ProfileSaveState.Saving => L.T("profile.save.saving"),
        ProfileSaveState.Saved => L.T("profile.save.saved"),
        ProfileSaveState.Failed => L.T("profile.save.failed"),
        _ => "",
    };
}
