using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Правило выбора акцента. ЧИСТО.</summary>
    public static class UiThemeRule
    {
        /// <summary>Ключ настройки в Preferences.</summary>
        public const string PrefKey = "ui_accent";
        /// <summary>Акцент по умолчанию — мята.</summary>
        public const string DefaultKey = "mint";

        /// <summary>
        /// Находит акцент по ключу (регистр не важен). Не нашёл или поле пустое — ДЕФОЛТНЫЙ.
        /// Мусорный ключ из настроек не должен ронять покраску.
        /// </summary>
        public static UiAccent Find(string key)
        {
            // Null and surrounding spaces are folded away and case is lowered, so " Sky " finds
            // "sky"; keys in All must stay lowercase or they never match.
            string k = (key ?? "").Trim().ToLowerInvariant();
            foreach(UiAccent a in All) if(a.Key == k) return a;
            // The first entry is the fallback, so All must never be empty and "mint" must stay
            // first to match DefaultKey.
            return All[0];
        }

        /// <summary>
        /// Относ. свет цвета по WCAG 2.x: sRGB→линейное, взвещивание 0.2126R+0.7152G+0.0722B.
        /// Принимает "#RRGGBB", у "#AARRGGBB" игнорирует альфу.
        /// </summary>
        public static double Luminance(string hex)
        {
            // No null or length guard: a null hex throws, and a string shorter than six digits, or
            // holding non-hex characters, makes Substring or Convert throw.
            string h=hex.TrimStart('#');
            double Ch(int i){double s=System.Convert.ToInt32(h.Substring(i,2),16)/255.0;
                // sRGB to linear: channels at or below 0.03928 are divided by 12.92, the rest use
                // ((s+0.055)/1.055)^2.4. White gives 1.0 and black gives 0.0.
                return s<=0.03928?s/12.92:System.Math.Pow((s+0.055)/1.055,2.4);}
            // The alpha pair is dropped before any channel is read; Ch captures h and reads it
            // lazily, so offsets 0, 2 and 4 land on RR, GG and BB. For "#FF34D399" this leaves
            // "34D399".
            if(h.Length==8) h=h.Substring(2);
            return 0.2126*Ch(0)+0.7152*Ch(2)+0.0722*Ch(4);
        }

        /// <summary>
        /// Контрастность по WCAG 2.x: (L1+0.05)/(L2+0.05), L1≥L2 — от 1:1 (одно) до 21:1
        /// (чёрное-на-белом). Симметрична (порядком не важно).
        /// </summary>
        public static double Contrast(string a, string b)
        {
            double l1=Luminance(a), l2=Luminance(b);
            // The lighter luminance always goes on top, so the ratio is at least 1. White on
            // black: (1+0.05)/(0+0.05) = 21.
            return (System.Math.Max(l1,l2)+0.05)/(System.Math.Min(l1,l2)+0.05);
        }

        /// <summary>
        /// ВСЕ акценты. Первый — дефолт; порядок — как в настройках.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<UiAccent> All = new UiAccent[]{
            new UiAccent("mint","Мята","#34D399","#6EE7B7","#10B981","#052E21","#0F1E1A","#17483C","#12382F"),
            new UiAccent("sky","Небо","#38BDF8","#7DD3FC","#0EA5E9","#062A3D","#0F1A22","#164158","#113346"),
            new UiAccent("violet","Фиалка","#A78BFA","#C4B5FD","#9674F8","#1E1442","#17142A","#3A2E6B","#2E2456"),
            new UiAccent("rose","Роза","#F472B6","#F9A8D4","#EC4899","#3D0F28","#20131B","#55213C","#431A30"),
            new UiAccent("lime","Лайм","#A3E635","#BEF264","#84CC16","#1F2E05","#171E0F","#3A4A14","#2D3A10"),
            new UiAccent("emerald","Изумруд","#0FBF77","#34E99F","#0A9E61","#051710","#11221B","#1A4433","#153729"),
            new UiAccent("teal","Бирюза","#2DD4BF","#72DED0","#23B8A5","#071513","#13201F","#1F3F3B","#193330"),
            new UiAccent("cyan","Лазурь","#22D3EE","#6FDFF0","#0EC1DC","#051417","#112022","#1A3F44","#153337"),
            new UiAccent("cobalt","Кобальт","#5E8FEF","#A8C2F4","#3876EF","#060B16","#111722","#1B2943","#162137"),
            new UiAccent("indigo","Индиго","#8B93F8","#D7D9FB","#6570F8","#050617","#101223","#191D45","#151738"),
            new UiAccent("plum","Слива","#C77DFF","#E9CEFD","#B757FF","#0F0418","#1B0F24","#331748","#29123A"),
            new UiAccent("magenta","Пурпур","#E879F9","#F4C6FB","#E452FA","#150517","#201023","#401946","#341438"),
            new UiAccent("orchid","Орхидея","#E979E0","#F2BFEE","#E656DA","#150714","#211220","#411E3E","#351832"),
            new UiAccent("forest","Хвоя","#3FBE58","#7CD08D","#34A34A","#09130B","#141F16","#233B28","#1C3020"),
            new UiAccent("sapphire","Сапфир","#808FF2","#CAD0F8","#5C6FF1","#060816","#111322","#1B2043","#161A36")};
    }

    /// <summary>
    /// ДВИЖОК СМЕНЫ ПАЛИТРЫ — ЧИСТОЕ ПРАВИЛО, отделённое от живого
    /// Application.Current.Resources, Preferences, SystemThemeChanged, таймера, Snackbar.
    /// </summary>
    public static class UiThemeSwitchRule
    {
        /// <summary>Альфа полупрозрачной панели поверх карты.</summary>
        public const float MapPanelAlpha = 0.8f;
        /// <summary>Альфа акцентной подложки.</summary>
        public const float AccentWashAlpha = 0.2f;
        /// <summary>Альфа акцентной метки.</summary>
        public const float AccentMarkAlpha = 0.26666668f;

        /// <summary>
        /// Колесо считается едущим.
        /// </summary>
        public const double WheelRidingKmh = 3.0;
        /// <summary>
        /// Период проверки отложенной смены.
        /// </summary>
        public const int PendingCheckSec = 5;
        /// <summary>
        /// Пауза ручной смены темы.
        /// </summary>
        public const int PhoneThemeResumeSec = 3;

        /// <summary>
        /// Выбор веб-карты «вслед за темой»: ключ и УМОЛЧАНИЕ (вкл.).
        /// </summary>
        public const string MapFollowKey="map_follow_theme";
        /// <summary>
        /// Used as the Preferences default, so a user who never touched the setting gets a map that
        /// follows the theme.
        /// </summary>
        public const bool MapFollowDefault=true;

        /// <summary>Слот палитры по строковому имени (см. Roles).</summary>
        public static string Role(UiPalette p,string role)
        {
            // The set of cases must match Roles entry for entry; a role added to UiPalette but not
            // here throws at the first lookup.
            switch(role)
            {
                // фон и основа
                case"Bg":return p.Bg;case"BgSunken":return p.BgSunken;
                case"BgTop":return p.BgTop;case"BgBottom":return p.BgBottom;
                case"Surface":return p.Surface;case"SurfaceDeep":return p.SurfaceDeep;
                case"SurfaceRaised":return p.SurfaceRaised;
                case"CardTop":return p.CardTop;case"CardBottom":return p.CardBottom;
                // края
                case"Edge":return p.Edge;case"Hairline":return p.Hairline;
                case"BorderSubtle":return p.BorderSubtle;
                // текст
                case"Ink":return p.Ink;case"Body":return p.Body;
                case"Soft":return p.Soft;case"Muted":return p.Muted;case"Faint":return p.Faint;
                case"Chevron":return p.Chevron;
                // статус
                case"Ok":return p.Ok;case"OkText":return p.OkText;
                case"Amber":return p.Amber;case"AmberText":return p.AmberText;
                case"Red":return p.Red;case"Danger":return p.Danger;
                case"Violet":return p.Violet;case"Sky":return p.Sky;
                case"GoldDeep":return p.GoldDeep;
                case"OnSignal":return p.OnSignal;case"Scrim":return p.Scrim;
                case"WarnTint":return p.WarnTint;case"DangerTint":return p.DangerTint;
                case"OkTint":return p.OkTint;case"EdgeSoft":return p.EdgeSoft;
                case"Gray":return p.Gray;case"VioletDeep":return p.VioletDeep;
                case"WarnTintDeep":return p.WarnTintDeep;case"Shadow":return p.Shadow;
                case"OkDeep":return p.OkDeep;case"Orange":return p.Orange;
                case"OnStrong":return p.OnStrong;case"DangerDeep":return p.DangerDeep;
                case"ActionWarm":return p.ActionWarm;case"ScrimSoft":return p.ScrimSoft;
            }
            // An unknown role name throws instead of falling back, so every name in Roles,
            // ColorKeys, AlphaKeys and BrushKeys must have a case here; matching is
            // case-sensitive.
            throw new System.ArgumentException("нет такой роли: "+role);
        }

        /// <summary>
        /// Слот акцента.
        /// КЛЮЧ «Bright» => <c>Bright</c>; прочий — основной <c>Accent</c>.
        /// </summary>
        public static string AccentRole(UiAccent a,string role)
            => role=="Bright"?a.Bright:a.Accent;

        /// <summary>Цвет со своей АЛЬФОЙ в виде «#AARRGGBB».</summary>
        public static string AlphaHex(string hex,float alpha)
        {
            string h=(hex??"").TrimStart('#');
            // Any existing alpha is replaced rather than combined, so "#80112233" at 0.5 yields
            // "#80112233" only because both alphas are 0x80.
            if(h.Length==8)h=h.Substring(2); // #AARRGGBB → RRGGBB (чужую альфу выкидывает)
            // Alpha is clamped to 0..1 and rounded half away from zero: 0.8 gives 204 (CC), 0.2
            // gives 51 (33), and 0.26666668 gives 68 (44).
            int a=(int)System.Math.Round(System.Math.Clamp(alpha,0f,1f)*255f,System.MidpointRounding.AwayFromZero);
            // An empty or null input yields only "#AA" with no colour digits; callers are expected
            // to pass a six- or eight-digit colour.
            return"#"+a.ToString("X2")+h.ToUpperInvariant(); // порядок AA-RRGGBB
        }

        /// <summary>
        /// «:root» страницы помощи: переменные --bg/--card/--text/--muted/--accent/--border
        /// из палитры и акцента. ЧИСТО.
        /// </summary>
        public static string HelpCssVars(UiPalette p,UiAccent a)
            => "--bg:"+p.Bg+"; --card:"+p.Surface+"; --text:"+p.Body
              +"; --muted:"+p.Muted+"; --accent:"+a.Bright+"; --border:"+p.Edge+";";

        /// <summary>«light»/«dark» для страницы помощи. ЧИСТО.</summary>
        public static string HelpColorScheme(UiPalette p)
            => p.IsLight?"light":"dark";

        /// <summary>
        /// Словарь цветов для веб-карты под палитрой и акцентом.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyDictionary<string,string> MapUiTheme(UiPalette p,UiAccent a)
            => new System.Collections.Generic.Dictionary<string,string>
        {
            ["bg"]=p.Bg,["surface"]=p.Surface,["surface-raised"]=p.SurfaceRaised,["edge"]=p.Edge,
            ["ink"]=p.Ink,["body"]=p.Body,["muted"]=p.Muted,["accent"]=a.Accent,["accent-ink"]=a.Ink,
            ["ok"]=p.Ok,["amber"]=p.Amber,["danger"]=p.Danger,
            // полупрозрачный: в CSS-порядке «#RRGGBBAA»
            ["scrim"]=CssColor(p.Scrim),
            ["shadow"]  =p.Shadow
        };

        /// <summary>
        /// Цвет для CSS: «#AARRGGBB» → «#RRGGBBAA». Уже без альфы — как есть. Только для WebView.
        /// </summary>
        public static string CssColor(string hex)
        {
            string h=(hex??"").Trim();
            // Only a nine-character "#AARRGGBB" is rotated: "#CC000000" becomes "#000000CC".
            // Anything else, including "#RRGGBB" or a colour without '#', passes through
            // unchanged.
            return h.Length==9&&h[0]=='#'?"#"+h.Substring(3)+h.Substring(1,2):h;
        }

        /// <summary>
        /// Какое дело мешает смене темы сейчас; <c>null</c> — ничего.
        /// </summary>
        public static string Busy(bool recording,bool capture,bool drag,bool navigation)
            => Busy(new BusyState(recording,capture,drag,navigation));

        /// <summary>
        /// Колесо подключено и едет быстрее <see cref="WheelRidingKmh"/>.
        /// </summary>
        public static bool WheelRiding(bool connected,double kmh)
            => connected&&System.Math.Abs(kmh)>WheelRidingKmh;

        /// <summary>См. <see cref="Busy(bool,bool,bool,bool)"/>: тот же перечень дел, полный набор состояний.</summary>
        public static string Busy(BusyState s)
        {
            // The order of checks sets priority: when several activities are active, only the
            // first one found is reported, with ride recording first and unsaved input last.
            if(s.Recording)return"запись поездки";
            if(s.Capture)return"захват";
            if(s.Drag)return"драг";
            if(s.Navigation)return"навигация";
            if(s.RiderFollow)return"«Ехать к райдеру»";
            if(s.Hunt)return"охота на лис";
            if(s.Broadcast)return"эфир";
            if(s.FallAlarm)return"тревога падения";
            // Speed is compared by absolute value, so riding backwards also counts; exactly 3.0
            // km/h does not count as riding.
            if(WheelRiding(s.WheelConnected,s.WheelKmh))return"колесо едет";
            if(s.UnsavedInput)return"несохранённый ввод";
            return null;
        }

        /// <summary>
        /// Заголовок сообщения «смена темы отложена».
        /// </summary>
        public static string BusyTitle=>L.T("themesw.busy.title");
        /// <summary>
        /// Текст сообщения «смена темы отложена».
        /// </summary>
        public static string BusyMessage=>L.T("themesw.busy.message");
        /// <summary>
        /// Текст сообщения о неудачной смене.
        /// </summary>
        public static string FailMessage=>L.T("themesw.fail");

        /// <summary>
        /// Нужно ли перекрасить карту: светлота темы сменилась. ЧИСТО.</summary>
        public static bool MapFollowNeeded(bool wasLight,bool isLight)
            => wasLight!=isLight;

        /// <summary>Строка журнала смены темы.</summary>
        public static string LogLine(string from,string to)
            => "тема: "+from+" -> "+to;

        /// <summary>Ключ выбора палитры из настройки; неизвестный — «dark».</summary>
        public static string ChoiceKey(string pref)
        {
            string k=(pref??"").Trim().ToLowerInvariant();
            // The trimmed, lowercased form is returned, not the original string, so callers get a
            // key that can be compared directly with Choices.
            foreach(var c in UiPaletteRule.Choices) if(c.Key==k) return k;
            // Falls back to "dark" even if "dark" were missing from Choices; the fallback is
            // independent of the list order.
            return"dark";
        }

        /// <summary>
        /// Заголовок выбора; неизвестный ключ — заголовок второго по списку.
        /// </summary>
        public static string ChoiceTitle(string key)
        {
            // Comparison here is exact and case-sensitive, unlike ChoiceKey, so a key should first
            // be normalized through ChoiceKey.
            foreach(var c in UiPaletteRule.Choices) if(c.Key==key) return c.Title;
            // The fallback is by position, not by key, so Choices must hold at least two entries,
            // and reordering it changes which title unknown keys get.
            return UiPaletteRule.Choices[1].Title;
        }

        /// <summary>
        /// Пояснение к выбору палитры.
        /// </summary>
        public static string ChoiceNote(string key,bool systemIsDark)
        {
            switch(key)
            {
                case"system":return L.F("themesw.note.system",new object[]{systemIsDark?L.T("themesw.dark"):L.T("themesw.light")});
                case"light":return L.T("themesw.note.light");
                case"black":return L.T("themesw.note.black");
                // Any key other than system, light or black, including unknown ones, gets the dark
                // note, matching the dark fallback of ChoiceKey.
                default:return L.T("themesw.note.dark");
            }
        }

        /// <summary>
        /// Строка об отложенной смене.
        /// </summary>
        public static string PendingNote(string key)
            => L.F("themesw.pending",new object[]{ChoiceTitle(key)});

        /// <summary>
        /// Вид веб-карты после смены темы: при <paramref name="follow"/> — по
        /// <paramref name="appIsLight"/>, иначе <c>null</c>.
        /// </summary>
        public static string MapViewAfter(bool follow,bool appIsLight)
            => follow?(appIsLight?"Light":"Dark"):null;

        /// <summary>
        /// <c>(ЦВЕТ_ФОНА, СВЕТЛАЯ_ЛИ)</c> для системных панелей.
        /// </summary>
        public static System.ValueTuple<string,bool> Bars(UiPalette p) => (p.Bg,p.IsLight);

        /// <summary>
        /// Вкладка по адресу: первый сегмент пути, если он среди <paramref name="tabs"/>;
        /// иначе <paramref name="home"/>.
        /// </summary>
        public static string TabOf(string location,System.Collections.Generic.IEnumerable<string> tabs,string home)
        {
            // Leading slashes are removed, so "//map/details" and "map" both give "map"; a null or
            // empty location yields the home tab unless an empty string is in tabs.
            string s=(location??"").Trim().TrimStart('/');
            int cut=s.IndexOf('/');
            if(cut>=0)s=s.Substring(0,cut);
            // Tab names are compared exactly and case-sensitively.
            foreach(var t in tabs)if(t==s)return t;
            return home;
        }

        /// <summary>Все слоты палитры по строковому имени, одним местом.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> Roles=new[]{
            "Bg","BgSunken","BgTop","BgBottom","Surface","SurfaceDeep","SurfaceRaised",
            "CardTop","CardBottom","Edge","Hairline","BorderSubtle","Ink","Body","Soft",
            "Muted","Faint","Chevron","Ok","OkText","Amber","AmberText","Red","Danger",
            "Violet","Sky","GoldDeep","OnSignal","Scrim","WarnTint","DangerTint","OkTint",
            "EdgeSoft","Gray","VioletDeep","WarnTintDeep","Shadow","OkDeep","Orange",
            "OnStrong","DangerDeep","ActionWarm","ScrimSoft"};

        /// <summary>
        /// Основные цетовые ключи: <c>(Ключ XAML, Роль)</c>.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string Role)> ColorKeys=new (string,string)[]{
            ("BgPrimary","Bg"),("BgSunken","BgSunken"),("Surface","Surface"),("SurfaceRaised","SurfaceRaised"),
            ("BorderIdle","Edge"),("BorderSubtle","BorderSubtle"),("TextPrimary","Ink"),("TextBody","Body"),
            ("TextMuted","Muted"),("TextFaint","Faint"),("AccentWarm","Amber"),("Gold","Amber"),
            ("GlowGold","Amber"),("GoldBright","AmberText"),("GoldDeep","GoldDeep"),("AccentViolet","Violet"),
            ("Danger","Danger"),("SurfaceDeep","SurfaceDeep"),("Hairline","Hairline"),("Soft","Soft"),
            ("Chevron","Chevron"),("Ok","Ok"),("OkText","OkText"),("AmberText","AmberText"),
            ("Red","Red"),("Sky","Sky"),("OnSignal","OnSignal"),("Scrim","Scrim"),
            ("WarnTint","WarnTint"),("DangerTint","DangerTint"),("OkTint","OkTint"),("CardTop","Surface"),
            ("CardBottom","Surface"),("BorderTeal","EdgeSoft"),("AccentGray","Gray"),("Shadow","Shadow"),
            ("OkDeep","OkDeep"),("Orange","Orange"),("OnStrong","OnStrong"),("DangerDeep","DangerDeep"),
            ("ActionWarm","ActionWarm"),("ScrimSoft","ScrimSoft")};

        /// <summary>
        /// Полупрозрачные копии слотов <c>(Ключ XAML, Роль, Альфа)</c>.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string Role,float Alpha)> AlphaKeys=new (string,string,float)[]{
            ("MapPanel","SurfaceDeep",0.8f),("BgFade","Bg",0.75f),("BgClear","Bg",0f),("AmberEdge","Amber",0.35f)};

        /// <summary>Полупрозрачные копии слотов акцента <c>(Ключ XAML, Роль акцента, Альфа)</c>;
        /// роль читает <see cref="AccentRole"/>. ЧИСТО.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string Role,float Alpha)> AccentAlphaKeys=new (string,string,float)[]{
            ("AccentWash","Bright",AccentWashAlpha),("AccentMark","Accent",AccentMarkAlpha)};

        /// <summary>Градиентные кисти страницы.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string R0,string R1)> BrushKeys=new (string,string,string)[]{
            ("BrushPageBg","BgTop","BgBottom"),("BrushCard","CardTop","CardBottom"),
            ("BrushSpineGold","Amber","GoldDeep"),("BrushSpineViolet","Violet","VioletDeep"),
            ("BrushSpineGray","Gray","Chevron")};

        /// <summary>Диагональные кисти.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string R0,string R1)> DiagonalBrushKeys=new (string,string,string)[]{
            ("BrushChipGold","WarnTint","WarnTintDeep")};

        /// <summary>Ключи XAML, окрашиваемые акцентом.</summary>
        public static readonly System.Collections.Generic.IReadOnlyList<string> AccentKeys=new[]{
            "Accent","AccentBright","AccentDim","AccentInk","GlowTeal","SurfaceActive","AccentWash",
            "AccentMark","AccentChip","AccentChipDeep","BrushPrimary","BrushSpineTeal","BrushChipTeal","BrushCardTeal"};

        /// <summary>
        /// Слоты, не вошедшие в <see cref="UiPalette"/>.
        /// </summary>
        public static readonly System.Collections.Generic.IReadOnlyList<(string Key,string Role)> NotThemed=System.Array.Empty<(string Key,string Role)>();

        /// <summary>Состояние дел, которые могут отложить смену темы.</summary>
        public readonly record struct BusyState(bool Recording,bool Capture,bool Drag,bool Navigation,
            bool RiderFollow=false,bool Broadcast=false,bool Hunt=false,bool FallAlarm=false,
            bool WheelConnected=false,double WheelKmh=0,bool UnsavedInput=false);
    }

    /// <summary>Числовые настройки поверх Preferences.</summary>
    public sealed class MauiNumPrefs : INumPrefs
    {
        /// <summary>
        /// A single shared instance; the class holds no state, since every value lives in
        /// Preferences.
        /// </summary>
        public static readonly MauiNumPrefs Instance=new MauiNumPrefs();

        public bool Has(string key)=>Preferences.ContainsKey(key);
        /// <summary>
        /// Preferences.Get returns def when the key is absent, so Has is needed only to tell a
        /// stored value from a default that happens to be equal.
        /// </summary>
        public int GetInt(string key,int def)=>Preferences.Get(key,def);
        public double GetDouble(string key,double def)=>Preferences.Get(key,def);
        public void SetInt(string key,int value)=>Preferences.Set(key,value);
        public void SetDouble(string key,double value)=>Preferences.Set(key,value);
    }

    /// <summary>Слайдеры с учётом системы единиц.</summary>
    public static class UnitSliders
    {
        /// <summary>Ставит диапазон (для имперских единиц) и значение слайдера.</summary>
        public static void Put(Slider s,UnitSlider g,double stored,UnitSystem u)
        {
            if(u==UnitSystem.Imperial)
            {
                var (min,max)=g.Range(u);
                // Slider throws if Minimum exceeds Maximum, so the minimum is first lowered to at
                // most the new one, then Maximum set, then Minimum raised to its final value; this
                // order keeps Minimum ≤ Maximum at every step, e.g. moving from 0..100 to
                // 150..250.
                s.Minimum=System.Math.Min(min,s.Minimum);
                s.Maximum=max;
                s.Minimum=min;
            }
            // Value is set only after the range, so the slider does not clamp it against the old
            // bounds; for non-imperial units the slider's existing range is kept as is.
            s.Value=g.ToSlider(stored,u);
        }
    }
}
