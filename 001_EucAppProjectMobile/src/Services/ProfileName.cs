using System.Text.RegularExpressions;

namespace EucAppProject.Mobile.Services;

/// <summary>Отображаемое имя: как показать, первая буква, годится ли, совпадает ли с логином.</summary>
public static class ProfileName
{
    public const int MinLength = 2;
    public const int MaxLength = 32;

    // Имя, выданное автоматически (вход через соцсеть): «Райдер 1234», «Rider_1234».
    static readonly Regex Auto = new(@"^(райдер|rider)[ _-]?\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Длинное имя обрезается с многоточием до max символов.</summary>
    public static string Short(string? name, int max = 24)
    {
        var s = (name ?? "").Trim();
        return s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
    }

    /// <summary>Первая буква или цифра, заглавная; нет такой — «?».</summary>
    public static string Initial(string? name)
    {
        foreach (var c in name ?? "")
            if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
        return "?";
    }

    public static bool IsAutomatic(string? name) => Auto.IsMatch((name ?? "").Trim());

    /// <summary>Имя показывает логин (совпадает без учёта регистра и пробелов по краям).</summary>
    public static bool ShowsLogin(string? name, string? login) =>
        !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(login)
        && string.Equals(name.Trim(), login.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Чем плохо новое имя; null — годится (или не изменилось).</summary>
    public static string? Problem(string? name, string? login, string? current = null)
    {
        var s = (name ?? "").Trim();
        if (current is not null && s == current.Trim()) return null;
        if (s.Length < MinLength) return L.F("profile.name.err.short", MinLength);
        if (s.Length > MaxLength) return L.F("profile.name.err.long", MaxLength);
        if (ShowsLogin(s, login)) return L.T("profile.name.err.is_login");
        return null;
    }

    /// <summary>Напомнить сменить имя: оно совпадает с логином, и сегодня ещё не напоминали.</summary>
    public static bool NoticeDue(string? displayName, string? nickname, string lastDay, DateTime now) =>
        ShowsLogin(string.IsNullOrWhiteSpace(displayName) ? nickname : displayName, nickname)
        && lastDay != now.ToString("yyyy-MM-dd");

    public static string NoticeTitle => L.T("profile.name.notice.title");
    public static string NoticeText(string name) => L.F("profile.name.notice.text", name);
}
