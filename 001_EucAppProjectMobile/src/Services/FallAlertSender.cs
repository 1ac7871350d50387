/*
 * Sends a fall alert by SMS, direct messages and group topics, counts successes per channel, and
 * schedules background retries for whatever failed. SendAllAsync resets retry state under
 * _retryGate and sends SMS first. It then sends DMs and group messages only when a login is
 * detected. Each recipient becomes a Job, so retries reuse the same send closure. Failed jobs go
 * to RetryAsync, which follows the FallRetryRule schedule using the token of _retryCts;
 * CancelRetries or logout cancels that token and blocks new retries until the next SendAllAsync.
 */
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

// Рассылка падения — SMS, ЛС и группы — в одном месте.
public sealed class FallAlertSender
{
    private ApiClient _api;
    private ISmsSender? _sms;
    /// <summary>
    /// Guards _retryCts, PendingRetries and _retryAllowed, which the caller, the logout handler and
    /// the retry loop all touch.
    /// </summary>
    private readonly object _retryGate;
    /// <summary>
    /// Source of the active retry run's token, or null when no run is active; a run whose token no
    /// longer matches this one has lost ownership of the shared state.
    /// </summary>
    private CancellationTokenSource? _retryCts;
    /// <summary>
    /// Set by SendAllAsync and cleared by CancelRetries, so a cancel that lands while sending is in
    /// progress stops retries from starting afterwards.
    /// </summary>
    private bool _retryAllowed;
    /// <summary>
    /// Keeps the logout handler subscribed only once per instance.
    /// </summary>
    private bool _logoutHooked;

    public FallAlertSender(ApiClient api, ISmsSender? sms = null)
    {
        _api = api;
        _sms = sms;
        _retryGate = new object();
    }

    // Сколько не ушло и ждёт повтора.
    public int PendingRetries { get; private set; }

    // Повторы кончились или их отменили.
    public Action? RetriesEnded { get; set; }

    // Отменяет повторы и запрещает новые до следующей рассылки.
    public void CancelRetries(string why)
    {
		CancellationTokenSource? cts;
        // The source is detached under the lock and cancelled outside it.
        lock (_retryGate)
        {
            _retryAllowed = false;
            cts = _retryCts;
            _retryCts = null;
            if (cts != null) 
				PendingRetries = 0;
        }
        // With no active run, nothing is logged and RetriesEnded is not raised.
        if (cts == null) 
			return;
        try 
		{
			// Exceptions from Cancel are swallowed so that logging and RetriesEnded still run.
			cts.Cancel(); 
		} 
		catch 
		{

		}
        DiagLog.Write("FALL", $"повторы рассылки отменены: {why}", true);
        try 
		{ 
			// Exceptions thrown by the handler are swallowed.
			RetriesEnded?.Invoke();
	    } catch 
		{
		  
		}
    }

    // Последняя известная точка.
    public double? Lat { get; set; }
    public double? Lon { get; set; }

    public async Task<Result> SendAllAsync()
    {
        var dmSent = 0;
        var dmFailed = 0;
        var groupsSent = 0;
        var groupsFailed = 0;

        // Cancels any earlier retry run before a new send; that run then exits through its
        // cancellation path without touching state.
        lock (_retryGate) 
        { 
            try { _retryCts?.Cancel(); } catch { }
            _retryCts = null; 
		    PendingRetries = 0;
            _retryAllowed = true;
        }
        HookLogout();

        // With the master switch off, retry state is already reset and nothing is sent.
        if (!FallAlertSettings.MasterEnabled)
        {
            DiagLog.Write("FALL", "рассылка пропущена: оповещение выключено", false);
            return new Result(0, 0, 0, 0);
        }

        // SMS первой: ей незачем ждать, пока идёт рассылка в ЛС и группы.
        var failed = new List<Job>();
        // SMS failures go into the same list as DM and group failures and are retried together
        // with them.
        var (smsOk, smsFail, smsNote) = await SendSmsAsync(failed);

        bool loggedIn;
        // If the token check throws, a missing State counts as logged in; otherwise its HasToken
        // decides.
        try { loggedIn = await _api.HasSavedTokenAsync(); }
        catch { loggedIn = _api.State == null || _api.State.HasToken; }
        if (!loggedIn) DiagLog.Write("FALL", "входа нет — только SMS", false);
        else if (_api.State != null && !_api.State.Online) DiagLog.Write("FALL", "сеть недавно сбоила — всё равно пробую, не ушедшее повторю", false);

        // ЛС и группы требуют входа.
        if (loggedIn)
        {
            if (FallAlertSettings.DmEnabled)
            {
                var text = SmsAlert.WithPlace(NonEmpty(FallAlertSettings.DmText), Lat, Lon);
                var dmRecs = FallAlertSettings.ParseRecipients(FallAlertSettings.DmRecipients);
                foreach (var r in dmRecs)
                {
                    Guid id = r.Id; // копия: лямбда уходит в другой поток
                    var job = new Job("ЛС", async () =>
                    {
                        var convo = await _api.StartDmAsync(id);
                        // Counts as sent only if a conversation was obtained and SendDmAsync
                        // returned non-null.
                        return convo != null && await _api.SendDmAsync(convo.ConversationId, text) != null;
                    });
                    // Recipients are sent one at a time; each failure is counted and its job
                    // queued for retry.
                    if (await TryAsync(job)) dmSent++; else { dmFailed++; failed.Add(job); }
                }
                DiagLog.Write("FALL", $"ЛС: отправлено {dmSent}, не удалось {dmFailed}", false);
            }

            if (FallAlertSettings.GroupsEnabled)
            {
                var gText = SmsAlert.WithPlace(NonEmpty(FallAlertSettings.GroupsText), Lat, Lon);
                var gRecs = FallAlertSettings.ParseRecipients(FallAlertSettings.GroupsList);
                foreach (var r in gRecs)
                {
                    Guid id = r.Id;
                    var job = new Job("группа", async () =>
                    {
                        // Without a topic chosen by FallGroupRule the job fails and is retried
                        // later.
                        var (found, topicId) = FallGroupRule.Topic(await _api.GetTopicsAsync(id));
                        return found &&
                               await _api.SendMessageAsync(id, gText, topicId) != null;
                    });
                    if (await TryAsync(job)) groupsSent++; else { groupsFailed++; failed.Add(job); }
                }
                DiagLog.Write("FALL", $"Группы: отправлено {groupsSent}, не удалось {groupsFailed}", false);
            }
        }

        // То, что не ушло, повторяется по расписанию FallRetryRule.
        if (failed.Count > 0)
        {
            CancellationTokenSource cts;
            lock (_retryGate) 
            { 
                // A false value means CancelRetries ran during the send, for example on logout, so
                // failures are reported without any retry.
                if (!_retryAllowed) 
                { 
                    DiagLog.Write("FALL", $"не ушло {failed.Count} — повторов не будет: их отменили", true); 
                    return new Result(dmSent, dmFailed, groupsSent, groupsFailed, smsOk, smsFail, smsNote); 
                }
                _retryCts = cts = new CancellationTokenSource(); 
                PendingRetries = failed.Count; 
            }
            DiagLog.Write("FALL", $"не ушло {failed.Count} — буду повторять около {FallRetryRule.TotalMin} мин", true);
            // Fire-and-forget: RetryAsync catches its own exceptions, and the returned Result
            // reflects first attempts only.
            _ = RetryAsync(failed, cts.Token);
        }

        return new Result(dmSent, dmFailed, groupsSent, groupsFailed, smsOk, smsFail, smsNote);
    }

    // Разлогинился — повторы не нужны.
    private void HookLogout()
    {
        if (_logoutHooked) return;
        _logoutHooked = true;
        _api.LoggedOut += () => CancelRetries("выход из аккаунта");
    }

    private static async Task<bool> TryAsync(Job job)
    {
        // Any exception from Send becomes false.
        try { return await job.Send(); }
        catch { return false; } // рассылка не должна ронять тревогу — она важнее доставки
    }

    private async Task RetryAsync(List<Job> pending, CancellationToken ct)
    {
		bool cancelled = false;

        try
        {
            int attempt = 1;
            while (pending.Count > 0)
            {
                // A null delay means the schedule is exhausted, which ends the loop; the value is
                // in seconds.
                var wait = FallRetryRule.DelayBefore(attempt);
                if (wait is not { } delay) break;

                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                var sent = 0;
                // Walks backwards so RemoveAt doesn't shift unvisited items: with [A,B,C], C is
                // sent and removed, B fails, A is sent and removed, leaving [B].
                for (var i = pending.Count - 1; i >= 0; i--)
                {
                    ct.ThrowIfCancellationRequested();
                    if (await TryAsync(pending[i])) { pending.RemoveAt(i); sent++; }
                }
                ct.ThrowIfCancellationRequested();
                // PendingRetries is updated only if this run still owns _retryCts; a newer send
                // may have replaced it.
                lock (_retryGate) { if (_retryCts?.Token == ct) PendingRetries = pending.Count; }
                DiagLog.Write("FALL", FallRetryRule.Line(attempt, sent, pending.Count), true);
                attempt++;
            }
            if (pending.Count > 0)
                DiagLog.Write("FALL", $"повторы кончились: не ушло {pending.Count}", true);
        }
        catch (OperationCanceledException) 
		{
			// A cancelled run leaves state alone, because whoever cancelled it has already reset
			// that state.
			cancelled = true;
		}

        catch (Exception e)
        {
            // Other exceptions end the run but still fall through to clearing state and raising
            // RetriesEnded.
            DiagLog.Write("FALL", $"повторы оборваны: {e.GetType().Name}", true);
        }

		if (cancelled) 
			return;

        lock (_retryGate) 
        { 
            // Only the run that still owns the source clears the state and signals the end.
            if (_retryCts?.Token != ct) return; 
            _retryCts = null; 
            PendingRetries = 0;
        }
        try 
		{ 
			RetriesEnded?.Invoke();
		} catch 
		{
		  
		}
    }

    // SMS отдают в системное приложение. Ok — «отдано в систему», а не «доставлено».
    private async Task<(int ok, int fail, string? note)> SendSmsAsync(List<Job> failed)
    {
        // Missing numbers, missing support or missing permission return a note with zero counts
        // and queue nothing for retry.
        if (!FallAlertSettings.SmsEnabled) return (0, 0, null);
        var contacts = SmsAlert.ParseContacts(FallAlertSettings.SmsContacts);
        if (contacts.Count == 0)
        {
            DiagLog.Write("FALL", "SMS включён, но номеров нет", false);
            return (0, 0, L.T("fasend.sms_no_numbers"));
        }
        if (_sms is not { IsSupported: true })
            return (0, 0, L.T("fasend.sms_unsupported"));
        if (!_sms.HasPermission)
        {
            DiagLog.Write("FALL", "SMS: нет разрешения", false);
            return (0, 0, L.T("fasend.sms_no_permission"));
        }

        var text = SmsAlert.BuildText(FallAlertSettings.SmsText,
                                      _api.CachedMe.DisplayName,
                                      Lat, Lon);
        var ok = 0;
        var fail = 0;
        // The closure captures this local rather than the field.
        var sms = _sms;
        foreach (var c in contacts)
        {
            string phone = c.Phone; // копия: лямбда уходит в повтор
            // Queued means the message was handed to the system, not that it was delivered.
            var job = new Job("SMS", async () => (await sms.SendAsync(phone, text)).Queued);
            if (await TryAsync(job)) ok++; else { fail++; failed.Add(job); }
        }
        DiagLog.Write("FALL", $"SMS: отправлено {ok}, не удалось {fail}", false);
        // The no-signal note appears only when no SMS succeeded on the first attempt and there is
        // no cellular signal.
        return (ok, fail,
            ok == 0 && !_sms.HasCellularSignal ? L.T("fasend.sms_no_signal") : null);
    }

    /// <summary>
    /// Blank configured text falls back to a built-in message.
    /// </summary>
    private static string NonEmpty(string s) => string.IsNullOrWhiteSpace(s)
        ? "Возможно, я упал во время поездки. Это автоматическое оповещение из приложения."
        : s;

    public readonly record struct Result(int DmSent, int DmFailed, int GroupsSent, int GroupsFailed,
                                         int SmsSent = 0, int SmsFailed = 0, string? SmsNote = null)
    {
        /// <summary>
        /// Counts first-attempt successes only; later retries don't change it.
        /// </summary>
        public int TotalSent => DmSent + GroupsSent + SmsSent;

        public string Describe()
        {
            // Каждый канал свой кусок, и только если по нему что-то было.
            var parts = new List<string>();
            // Each part shows sent against attempted: DmSent 2 and DmFailed 1 give the dm string
            // with 2 and 3.
            if (DmSent + DmFailed > 0) parts.Add(L.F("fasend.dm", DmSent, DmSent + DmFailed));
            if (GroupsSent + GroupsFailed > 0) parts.Add(L.F("fasend.groups", GroupsSent, GroupsSent + GroupsFailed));
            if (SmsSent + SmsFailed > 0) parts.Add($"SMS {SmsSent}/{SmsSent + SmsFailed}");
            // When no channel attempted anything, the SMS note is returned, or the generic none
            // text if there is no note.
            if (parts.Count == 0) return SmsNote ?? L.T("fasend.none");
            var left = string.Join(", ", parts);
            // The SMS note follows the counts after a middle-dot separator.
            return SmsNote is null ? left : $"{left} · {SmsNote}";
        }
    }

    // То, как шлётся одна тревога — ЛС, в группу или SMS, — отдельной задачей, чтобы
    // повторы шли тем же путём, что первая попытка, и не дублировали логику рассылки.
    private sealed record Job(string Kind, Func<Task<bool>> Send);
}
