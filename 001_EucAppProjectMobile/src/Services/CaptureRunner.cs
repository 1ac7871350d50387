using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Тонкий UI-фасад поверх процесс-статического захвата. Поток захвата и его
/// состояние живут в статической CaptureSession: страница только показывает
/// и слушает, поэтому с уходом страницы захват не умирает.
/// </summary>
public sealed class CaptureRunner(ApiClient api)
{
    /// <summary>
    /// These fields are static, so the session, start time and voice hook survive new page
    /// instances and are shared by all runners.
    /// </summary>
    private static CaptureSession? _session;
    private static DateTime? _startedUtc;
    private static bool _voiceHooked;

    /// <summary>
    /// _hooked is per instance, so each page runner subscribes its own forwarding handlers once.
    /// </summary>
    private bool _hooked;

    public event EventHandler<IReadOnlyList<CapturePointDto>>? LoopProgress;
    public event EventHandler<CaptureLoopResponse>? LoopCaptured;
    public event EventHandler<CaptureRejectInfo>? LoopRejected;
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<(double Lat, double Lon, bool Accepted, string Reason, string What)>? FixReceived;
    public event EventHandler<string>? Pulse;
    public event EventHandler<string>? Diag;
    public event EventHandler? Stopped;

    /// <summary>Захват озвучивает себя сам (пульс/сдал).</summary>
    public bool SpeaksItself => true;

    /// <summary>Состояние захвата: пауза, идёт или выключен.</summary>
    public CaptureWishState Wish =>
        IsPaused ? CaptureWishState.Paused
        : IsRunning ? CaptureWishState.Running
        : CaptureWishState.Off;

    /// <summary>Идёт ли захват сейчас.</summary>
    public bool IsRunning => _session?.IsRunning == true;

    public IReadOnlyList<CapturePointDto> Loop => _session?.Loop
        ?? (IReadOnlyList<CapturePointDto>)Array.Empty<CapturePointDto>();

    /// <summary>Текущий вид контура для отрисовки.</summary>
    public CaptureContour.View View => _session?.LoopView ?? CaptureContour.View.Empty;

    /// <summary>Начало маршрута (UTC): только пока сессия идёт.</summary>
    public DateTime? StartedUtc => IsRunning ? _startedUtc : null;

    /// <summary>Захват на паузе.</summary>
    public bool IsPaused => _session?.IsPaused == true;

    /// <summary>Пройдено за захват, км.</summary>
    public double TrackKm => (_session?.TrackLengthM ?? 0) / 1000.0;

    /// <summary>Захвачено, м². 64-бит: площадь целого континента (~4e13 м²)
    /// переполняет int.</summary>
    public long CapturedM2 => _session?.CapturedM2 ?? 0;

    // --- процесс-статический захват: страница умирает, он — нет ---------

    private CaptureSession Session
    {
        get
        {
            if (_session == null)
            {
                // A new session starts without voice handlers, so the flag is cleared to hook them
                // again.
                _session = new CaptureSession(api, null);
                _voiceHooked = false;
            }
            // озвучка подписывается один раз на сессию — статическое поле,
            // т.к. экземпляр страницы меняется при повторном входе
            if (!_voiceHooked)
            {
                _voiceHooked = true;
                // These handlers are never removed. The static flag is the only thing that
                // prevents a second spoken announcement for each event.
                _session.LoopCaptured += (_, resp) =>
                    { if (_session?.VoiceOn(CaptureVoiceKind.Captured) ?? true) VoiceOut.Speak("CAP", CaptureFormat.Captured(resp)); };
                _session.Pulse += (_, text) => VoiceOut.Speak("CAP", text);
            }
            return _session;
        }
    }

    public void Attach()
    {
        if (_hooked)
            return;
        _hooked = true;
        Session.LoopProgress   += OnProgress;
        Session.LoopCaptured   += OnCaptured;
        Session.LoopRejected   += OnRejected;
        Session.StatusChanged  += OnStatus;
        Session.FixReceived    += OnFix;
        Session.Pulse          += OnPulseIn;
        Session.Diag           += OnDiagIn;
    }

    /// <summary>
    /// Detach must be called before a page is dropped. Otherwise the static session keeps it alive
    /// through these handlers and keeps raising its events.
    /// </summary>
    public void Detach()
    {
        if (!_hooked)
            return;
        _hooked = false;
        Session.LoopProgress   -= OnProgress;
        Session.LoopCaptured   -= OnCaptured;
        Session.LoopRejected   -= OnRejected;
        Session.StatusChanged  -= OnStatus;
        Session.FixReceived    -= OnFix;
        Session.Pulse          -= OnPulseIn;
        Session.Diag           -= OnDiagIn;
    }

    private void OnProgress(object? s, IReadOnlyList<CapturePointDto> p) => LoopProgress?.Invoke(this, p);
    private void OnCaptured(object? s, CaptureLoopResponse r) => LoopCaptured?.Invoke(this, r);
    private void OnRejected(object? s, CaptureRejectInfo r) => LoopRejected?.Invoke(this, r);
    private void OnStatus(object? s, string t) => StatusChanged?.Invoke(this, t);
    private void OnFix(object? s, (double Lat, double Lon, bool Accepted, string Reason, string What) f)
        => FixReceived?.Invoke(this, f);
    private void OnPulseIn(object? s, string t) => Pulse?.Invoke(this, t);
    private void OnDiagIn(object? s, string t) => Diag?.Invoke(this, t);

    public void Start()
    {
        // The start time and the start voice are set only on a real transition from not running. A
        // repeated Start keeps the original start time.
        if (_session?.IsRunning != true)
        {
            _startedUtc = DateTime.UtcNow;
            // «захват начат» озвучиваем только при действительном старте
            if (CaptureSettings.VoiceOn(CaptureVoiceKind.StartStop))
                VoiceOut.Speak("CAP", L.T("voice.caps.started"));
        }
        // Ручной старт — не перезапуск.
        Session.Start(false);
    }

    /// <summary>Закрыть фигуру сразу; сессия сама решит, как.</summary>
    public void CloseNow()
    {
        var ses = Session;
        // The close runs off the calling thread so the UI does not wait. Exceptions from the
        // discarded task are not observed here.
        _ = Task.Run(() => ses.CloseNowAsync());
    }

    /// <summary>Варианты закрытия, уже посчитанные сессией. Страница
    /// показывает ровно их, а не считает свои.</summary>
    public List<CloseTarget> CloseTargets()
        => _session?.CloseTargets() ?? new List<CloseTarget>();

    /// <summary>Почему сейчас нельзя закрыть; без сессии — NotRunning.
    /// Страница объясняет отказ, а не полагается на тихий no-op.</summary>
    public CloseRefuse CloseRefusal()
        => _session?.CloseRefusal() ?? CloseRefuse.NotRunning;

    /// <summary>Доехать до выбранной границы и закрыть фигуру там.</summary>
    public void CloseTo(CloseTarget t)
    {
        var ses = Session;
        _ = Task.Run(async () => await ses.CloseToAsync(t.Kind, t.Index, t.Lat, t.Lon));
    }

    public void Pause() => _ = Session.PauseAsync();
    public void Resume() => _ = Session.ResumeAsync();

    public void Stop()
    {
        // итог озвучиваем только если захват действительно шёл
        var hadSession = _session?.IsRunning == true;
        // Reading the Session property creates a session if none exists, so Stop on a fresh runner
        // still builds and hooks one.
        Session.Stop(true);
        if (hadSession && CaptureSettings.VoiceOn(CaptureVoiceKind.StartStop))
            _ = Task.Run(async () =>
            {
                try
                {
                    // The summary is fetched from the server off the UI thread. Any failure falls
                    // back to a phrase without the totals.
                    var me = api == null ? null : await api.GetCaptureMeAsync();
                    VoiceOut.Speak("CAP", CaptureFormat.StopVoice(me));
                }
                catch (Exception)
                {
                    // сервер не ответил — говорим без итога
                    VoiceOut.Speak("CAP",
                        L.T("voice.caps.stopped") + " " +
                        CaptureFormat.TrailKeptVoice);
                }
            });
        // Stopped is raised synchronously, before the spoken summary, so listeners must not wait
        // for the voice.
        Stopped?.Invoke(this, EventArgs.Empty);
    }
}
