namespace EucAppProject.Mobile.Services;

public static class WheelWriteRule
{
    /// <summary>Známá hodnota nastavení: co uživatel právě napsal, je 'známo' už před odpovědí kola.</summary>
    public static int? Known(bool typed, int typedValue, int? read)
    {
        // A typed value wins over the value the wheel reports, even if the wheel has not confirmed
        // it yet.
        if (!typed) return read;
        return typedValue;
    }

    /// <summary>Krok o delta; když kolo zatím hodnotu nereportovalo, není co přitlačovat.</summary>
    public static int? Bump(int? known, int delta, int min, int max)
    {
        if (known is not { } v) return null;
        // obrácený rozsah stahuju do pořádku: Math.Clamp by při min > max vyhodil výjimku.
        return Math.Clamp(v + delta, Math.Min(min, max), Math.Max(min, max));
    }

    public static int? Toggle(int? read)
    {
        // If the value is unknown, nothing is toggled; any nonzero value reads as on, so toggling
        // it gives 0.
        if (read is not { } v) return null;
        return v == 0 ? 1 : 0;
    }

    public static string UnknownHint
        => L.T("wwrite.unknown_hint");

    public static string ToggleAsk
        => L.T("wwrite.toggle_ask");

    public static string ToggleOn
        => L.T("wwrite.toggle_on");

    public static string ToggleOff
        => L.T("wwrite.toggle_off");

    public static int? ToggleAnswer(string? answer)
    {
        // This compares against the current localized text, so the answer must come from the same
        // ToggleOn and ToggleOff strings.
        if (answer == ToggleOn) return 1;
        if (answer == ToggleOff) return 0;
        return null;
    }

    public static string PromptText(int min, int max, bool known)
        => L.F("wwrite.prompt_range", min, max) + (known ? "" : " " + UnknownHint);
}
