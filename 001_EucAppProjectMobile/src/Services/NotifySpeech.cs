/*
 * Turns incoming notification messages into spoken phrases and queues them until they can be
 * voiced. NotifySpeechText strips links and unspeakable characters, caps the length, and builds
 * one phrase per chat, with different shapes for SMS, mail, group chats and piles of unread
 * messages. MessageSpeaker keeps one PendingSpeech per id under a lock and merges repeated
 * deliveries of that id into the same entry. It expires entries by age and writes them off after
 * repeated failures. Peek does not remove anything, so an entry stays queued until Done, Failed or
 * Expire takes it out.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>
/// HoldFor maps these flags to a hold reason, and a call takes priority over the app's own voice.
/// </summary>
public readonly record struct SpeakState(bool InCall, bool AppVoiceBusy);

public static class NotifySpeechText
{
    /// <summary>
    /// Default cap for Clean: longer text is cut near a word boundary and gets a spoken tail
    /// marker.
    /// </summary>
    public const int MaxCharsPerMessage = 200;
    /// <summary>Не больше трёх сообщений в одной фразе: при десятке сообщений вслух и не слышно.</summary>
    public const int MaxMessagesInPhrase = 3;

    /// <summary>Произносимое имя приложения.</summary>
    public static string AppName(string package, string label)
    {
        // Known packages get a localized spoken name. Any other package uses its label, or the
        // package id when the label is blank, cleaned and capped at 40 characters.
        return Spoken.TryGetValue(package, out string key) ? L.T(key) : Clean(string.IsNullOrWhiteSpace(label) ? package : label, 40);
    }

    /// <summary>
    /// Ordinal lookup, so package ids must match exactly, including case; several variant packages
    /// share one key so they are spoken alike.
    /// </summary>
    private static readonly Dictionary<string, string> Spoken = new(StringComparer.Ordinal)
    {
        ["ru.oneme.app"] = "voice.notify.max", ["org.telegram.messenger"] = "voice.notify.telegram",
        ["org.telegram.messenger.web"] = "voice.notify.telegram", ["org.thunderdog.challegram"] = "voice.notify.telegram",
        ["com.whatsapp"] = "voice.notify.whatsapp", ["com.whatsapp.w4b"] = "voice.notify.whatsapp",
        ["com.vkontakte.android"] = "voice.notify.vk", ["com.vk.im"] = "voice.notify.vk",
        ["com.viber.voip"] = "voice.notify.viber", ["io.heckel.ntfy"] = "voice.notify.ntfy",
    };

    private static readonly System.Text.RegularExpressions.Regex Url =
        new(@"https?://\S+|www\.\S+", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex Spaces =
        new(@"\s+", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>То, что не читается вслух: ссылки и знаки вне букв, цифр, пунктуации и
    /// математических и денежных символов (эмодзи и прочее).</summary>
    public static string Clean(string text, int max = MaxCharsPerMessage)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        // Links are replaced before character filtering so a whole link becomes one placeholder,
        // and the placeholder text itself then goes through the same filter.
        string t = Url.Replace(text, L.T("voice.notify.link"));
        var sb = new System.Text.StringBuilder(t.Length);
        foreach (var r in t.EnumerateRunes())
        {
            var cat = System.Text.Rune.GetUnicodeCategory(r);
            // In UnicodeCategory order, DashPunctuation..CurrencySymbol covers dashes, brackets,
            // quotes, other punctuation, math and currency signs; ConnectorPunctuation,
            // ModifierSymbol and OtherSymbol fall outside and are dropped.
            bool keep = System.Text.Rune.IsLetterOrDigit(r)
                        || System.Text.Rune.IsWhiteSpace(r)
                        || cat is >= System.Globalization.UnicodeCategory.DashPunctuation
                               and <= System.Globalization.UnicodeCategory.CurrencySymbol;
            // A dropped rune becomes a space rather than vanishing, so the words on either side
            // stay apart; the next step collapses the runs.
            sb.Append(keep ? r.ToString() : " ");
        }
        t = Spaces.Replace(sb.ToString(), " ").Trim();
        if (t.Length <= max) return t;
        // Searches backward from index max for a space; if it lies before max/2 (or there is none,
        // -1), a hard cut at max is used. With max 200 and the last space at 80, 80 < 100, so the
        // cut is at 200.
        int cut = t.LastIndexOf(' ', max);
        if (cut < max / 2) cut = max;
        // Trailing separators are trimmed so the tail marker does not follow a dangling comma or
        // colon.
        return t[..cut].TrimEnd(',', ';', ':', ' ') + L.T("voice.notify.tail_phone");
    }

    /// <summary>Собирает фразу «имя приложения, собеседник, текст». <paramref name="isGroup"/> —
    /// признак всего чата, не одного сообщения.</summary>
    public static string? Phrase(NotifySourceKind kind, string package, string appLabel, string? chatName, bool isGroup,
        IReadOnlyList<NotifyMsg> fresh)
    {
        // A message that cleans to nothing, such as one made only of emoji, speaks a placeholder
        // instead of silence.
        string Body(NotifyMsg m)
        {
            string t = Clean(m.Text);
            return t.Length > 0 ? t : L.T("voice.notify.none");
        }
        // null means there is nothing to say.
        if (fresh.Count == 0) return null;
        string app = AppName(package, appLabel);
        // The chat name is capped at 60 characters; null or blank gives "".
        string chat = Clean(chatName, 60);
        // SMS, and mail below, lead with a fixed prefix and the sender, skip the app name and
        // ignore MaxMessagesInPhrase, so every message is read.
        if (kind == NotifySourceKind.Sms)
            return L.T("voice.notify.sms_from") + (chat.Length > 0 ? chat : L.T("voice.notify.unknown"))
                + ": " + string.Join(". ", fresh.Select(Body));
        // Почта: отправитель — шапка.
        if (kind == NotifySourceKind.Mail)
            return L.T("voice.notify.mail_from") + (chat.Length > 0 ? chat : L.T("voice.notify.unknown"))
                + ": " + string.Join(". ", fresh.Select(Body));
        // Скопившееся читается фактом: «десять новых», а не десятью голосами подряд.
        if (fresh.Count > MaxMessagesInPhrase)
        {
            // Only the count and the last message are spoken: for 5 messages, the "new" phrase
            // with 5, the last sender and the last body. When the list comes from
            // PendingSpeech.Messages, the last one is the newest because Enqueue sorts by time.
            var last = fresh[^1];
            string from = Clean(last.Sender, 40);
            string who = chat.Length > 0 ? app + ", " + chat : app;
            string fromTail = from.Length > 0 ? " " + L.F("voice.notify.new_from", from) : "";
            return L.F("voice.notify.new", who, fresh.Count) + fromTail + ": " + Body(last);
        }
        // For senders A, A, B this gives "A: x. y. B: z". prev also takes an empty sender, so A,
        // blank, A repeats the "A:" prefix.
        if (isGroup && chat.Length > 0)
        {
            // В групповом чате каждому сообщению нужен свой автор; подряд идущим от одного — один «Имя:».
            var parts = new List<string>();
            string? prev = null;
            foreach (var m in fresh)
            {
                string from = Clean(m.Sender, 40);
                parts.Add(from.Length > 0 && from != prev ? from + ": " + Body(m) : Body(m));
                prev = from;
            }
            return app + ", " + chat + ", " + string.Join(". ", parts);
        }
        // Outside named groups, one speaker is named, taken from the first message. The chat name
        // is used when the sender is blank, and the app name alone when both are blank.
        string sender = Clean(fresh[0].Sender, 40);
        if (sender.Length == 0) sender = chat;   // нет отправителя — имя чата
        return (sender.Length > 0 ? app + ", " + sender + ": " : app + ": ")
               + string.Join(". ", fresh.Select(Body));
    }
}

/// <summary>
/// One queued item per Id; Messages grows across Enqueue calls, and Failed decides when
/// MessageSpeaker writes the item off.
/// </summary>
public sealed class PendingSpeech
{
    public string Id { get; init; } = "";
    public string Package { get; init; } = "";
    public string AppLabel { get; set; } = "";
    public NotifySourceKind Kind { get; set; }
    public string? ChatName { get; set; }
    /// <summary>Групповой чат — признак всего диалога, не одного сообщения.</summary>
    public bool IsGroup { get; set; }
    public List<NotifyMsg> Messages { get; } = new();
    public DateTime FirstQueuedUtc { get; init; }
    public int Interrupted { get; set; }
    public int Failed { get; set; }
}

/// <summary>
/// Every member locks _gate, so one instance can be shared between the notification thread and the
/// playback callbacks.
/// </summary>
public sealed class MessageSpeaker
{
    /// <summary>
    /// Age counts from the first enqueue of an id, not from its latest update.
    /// </summary>
    public const int MaxAgeMin = 15;
    /// <summary>
    /// Limits only new ids: updates to an id already queued are always accepted.
    /// </summary>
    public const int MaxPending = 20;
    public const int MaxFails = 2;
    private readonly List<PendingSpeech> _q = new();
    private readonly object _gate = new();

    public int Count { get { lock (_gate) return _q.Count; } }

    public bool Enqueue(string id, string package, string appLabel, NotifySourceKind kind, string? chatName, bool isGroup,
        IEnumerable<NotifyMsg> fresh, DateTime now)
    {
        lock (_gate)
        {
            var pending = _q.FirstOrDefault(x => x.Id == id);
            if (pending is null)
            {
                // false means the notification was dropped because the queue is full.
                if (_q.Count >= MaxPending) return false;
                pending = new PendingSpeech { Id = id, Package = package, FirstQueuedUtc = now };
                _q.Add(pending);
            }
            // FirstQueuedUtc и Failed намеренно НЕ обновляются: иначе сообщение, которое телефон
            // передаёт заново, заново жило бы в очереди, а дубликаты давали бы сколько угодно повторов.
            pending.AppLabel = appLabel;
            pending.Kind = kind;
            pending.ChatName = chatName;
            pending.IsGroup = isGroup;
            // Messages are deduplicated by the (TimeMs, Text) pair, including duplicates within
            // fresh itself; the same text at a different time is kept.
            foreach (var m in fresh)
                if (!pending.Messages.Any(x => x.TimeMs == m.TimeMs && x.Text == m.Text))
                    pending.Messages.Add(m);
            // Keeps messages in time order, which is what makes fresh[^1] in Phrase the newest.
            pending.Messages.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            return true;
        }
    }

    /// <summary>Протухших убрать и вернуть.</summary>
    public List<PendingSpeech> Expire(DateTime now)
    {
        lock (_gate)
        {
            // With MaxAgeMin 15, an entry first queued at 10:00 expires at 10:15 exactly. Removed
            // entries are returned to the caller.
            var stale = _q.Where(x => (now - x.FirstQueuedUtc).TotalMinutes >= MaxAgeMin).ToList();
            foreach (var x in stale) _q.Remove(x);
            return stale;
        }
    }

    public static SpeakHold HoldFor(SpeakState s) => s.InCall ? SpeakHold.InCall
        : s.AppVoiceBusy ? SpeakHold.AppVoice : SpeakHold.None;

    public PendingSpeech? Peek()
    {
        // Returns the entry that has waited longest without removing it; on equal times, OrderBy
        // is stable, so insertion order wins. Merges made after Peek change the same object.
        lock (_gate) return _q.OrderBy(x => x.FirstQueuedUtc).FirstOrDefault();
    }

    /// <summary>
    /// An unknown id does nothing.
    /// </summary>
    public void Done(string id) { lock (_gate) _q.RemoveAll(x => x.Id == id); }

    public void Interrupted(string id)
    {
        // Only counts; an unknown id is ignored.
        lock (_gate) { var x = _q.FirstOrDefault(p => p.Id == id); if (x is not null) x.Interrupted++; }
    }

    /// <summary>true = слишком часто обрывалось: списать, чтобы не говорить одно и то же снова и снова.</summary>
    public bool Failed(string id)
    {
        lock (_gate)
        {
            var x = _q.FirstOrDefault(p => p.Id == id);
            // An id that is already gone counts as written off.
            if (x is null) return true;
            // With MaxFails 2, the first failure leaves Failed at 1 and keeps the entry; the
            // second raises it to 2, removes it and returns true.
            if (++x.Failed < MaxFails) return false;
            _q.Remove(x);
            return true;
        }
    }

    public void Clear() { lock (_gate) _q.Clear(); }
}

public sealed class MessageVoiceNoop : IMessageVoice
{
    public bool IsSupported => false;

    public void Play(string id, string phrase, Action<string> done, Action<string> interrupted, Action<string, string> failed)
        => failed(id, "голоса на этой платформе нет");

    public void Stop() { }

    public bool IsPlaying => false;
}
