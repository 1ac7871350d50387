namespace EucAppProject.Mobile.Services;

/// <summary>
/// Виды записей паспорта колеса: ручные записи, метки с экрана здоровья и авто-записи
/// (added, returned, sold, fw), и какие из них начинают норму узла заново.
/// </summary>
public static class GarageKinds
{
    /// <summary>Что райдер заводит руками, в порядке показа.</summary>
    public static readonly string[] Manual = { "tire", "pumped", "battery", "repair", "purchase", "note" };

    /// <summary>Метки с экрана здоровья: без одометра и пометки.</summary>
    public static readonly string[] Marks = { "pumped", "notflat", "battack", "heatack" };

    public static bool IsManual(string kind) => Array.IndexOf(Manual, kind) >= 0;

    /// <summary>Новая шина, подкачка или «не прокол» — шинная норма считается заново.</summary>
    public static bool ResetsTireNorm(string kind) => kind is "tire" or "pumped" or "notflat";

    /// <summary>Новая батарея или принятое предупреждение — батарейная норма заново.</summary>
    public static bool ResetsBatteryNorm(string kind) => kind is "battery" or "battack";

    public static bool ResetsHeatNorm(string kind) => kind is "heatack";

    public static string Title(string kind) => L.T("gkind." + kind);

    public static string Hint(string kind) => L.T("gkind." + kind + ".hint");
}
