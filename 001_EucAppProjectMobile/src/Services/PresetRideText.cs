
namespace EucAppProject.Mobile.Services;

/// <summary>
/// Русский текст сценария «ездовой пресет»: подписи слотов, короткие подписи
/// для пилюль и строк журнала, заметки к параметрам и подсказки.
/// </summary>
public static class PresetRideText
{
    public static readonly string[] NameSuggestions = { "Город", "Трасса", "Дождь", "Покатушки", "Обучение" };

    public static string[] Places => new[] { L.T("wpreset.place.1"), L.T("wpreset.place.2"), L.T("wpreset.place.3"), L.T("wpreset.place.4") };

    /// Короткая подпись слота для журнала: «режим 1», «режим 2».
    public static string LogHead(int n) => n <= 0 ? "набор с экрана «Наборы»" : $"режим {n}";

    /// Подпись слота для заголовка и сводки.
    public static string Head(int n, string name)
        => n <= 0 ? L.F("wpreset.head_preset", name) : L.F("wpreset.head", n, name);

    /// Короткое имя слота для пилюли.
    public static string Short(string name)
    {
        // A null name yields an empty string; a name longer than 14 characters becomes its first
        // 13 plus an ellipsis, so the result is at most 14 characters.
        var t = (name ?? "").Trim();
        return t.Length > 14 ? t[..13] + "…" : t;
    }

    /// Короткая подпись шага: первое предложение причины, не длиннее 60 знаков.
    public static string ShortWhy(string why)
    {
        var t = (why ?? "").Trim();
        // Only a period followed by a space ends a sentence, so a decimal like "2.5" or a trailing
        // period does not cut the text; dot > 0 keeps a leading ". " from producing an empty
        // result.
        int dot = t.IndexOf(". ", StringComparison.Ordinal);
        if (dot > 0) t = t[..(dot + 1)];
        // Over 60 characters: the first 59 plus an ellipsis, 60 in total.
        return t.Length > 60 ? t[..59] + "…" : t;
    }

    /// Какие режимы за рулём сейчас — по каждой кнопке, одна строка. Пустая
    /// кнопка говорит вслух, что она пустая.
    public static string OnRide(string[] names)
    {
        var parts = new List<string>();
        // Button numbers are 1-based in the spoken text; a null or empty entry is read as an empty
        // button rather than dropped, so positions stay aligned.
        for (int i = 0; i < names.Length; i++)
            parts.Add(string.IsNullOrEmpty(names[i]) ? L.F("wpreset.onride.empty", i + 1) : names[i]);
        return string.Join(" · ", parts);
    }

    // -------- подтверждение перед записью --------

    public static string SheetText => L.T("wpreset.sheet.text");

    /// Строка о колесе: название открытого колеса или что его нет.
    public static string SheetWheel(string? wheelTitle)
        => string.IsNullOrEmpty(wheelTitle) ? L.T("wpreset.sheet.wheel_none") : L.F("wpreset.sheet.wheel", wheelTitle);

    /// Первая строка: что именно писать.
    public static string SheetTitle(int n) => L.F("wpreset.sheet.title", n);

    /// Строка под набором слотов: для какого колеса и сколько режимов.
    public static string SlotsFoot(string? wheelTitle)
        => L.F("wpreset.slots.foot", (string.IsNullOrEmpty(wheelTitle) ? L.T("wpreset.slots.this_wheel") : wheelTitle),
            WheelParams.MaxSpeedForWrite.ToString("0", System.Globalization.CultureInfo.InvariantCulture));

    // -------- заметки про параметры --------

    /// Под строкой параметра: известно ли значение, есть ли у него отклик от
    /// колеса, описан ли он и есть ли варианты на выбор.
    public static string ParamNote(WheelParam p, bool valueKnown)
    {
        // Neither a known value nor an echo: with one to four options the user can pick directly,
        // otherwise the value has to be set in the editor.
        if (!valueKnown && !p.HasEcho)
        {
            if (p.Options is { Length: > 0 and <= 4 }) return L.T("wpreset.pnote.choose");
            return L.T("wpreset.pnote.set_in_edit");
        }
        if (!valueKnown)
            return L.T("wpreset.pnote.unknown");
        if (!p.Documented)
            return L.T("wpreset.pnote.undocumented") + (p.HasEcho ? "" : L.T("wpreset.pnote.noecho_tail"));
        if (!p.HasEcho)
            return L.T("wpreset.pnote.noecho");
        return L.T("wpreset.pnote.echo");
    }

    // -------- что попадёт и напишется об этом --------

    public static string SaveFoot => L.T("wpreset.save.foot");

    public static string HintPresets => L.T("wpreset.hint.presets");

    public static string HintSlots => L.T("wpreset.hint.slots");

    public static string HintSave => L.T("wpreset.hint.save");

    public static string HintEdit => L.T("wpreset.hint.edit");

    /// Кнопка «только это колесо» — с именем, чтобы до записи было видно, в
    /// какую модель пойдёт.
    public static string SaveOnlyThisWheel(string? wheelTitle)
        => L.F("wpreset.save.only_this", wheelTitle ?? "");

}
