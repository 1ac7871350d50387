namespace EucAppProject.Mobile.Services;

/// <summary>Диалог «Зачесть с точки» админской карточки: номер точки → текст запроса на
/// сервер или сообщение об ошибке. Правило лежит здесь, без диалогов.</summary>
public static class AdminReplayRule
{
    /// <summary>
    /// Title, prompt and error text live here as constants so the dialog code carries no wording of
    /// its own.
    /// </summary>
    public const string PromptTitle = "Зачесть с точки";
    public const string PromptText =
        "Номер точки следа, с которой начинается петля: точки до неё в зачёт не идут, петля — от этой точки до последней точки трека " +
        "(конец не выбрать) и прямая назад к ней; разрывы внутри сервер соединит прямыми. Номер подскажет разбор журнала.";
    public const string BadNumber = "Нужен номер точки — целое число больше нуля.";

    /// <summary>Номер точки из ввода диалога: пустое и не «целое больше нуля» — мимо; знак,
    /// десятичная точка, пробел внутри — мимо: пробелы по краям обрезаю.
    /// Длиной больше девяти цифр — мимо ещё до TryParse.</summary>
    public static bool TryFromSeq(string? text, out int seq)
    {
        // seq stays 0 on every false return, so callers never see a partial value.
        seq = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Nine digits is at most 999,999,999, below int.MaxValue (2,147,483,647), so TryParse
        // cannot overflow here.
        if (t.Length > 9) return false;
        // Rejects '+', '-', '.', inner spaces and non-ASCII digits that TryParse would otherwise
        // accept or read by culture.
        foreach (var ch in t) if (ch is < '0' or > '9') return false;
        // Leading zeros pass: "007" parses to 7; "0" and "000" are rejected by n <= 0.
        if (!int.TryParse(t, out var n) || n <= 0) return false;
        seq = n;
        return true;
    }

    /// <summary>Вопрос перед отправкой: местное время начала и последнего изменения трека,
    /// его длина и номер точки, с которой начинается петля.</summary>
    public static string ConfirmText(string nickname, DateTime startedLocal, DateTime lastLocal,
        double lengthKm, int fromSeq)
        => $"Трек @{nickname} (начат {startedLocal:dd.MM HH:mm}, последнее изменение {lastLocal:dd.MM HH:mm}, весь трек {lengthKm:0.#} км) " +
           $"будет зачтён как петля от его имени: от точки №{fromSeq} (если её уже нет — со следующей) до последней точки трека, " +
           "и прямая назад к началу петли — её длина не ограничена. Но если сервер отбросит одиночную точку на краю (шов или долгая " +
           "пауза не по своей земле), прямая от нового края — не длиннее 500 м, иначе отказ. Швы и паузы " +
           "внутри сервер соединит прямыми. Чужая земля под петлёй отрежется — это необратимо.";
}
