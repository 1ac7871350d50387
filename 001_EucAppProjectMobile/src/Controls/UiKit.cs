using EucAppProject.Mobile.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Controls;

/// <summary>Масштаб текста приложения: базовые размеры шрифтов (ключи Fs* в ресурсах) и выбранная
/// шкала. Размеры записываются в Application.Current.Resources, страницы берут их через
/// DynamicResource.</summary>
public static class FontSizes
{
    public const string PrefKey = "ui_font_scale";

    static readonly Dictionary<string, double> _base = new(StringComparer.Ordinal)
    {
        ["FsH1"] = 26, ["FsTitle"] = 20, ["FsMenuTitle"] = 17, ["FsBody"] = 15, ["FsSub"] = 13,
        ["FsBack"] = 30, ["FsSmall"] = 12, ["FsArrow"] = 22, ["FsAction"] = 15,
    };

    /// <summary>Базовый размер ключа при шкале 1; неизвестный ключ — размер основного текста.</summary>
    public static double Base(string key) => _base.TryGetValue(key, out var v) ? v : _base["FsBody"];

    /// <summary>Шкала, которую окно применяет к шрифтам само. На этой сборке окно не масштабирует: 1.</summary>
    public static double WindowFontScale => 1;

    /// <summary>Выбранная шкала текста, в пределах <see cref="TextScaleRule"/>.</summary>
    public static double Scale
    {
        get { try { return TextScaleRule.Clamp(Preferences.Get(PrefKey, 1.0)); } catch { return 1; } }
    }

    /// <summary>Запомнить шкалу (к делениям) и сразу пересчитать размеры в ресурсах.</summary>
    public static void SetScale(double scale)
    {
        var s = TextScaleRule.Snap(scale);
        try { Preferences.Set(PrefKey, s); } catch { }
        Apply();
    }

    /// <summary>Записать размеры под текущую шкалу в ресурсы приложения.</summary>
    public static void Apply()
    {
        try
        {
            var res = Application.Current?.Resources;
            if (res == null) return;
            var f = TextScaleRule.ResourceFactor(WindowFontScale != 1, Scale);
            foreach (var (key, size) in _base) res[key] = Math.Round(size * f, 1);
        }
        catch (Exception ex) { AppLog.Warn("UI", "размер текста не применён: " + ex.GetType().Name); }
    }
}

/// <summary>Место вида в сетке одной цепочкой: <c>view.Row(0).Col(1)</c>.</summary>
public static class GridPlace
{
    public static T Row<T>(this T view, int row) where T : BindableObject { Grid.SetRow(view, row); return view; }
    public static T Col<T>(this T view, int column) where T : BindableObject { Grid.SetColumn(view, column); return view; }
}
