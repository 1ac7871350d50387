namespace EucAppProject.Shared;

/// <summary>Правила, общие с сервером: как подписывать колесо в таблицах и ленте.</summary>
public static class DragServerRules
{
    /// <summary>Бренд + модель без двойки: модель, уже начинающаяся с бренда (SV19), идёт как есть.</summary>
    public static string WheelTitle(string? brand, string? model)
    {
        var b = (brand ?? "").Trim();
        var m = (model ?? "").Trim();
        if (b.Length == 0) return m;
        if (m.Length == 0) return b;
        return m.StartsWith(b, StringComparison.OrdinalIgnoreCase) ? m : b + " " + m;
    }
}
