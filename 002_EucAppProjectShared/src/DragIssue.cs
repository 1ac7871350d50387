namespace EucAppProject.Shared;

/// <summary>Одна проблема. <see cref="Code"/> — стабильный ключ для тестов и отчёта; <see cref="Text"/>
/// уже на языке UI (готовый текст, не ключ локализации).</summary>
public sealed record DragIssue(string Code, string Text);

/// <summary>Метки <c>slopeNote</c> — единый контракт между <see cref="DragTestEvaluator"/> (ставит
/// метку) и переводом на показ (<see cref="Text"/>).</summary>
public static class DragSlopeNotes
{
    public const string Measured = "";
    /// <summary>
    /// The evaluator sets these values, and Text matches on the same constants, so a label's value
    /// can change without breaking that match.
    /// </summary>
    public const string NoBaro = "no_baro";
    public const string NoStop = "no_stop";
    public const string Short = "short";
    public const string BaroGap = "baro_gap";
    public const string Early = "early";

    /// <summary>Пояснение метки на языке UI.</summary>
    public static string Text(string note, ILangText? tx = null)
    {
        // Without a translator, explanations come from LangBook.Ru, so callers showing another UI
        // language must pass tx.
        var t = tx ?? LangBook.Ru;
        // Any note without an arm here, including Measured, yields empty text, so a new label
        // needs its own arm or it is shown as nothing.
        return note switch
        {
            NoBaro => t.T("dragissue.slope_note.no_baro"),
            NoStop => t.T("dragissue.slope_note.no_stop"),
            Short => t.T("dragissue.slope_note.short"),
            BaroGap => t.T("dragissue.slope_note.baro_gap"),
            Early => t.T("dragissue.slope_note.early"),
            _ => "",
        };
    }
}
