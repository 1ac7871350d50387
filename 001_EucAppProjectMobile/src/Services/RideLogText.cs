namespace EucAppProject.Mobile.Services;

/// <summary>
/// Тексты экрана логов и поездок: диалоги удаления.
/// </summary>
public static class RideLogText
{
    public static string DeleteTitle => L.T("ridest.del.title");
    public static string DeleteYes => L.T("ridest.del.yes");

    /// <summary>«стереть всё» — предупреждение с числом файлов.</summary>
    public static string DeleteAllWarning(int files) => L.F("ridest.del.warn", files);

    /// <summary>
    /// This is a plain localized text lookup, like the delete texts above.
    /// </summary>
    public static string LevelOffAlso => L.T("ridest.level.also");
}
