using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Controls;

/// <summary>Активный цветовой ключ приложения: выбор в Настройках применяется сразу и помнится.</summary>
public static class UiTheme
{
    /// <summary>
    /// Null means the accent must be rebuilt; Current reloads it from preferences against the
    /// current scheme on next read.
    /// </summary>
    private static UiAccent? _cur;
    private static Color _accent = null!, _bright = null!, _dim = null!, _ink = null!,
                         _chipTop = null!, _chipBottom = null!, _tint = null!;

    /// <summary>
    /// Null until the first read of P or C, which resolves the wanted scheme lazily.
    /// </summary>
    private static UiPalette? _p;

    /// <summary>Базовая схема до поправки под акцент.</summary>
    private static UiPalette _base = null!;

    /// <summary>Цвета палитры для C#-кода (обновляются при смене схемы).</summary>
    private static UiColors _c = null!;

    /// <summary>Текущая цветовая схема (тёмная или светлая).</summary>
    public static UiPalette P
    {
        get
        {
            // The first read builds both the scheme and the accent, so P and C never return an
            // unset palette.
            if (_p == null) UsePalette(Wanted());
            return _p!;
        }
    }

    /// <summary>Цвета палитры для C#-кода.</summary>
    public static UiColors C
    {
        get
        {
            if (_c == null) UsePalette(Wanted());
            return _c;
        }
    }

    // ── выбор личной схемы ───────────────────────────────────────────────────
    /// <summary>Выбор личной схемы: тёмная / светлая / системная.</summary>
    public static string Choice
    {
        get
        {
            string key = "dark";
            // Any failure reading preferences falls back to "dark"; the key is then normalised by
            // ChoiceKey.
            try { key = Preferences.Get("ui_theme", "dark"); } catch { }
            return UiThemeSwitchRule.ChoiceKey(key);
        }
    }

    public static void SetChoice(string key)
    {
        // The key is normalised before saving, so Choice reads back the same form; a failed write
        // is ignored and the choice lives only until restart.
        try { Preferences.Set("ui_theme", UiThemeSwitchRule.ChoiceKey(key)); } catch { }
    }

    /// <summary>Тёмная ли сейчас системная схема (<c>dark</c> — если системную узнать нельзя).</summary>
    public static bool SystemIsDark()
    {
        // With no current application, the null comparison is not Light, so an unknown system
        // scheme counts as dark.
        try { return Application.Current?.PlatformAppTheme != AppTheme.Light; } catch { return true; }
    }

    /// <summary>Схема выбранного режима (<c>system</c> идёт по системной).</summary>
    public static UiPalette Wanted() =>
        UiPaletteRule.Resolve(Choice, SystemIsDark());

    /// <summary>Применить палитру: база, цвета для кода и акцент заново.</summary>
    private static void UsePalette(UiPalette p)
    {
        // The unadjusted scheme is kept so every accent change derives surfaces from it rather
        // than from an already adjusted palette.
        _base = p;
        _c = new UiColors(p);
        // Order matters: _base must be set before Current runs, because Use only rebuilds _p and
        // _c for the accent when _base is not null.
        _p = p; _cur = null;        // _cur сбрасываем, чтобы акцент пересобрался под схему
        // Reading Current calls Load, which replaces _p and _c with the accent-adjusted palette;
        // afterwards _p differs from p.
        _ = Current;                // сразу пересобирает акцент под новую схему
    }

    /// <summary>Перечитать личную схему; true, если схема реально поменялась.</summary>
    public static bool Reload()
    {
        // Empty string on first call, so the first Reload always reports a change.
        var was = _p?.Key ?? "";
        UsePalette(Wanted());
        Apply();
        // Compares scheme keys only; a changed accent alone returns false even though Apply
        // repainted.
        return was != _p.Key;
    }

    /// <summary>Выбранный в меню настроек режим.</summary>
    public static AppTheme SystemLook() =>
        Choice == "system" ? AppTheme.Unspecified : (P.IsLight ? AppTheme.Light : AppTheme.Dark);

    /// <summary>Активный ключ.</summary>
    public static UiAccent Current => _cur ??= Load();
    /// <summary>
    /// Reads the saved accent key, defaulting to "mint", and resolves it against the current
    /// scheme.
    /// </summary>
    private static UiAccent Load()
    {
        string key = "mint";
        try { key = Preferences.Get("ui_accent", "mint"); } catch { }
        // Reading P here is safe during UsePalette because _p is already set before Current is
        // read.
        var a = UiPaletteRule.Accent(P, key);
        Use(a);
        return a;
    }

    /// <summary>
    /// Sets the cached colours and _cur together so the colour getters and Current never disagree.
    /// </summary>
    private static void Use(UiAccent a)
    {
        _accent = Color.FromArgb(a.Accent); _bright = Color.FromArgb(a.Bright); _dim = Color.FromArgb(a.Dim);
        _ink = Color.FromArgb(a.Ink); _chipTop = Color.FromArgb(a.ChipTop);
        _chipBottom = Color.FromArgb(a.ChipBottom); _tint = Color.FromArgb(a.Tint);
        _cur = a;
        // Ключ может поправить поверхности — _p и _c держим в согласии с Current.
        if (_base != null) { _p = UiPaletteRule.ForAccent(_base, a.Key); _c = new UiColors(_p); }
    }

    /// <summary>Цвет акцента (насыщенный).</summary>
    public static Color Accent { get { _ = Current; return _accent; } }
    /// <summary>
    /// Each getter reads Current first so the colour fields are filled before their first use.
    /// </summary>
    public static Color Bright { get { _ = Current; return _bright; } }
    public static Color Dim { get { _ = Current; return _dim; } }
    public static Color Ink { get { _ = Current; return _ink; } }
    public static Color ChipTop { get { _ = Current; return _chipTop; } }
    public static Color ChipBottom { get { _ = Current; return _chipBottom; } }
    public static Color Tint { get { _ = Current; return _tint; } }

    /// <summary>Выбрать ключ: запомнить, заменить цвета, перекрасить всё.</summary>
    public static void Set(string key)
    {
        // The key is resolved through Find first, and the resolved key is what gets stored.
        var a = UiThemeRule.Find(key);
        try { Preferences.Set("ui_accent", a.Key); } catch { }
        // The accent is rebuilt against P, so it matches the active dark or light scheme.
        Use(UiPaletteRule.Accent(P, a.Key));
        Apply();
    }

    /// <summary>Переписать цветовые ресурсы и пересобрать цветовые кисти: XAML ищет ресурс по
    /// имени. Акцентные цвета — от выбранного ключа, остальные цвета и кисти — от схемы.</summary>
    public static void Apply()
    {
        // Any failure is logged by exception type only, and the resources already written stay as
        // they are.
        try
        {
            var res = Application.Current?.Resources;
            // Держим ключ в обоих местах: словарь приложения и смерженные из App.xaml —
            // ContainsKey по обоим закрывает оба случая.
            void Put(string key, object value)
            {
                // Writing to the top dictionary alone would leave a merged copy from App.xaml
                // shadowing nothing but still holding the old value for lookups that hit it.
                res![key] = value;
                foreach (var m in res.MergedDictionaries)
                    if (m.ContainsKey(key)) m[key] = value;
            }

            // Checked after the local function is declared but before its first call, so the
            // null-forgiving use in Put never sees null.
            if (res == null) return;
            var a = Current;
            // Reading Accent after Current guarantees the cached colour fields belong to the same
            // accent a.
            var p = Accent; var p2 = Bright; var p3 = Dim;
            Put("Accent", p); Put("AccentBright", p2); Put("AccentDim", p3);
            Put("AccentInk", Ink); Put("GlowTeal", p);
            Put("SurfaceActive", Color.FromArgb(a.Tint));
            Put("AccentChip", ChipTop); Put("AccentChipDeep", ChipBottom);
            // Акцент-непрозрачности (XAML держит ключ отдельно от корневого цвета).
            foreach (var (key, role, alpha) in UiThemeSwitchRule.AccentAlphaKeys)
                Put(key, Color.FromArgb(UiThemeSwitchRule.AccentRole(a, role)).WithAlpha(alpha));
            // Brushes are new objects each time; XAML that bound the old brush needs a dynamic
            // resource lookup to see the change.
            Put("BrushPrimary", Ui.Across(p, p3));
            Put("BrushSpineTeal", Ui.Down(p, p3));
            Put("BrushChipTeal", new LinearGradientBrush(
                new GradientStopCollection
                {
                    new GradientStop(Color.FromArgb(a.ChipTop), 0.0f),
                    new GradientStop(Color.FromArgb(a.ChipBottom), 1.0f),
                }, new Point(0, 0), new Point(1, 1)));
            Put("BrushCardTeal", new SolidColorBrush(Color.FromArgb(a.Tint)));

            // Цветовая схема.
            var q = P;
            foreach (var (key, role) in UiThemeSwitchRule.ColorKeys)
                Put(key, Color.FromArgb(UiThemeSwitchRule.Role(q, role)));
            foreach (var (key, role, alpha) in UiThemeSwitchRule.AlphaKeys)
                Put(key, Color.FromArgb(UiThemeSwitchRule.Role(q, role)).WithAlpha(alpha));
            foreach (var (key, role0, role1) in UiThemeSwitchRule.BrushKeys)
                Put(key, Ui.Down(Color.FromArgb(UiThemeSwitchRule.Role(q, role0)),
                    Color.FromArgb(UiThemeSwitchRule.Role(q, role1))));
            foreach (var (key, role0, role1) in UiThemeSwitchRule.DiagonalBrushKeys)
                Put(key, new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Color.FromArgb(UiThemeSwitchRule.Role(q, role0)), 0f),
                        new(Color.FromArgb(UiThemeSwitchRule.Role(q, role1)), 1f),
                    }, new Point(0, 0), new Point(1, 1)));
        }
        catch (Exception err) { AppLog.Warn("UI", "цвет интерфейса не применён: " + err.GetType().Name); }
    }
}

/// <summary>Цвета палитры для C#-кода; значения разнесены по ролям.</summary>
public sealed class UiColors
{
    /// <summary>
    /// Converts every palette string to a Color once so code using C avoids parsing on each access.
    /// </summary>
    public UiColors(UiPalette p)
    {
        Bg = Color.FromArgb(p.Bg); BgSunken = Color.FromArgb(p.BgSunken);
        BgTop = Color.FromArgb(p.BgTop); BgBottom = Color.FromArgb(p.BgBottom);
        Surface = Color.FromArgb(p.Surface); SurfaceDeep = Color.FromArgb(p.SurfaceDeep);
        SurfaceRaised = Color.FromArgb(p.SurfaceRaised);
        CardTop = Color.FromArgb(p.CardTop); CardBottom = Color.FromArgb(p.CardBottom);
        Edge = Color.FromArgb(p.Edge); Hairline = Color.FromArgb(p.Hairline);
        BorderSubtle = Color.FromArgb(p.BorderSubtle);
        Ink = Color.FromArgb(p.Ink); Body = Color.FromArgb(p.Body);
        Soft = Color.FromArgb(p.Soft); Muted = Color.FromArgb(p.Muted);
        Faint = Color.FromArgb(p.Faint);
        Chevron = Color.FromArgb(p.Chevron);
        Ok = Color.FromArgb(p.Ok); OkText = Color.FromArgb(p.OkText); Amber = Color.FromArgb(p.Amber);
        AmberText = Color.FromArgb(p.AmberText); Red = Color.FromArgb(p.Red);
        Danger = Color.FromArgb(p.Danger);
        Violet = Color.FromArgb(p.Violet); Sky = Color.FromArgb(p.Sky);
        GoldDeep = Color.FromArgb(p.GoldDeep);
        OnSignal = Color.FromArgb(p.OnSignal);
        Scrim = Color.FromArgb(p.Scrim);
        WarnTint = Color.FromArgb(p.WarnTint);
        DangerTint = Color.FromArgb(p.DangerTint);
        OkTint = Color.FromArgb(p.OkTint);
        EdgeSoft = Color.FromArgb(p.EdgeSoft);
        Gray = Color.FromArgb(p.Gray);
        VioletDeep = Color.FromArgb(p.VioletDeep);
        WarnTintDeep = Color.FromArgb(p.WarnTintDeep);
        Shadow = Color.FromArgb(p.Shadow);
        OkDeep = Color.FromArgb(p.OkDeep);
        Orange = Color.FromArgb(p.Orange);
        OnStrong = Color.FromArgb(p.OnStrong);
        DangerDeep = Color.FromArgb(p.DangerDeep);
        ActionWarm = Color.FromArgb(p.ActionWarm);
        ScrimSoft = Color.FromArgb(p.ScrimSoft);
    }

    /// <summary>Фон экрана под разделами.</summary>
    public Color Bg { get; }
    /// <summary>Утопленный фон.</summary>
    public Color BgSunken { get; }
    /// <summary>Фон экрана — верх градиента.</summary>
    public Color BgTop { get; }
    /// <summary>Фон экрана — низ градиента.</summary>
    public Color BgBottom { get; }
    /// <summary>Поверхность раздела.</summary>
    public Color Surface { get; }
    /// <summary>Глубокая поверхность.</summary>
    public Color SurfaceDeep { get; }
    /// <summary>Приподнятая поверхность.</summary>
    public Color SurfaceRaised { get; }
    /// <summary>Карточка — верх градиента.</summary>
    public Color CardTop { get; }
    /// <summary>Карточка — низ градиента.</summary>
    public Color CardBottom { get; }
    /// <summary>Обводка карточек.</summary>
    public Color Edge { get; }
    /// <summary>Разделитель.</summary>
    public Color Hairline { get; }
    /// <summary>Тонкая обводка полей.</summary>
    public Color BorderSubtle { get; }
    /// <summary>Заголовок.</summary>
    public Color Ink { get; }
    /// <summary>Основной текст.</summary>
    public Color Body { get; }
    /// <summary>Второстепенный текст.</summary>
    public Color Soft { get; }
    /// <summary>Третьестепенный текст.</summary>
    public Color Muted { get; }
    /// <summary>Едва заметный текст.</summary>
    public Color Faint { get; }
    /// <summary>Стрелка раздела.</summary>
    public Color Chevron { get; }
    /// <summary>Зелёный статус.</summary>
    public Color Ok { get; }
    /// <summary>Зелёный статус-текст.</summary>
    public Color OkText { get; }
    /// <summary>Янтарный статус.</summary>
    public Color Amber { get; }
    /// <summary>Янтарный статус-текст.</summary>
    public Color AmberText { get; }
    /// <summary>Красное предупреждение.</summary>
    public Color Red { get; }
    /// <summary>Опасность.</summary>
    public Color Danger { get; }
    /// <summary>Фиолетовый.</summary>
    public Color Violet { get; }
    /// <summary>Небесный акцент.</summary>
    public Color Sky { get; }
    /// <summary>Глубокое золото.</summary>
    public Color GoldDeep { get; }
    /// <summary>Текст на цветной плашке.</summary>
    public Color OnSignal { get; }
    /// <summary>Непрозрачный скрим.</summary>
    public Color Scrim { get; }
    /// <summary>Тусклый предупреждающий фон.</summary>
    public Color WarnTint { get; }
    /// <summary>Тусклый опасный фон.</summary>
    public Color DangerTint { get; }
    /// <summary>Тусклый зелёный фон.</summary>
    public Color OkTint { get; }
    /// <summary>Мягкая обводка.</summary>
    public Color EdgeSoft { get; }
    /// <summary>Нейтральный серый.</summary>
    public Color Gray { get; }
    /// <summary>Глубокий фиолетовый.</summary>
    public Color VioletDeep { get; }
    /// <summary>Глубокий предупреждающий фон.</summary>
    public Color WarnTintDeep { get; }
    /// <summary>Тень.</summary>
    public Color Shadow { get; }
    /// <summary>Тёмно-зелёный.</summary>
    public Color OkDeep { get; }
    /// <summary>Оранжевый.</summary>
    public Color Orange { get; }
    /// <summary>Текст на насыщенном фоне.</summary>
    public Color OnStrong { get; }
    /// <summary>Тёмный опасный тон.</summary>
    public Color DangerDeep { get; }
    /// <summary>Тёплая поверхность действия.</summary>
    public Color ActionWarm { get; }
    /// <summary>Полупрозрачный скрим.</summary>
    public Color ScrimSoft { get; }
}
