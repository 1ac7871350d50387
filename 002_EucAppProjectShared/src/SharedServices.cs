namespace EucAppProject.Shared.Services;

/// <summary>Текст интерфейса из текущего словаря — для кода, которому не нужен весь
/// мобильный L.</summary>
public static class Loc
{
    public static string T(string key) => LangBook.Current.T(key);
}
