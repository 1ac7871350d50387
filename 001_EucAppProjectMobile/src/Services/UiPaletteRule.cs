using System.Collections.Generic;
using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>Акцент интерфейса: основной цвет, светлый и тёмный варианты, текст поверх акцента,
/// подложка активного элемента и две ступени фишки. Порядок — как в <see cref="UiThemeRule.All"/>.</summary>
public sealed record UiAccent(string Key, string Title, string Accent, string Bright, string Dim,
    string Ink, string Tint, string ChipTop, string ChipBottom);

/// <summary>Палитры интерфейса и акценты под них. ЧИСТО: без Preferences и ресурсов.</summary>
public static class UiPaletteRule
{
    /// <summary>Выбор темы в настройках, по порядку плиток; второй — тёмная (её заголовок —
    /// запасной для неизвестного ключа).</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> Choices = new (string, string)[]
    {
        ("system", "Как в системе"), ("dark", "Тёмная"), ("light", "Светлая"), ("black", "Чёрная"),
    };

    public static readonly UiPalette Dark = new("dark", "Тёмная", false,
        "#0A0F12", "#070B0D", "#0F1A1D", "#080C0E",
        "#121A20", "#0D1418", "#18232B",
        "#17232A", "#10181D", "#283943", "#1A252D", "#16212A",
        "#F2F5F4", "#DDE6E4", "#C9D4D2", "#A7B6B4", "#8E9D9B", "#5B6B69",
        "#34D399", "#6EE7B7", "#FBBF24", "#FCD34D", "#F87171", "#E24B4A",
        "#A78BFA", "#7DD3FC", "#D97706", "#0A0F12", "#B3000000",
        "#2A2111", "#2A1416", "#16271F", "#1E2B33",
        "#9FB0AE", "#7C3AED", "#221A0D", "#000000", "#10B981",
        "#FB923C", "#FFFFFF", "#B42318", "#B45309", "#660E1116");

    /// <summary>Чёрная: тёмная на чистом чёрном фоне (экраны OLED).</summary>
    public static readonly UiPalette Black = Dark with
    {
        Key = "black", Title = "Чёрная",
        Bg = "#000000", BgSunken = "#000000", BgTop = "#000000", BgBottom = "#000000",
        Surface = "#0B0F11", SurfaceDeep = "#050708", SurfaceRaised = "#12181C",
        CardTop = "#0E1316", CardBottom = "#080B0D", OnSignal = "#000000",
    };

    public static readonly UiPalette Light = new("light", "Светлая", true,
        "#F4F7F6", "#E9EEED", "#F8FBFA", "#EDF2F1",
        "#FFFFFF", "#EEF3F2", "#FFFFFF",
        "#FFFFFF", "#F5F8F7", "#C9D4D2", "#E1E8E7", "#DCE4E3",
        "#0A0F12", "#1F2A2E", "#34433F", "#55645F", "#6E7C78", "#94A19E",
        "#059669", "#047857", "#B45309", "#92400E", "#DC2626", "#C81E1E",
        "#6D28D9", "#0369A1", "#B45309", "#FFFFFF", "#80000000",
        "#FDF3DC", "#FCE4E4", "#DDF5EA", "#D5E0DE",
        "#5B6B69", "#5B21B6", "#F8E7C0", "#33000000", "#047857",
        "#C2410C", "#FFFFFF", "#991B1B", "#B45309", "#400E1116");

    static UiPalette ByKey(string key) => key switch
    {
        "light" => Light,
        "black" => Black,
        _ => Dark,
    };

    /// <summary>Палитра для выбора: «как в системе» — по тёмности системы; неизвестный ключ — тёмная.</summary>
    public static UiPalette Resolve(string choice, bool systemIsDark)
    {
        var k = UiThemeSwitchRule.ChoiceKey(choice);
        return k == "system" ? (systemIsDark ? Dark : Light) : ByKey(k);
    }

    /// <summary>Акцент под палитру: на светлой цвета темнеют до читаемого контраста с фоном.</summary>
    public static UiAccent Accent(UiPalette p, string key)
    {
        var a = UiThemeRule.Find(key);
        if (!p.IsLight) return a;
        var accent = Readable(a.Dim, p.Bg, 3.0);
        return a with
        {
            Accent = accent,
            Bright = Readable(a.Accent, p.Bg, 3.0),
            Dim = Readable(a.Dim, p.Bg, 4.5),
            Ink = Readable("#FFFFFF", accent, 3.0),
            Tint = Mix(a.Accent, p.Bg, 0.85),
            ChipTop = Mix(a.Accent, p.Bg, 0.7),
            ChipBottom = Mix(a.Accent, p.Bg, 0.78),
        };
    }

    /// <summary>Палитра с акцентом: текст поверх сигнальных кнопок берётся из акцента.</summary>
    public static UiPalette ForAccent(UiPalette p, string key) => p with { OnSignal = Accent(p, key).Ink };

    /// <summary>Акценты каждой палитры, по порядку настроек.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<UiAccent>> Accents =
        new[] { Dark, Light, Black }.ToDictionary(p => p.Key,
            p => (IReadOnlyList<UiAccent>)UiThemeRule.All.Select(a => Accent(p, a.Key)).ToList());

    /// <summary>Цвет текста ink, доведённый до контраста ratio с фоном bg: шагами к белому на тёмном
    /// фоне и к чёрному на светлом. Уже читаемый — как есть.</summary>
    public static string Readable(string ink, string bg, double ratio)
    {
        if (UiThemeRule.Contrast(ink, bg) >= ratio) return ink;
        var toward = UiThemeRule.Luminance(bg) < 0.5 ? "#FFFFFF" : "#000000";
        var c = ink;
        for (int i = 1; i <= 20; i++)
        {
            c = Mix(ink, toward, 1.0 - i / 20.0);
            if (UiThemeRule.Contrast(c, bg) >= ratio) break;
        }
        return c;
    }

    /// <summary>Смесь цветов: share — доля первого (1 — первый целиком).</summary>
    static string Mix(string a, string b, double share)
    {
        static (int R, int G, int B) Rgb(string hex)
        {
            var h = hex.TrimStart('#');
            if (h.Length == 8) h = h.Substring(2);
            return (System.Convert.ToInt32(h.Substring(0, 2), 16), System.Convert.ToInt32(h.Substring(2, 2), 16), System.Convert.ToInt32(h.Substring(4, 2), 16));
        }
        var (r1, g1, b1) = Rgb(a);
        var (r2, g2, b2) = Rgb(b);
        int M(int x, int y) => (int)System.Math.Round(x * share + y * (1 - share));
        return EucAppProject.Shared.ColorPalette.Hex(M(r1, r2), M(g1, g2), M(b1, b2));
    }
}
