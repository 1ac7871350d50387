using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>Шлёт на сервер, что сейчас пользователь делает приложением: вещание, «запись» трека,
/// «съёмка» сеансом, «колесо» — колёсный одометр.
/// По состоянию, не по событиям: трансляция может идти в фоне, без открытого окна.
/// Каждые 20 с собирает Current() и спрашивает PresenceRule, пора ли отправлять.</summary>
public sealed class ActivityReporter
{
    private readonly ApiClient _api;
    private readonly Func<bool> _broadcast, _record, _capture, _wheel;
    private Timer? _timer;
    private string _lastSent = "";
    private DateTime? _lastSentAt;
    private int _busy;                       // защита от налегания одновременных отправок
    private int _authGen = -1;               // поколение авторизации (см. ApiClient.AuthGeneration)

    public ActivityReporter(ApiClient api, Func<bool> broadcast, Func<bool> record,
                            Func<bool> capture, Func<bool> wheel)
    { _api = api; _broadcast = broadcast; _record = record; _capture = capture; _wheel = wheel; }

    /// <summary>Период тика.</summary>
    public static readonly TimeSpan TickEvery = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The ??= makes repeated Start calls keep the one timer; the first tick comes 20 s after
    /// Start, not immediately.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => _ = TickAsync(), null, TickEvery, TickEvery);
    public void Stop() { _timer?.Dispose(); _timer = null; }

    /// <summary>Текущий состав, собранный PresenceRule.Compose (это ключ для решения об отправке).
    /// Провайдер, упавший от непредвиденности, не роняет таймерный тик: считаем выключенным.</summary>
    public string Current()
    {
        // A provider that throws counts as off, so one faulty flag still lets the other three be
        // reported.
        bool Safe(Func<bool> f)
        {
            try { return f(); } catch { return false; }
        }
        return PresenceRule.Compose(Safe(_broadcast), Safe(_record), Safe(_capture), Safe(_wheel));
    }

    public async Task TickAsync()
    {
        // Exchange returns the previous flag, so a tick that fires while a slow send is still
        // awaiting returns at once instead of sending twice.
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        try
        {
            var cur = Current();
            var now = DateTime.UtcNow;
            // _authGen starts at -1, so the very first tick always clears state and sends fresh.
            var gen = _api.AuthGeneration;
            // Поколение сменилось — состояние «никуда не слал». Без этого первый тик нового
            // токена счёл бы состав уже отправленным.
            if (gen != _authGen) { _authGen = gen; _lastSent = ""; _lastSentAt = null; }
            if (!PresenceRule.ShouldSend(_lastSent, _lastSentAt, cur, now)) return;
            bool ok = await _api.ReportActivityAsync(
                PresenceRule.Has(cur, "broadcast"), PresenceRule.Has(cur, "record"),
                PresenceRule.Has(cur, "capture"), PresenceRule.Has(cur, "wheel"));
            // Only a confirmed send updates _lastSent; a failed one leaves the old state, so
            // ShouldSend sees the change again on the next 20 s tick.
            if (ok) { _lastSent = cur; _lastSentAt = now; }   // не ушло — попробуем следующим тиком
        }
        finally { Volatile.Write(ref _busy, 0); }
    }
}
