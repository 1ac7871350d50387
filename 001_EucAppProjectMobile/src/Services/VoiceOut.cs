using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;

namespace EucAppProject.Mobile.Services;

/// <summary>Общий голосовой вывод приложения: фразы идут по одной, с громкостью из
/// <see cref="VoiceSettings"/>; кнопка звука глушит обычные фразы, срочные (interrupt) говорят
/// всегда и обрывают текущую. Учёт «голос живой» — в <see cref="Health"/>.</summary>
public static class VoiceOut
{
    /// <summary>Сколько ждать ответа синтеза на одну фразу.</summary>
    public const int PhraseTimeoutSec = 8;

    public static VoiceHealth Health { get; } = new();

    static readonly VoiceFallback _fallback = new();
    static readonly SemaphoreSlim _gate = new(1, 1);
    static IVoiceFocus? _focus;
    static int _queued;
    static CancellationTokenSource? _current;
    // The phrase an urgent one cut off: its cancellation is not a synthesizer timeout.
    static CancellationTokenSource? _cut;
    static long _lastPhraseTicks;

    /// <summary>Голос занят: фраза звучит или ждёт очереди.</summary>
    public static bool IsBusy => Volatile.Read(ref _queued) > 0;

    public static void UseFocus(IVoiceFocus focus) => _focus = focus;

    /// <summary>Сказать фразу. tag — модуль для журнала; vibrate — ещё и короткая вибрация;
    /// interrupt — срочное: мимо кнопки звука и с обрывом текущей фразы; logAs — как записать
    /// фразу в журнал (по умолчанию сам текст).</summary>
    public static void Speak(string tag, string text, bool vibrate = false, bool interrupt = false, string? logAs = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!interrupt && VoiceSettings.Muted)
        {
            AppLog.Info(tag, "голос выключен — не сказано: «" + (logAs ?? text) + "»");
            return;
        }
        AppLog.Info(tag, "голос: «" + (logAs ?? text) + "»");
        if (vibrate)
        {
            try { Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(250)); } catch { }
        }
        if (interrupt)
        {
            try { var c = _current; _cut = c; c?.Cancel(); } catch { }
        }
        Interlocked.Increment(ref _queued);
        _ = Task.Run(async () =>
        {
            await _gate.WaitAsync();
            GrabFocusFor(false);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(PhraseTimeoutSec));
            _current = cts;
            try
            {
                await SpeakCoreAsync(text, cts.Token);
                if (Health.OnSpoken(DateTime.UtcNow) is { } line) AppLog.Info("VOICE", line);
            }
            catch (OperationCanceledException) when (ReferenceEquals(_cut, cts))
            {
                AppLog.Info("VOICE", "фраза оборвана срочной");
            }
            catch (OperationCanceledException)
            {
                if (Health.OnTimeout(DateTime.UtcNow) is { } line) AppLog.Warn("VOICE", line);
            }
            catch (Exception ex)
            {
                AppLog.Warn("VOICE", "фраза не прозвучала: " + ex.GetType().Name);
                if (Health.OnFailed(DateTime.UtcNow) is { } line) AppLog.Warn("VOICE", line);
                if (interrupt)
                {
                    // Urgent text that could not be said is doubled by a long vibration.
                    try { Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(1200)); } catch { }
                }
            }
            finally
            {
                _current = null;
                Interlocked.Decrement(ref _queued);
                _gate.Release();
                ReleaseFocusLaterFor(false);
            }
        });
    }

    /// <summary>Произнести фразу сейчас, без очереди: движки по порядку <see cref="VoiceFallback.Order"/>.
    /// Отмена — не поломка движка.</summary>
    public static async Task SpeakCoreAsync(string text, CancellationToken ct)
    {
        var options = new SpeechOptions { Volume = VoiceAudioRule.Volume(VoiceSettings.VolumePercent) };
        Exception? last = null;
        foreach (var step in _fallback.Order(VoiceSettings.Engine.Length > 0))
        {
            // Only the phone's own synthesizer exists here; the chosen and the spare engine
            // are the same one.
            try
            {
                await TextToSpeech.Default.SpeakAsync(text, options, ct);
                Interlocked.Exchange(ref _lastPhraseTicks, DateTime.UtcNow.Ticks);
                return;
            }
            catch (Exception ex) when (VoiceFallback.IsBreakage(ex))
            {
                last = ex;
                if (step == VoiceStep.System && _fallback.NoteSystemFailure()) AppLog.Warn("VOICE", VoiceFallback.JournalLine);
                if (step == VoiceStep.Fallback)
                {
                    _fallback.NoteFallbackFailed(DateTime.UtcNow);
                    if (_fallback.FirstFallbackFailure()) AppLog.Warn("VOICE", VoiceFallback.FallbackFailedLine);
                }
            }
        }
        throw last ?? new InvalidOperationException("no speech engine");
    }

    /// <summary>Взять аудиофокус на фразу по настройке <see cref="VoiceSettings.Duck"/>.
    /// message — фраза полного сообщения (тот же фокус).</summary>
    public static void GrabFocusFor(bool message)
    {
        Interlocked.Exchange(ref _lastPhraseTicks, DateTime.UtcNow.Ticks);
        var mode = VoiceSettings.Duck;
        if (!VoiceAudioRule.NeedFocus(mode) || _focus is null || _focus.Held) return;
        try { _focus.Request(mode); } catch { }
    }

    /// <summary>Отпустить фокус, когда очередь пуста и после фразы прошло
    /// <see cref="VoiceAudioRule.HoldSec"/> — не на каждую короткую фразу.</summary>
    public static void ReleaseFocusLaterFor(bool message)
    {
        if (_focus is null) return;
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(VoiceAudioRule.HoldSec));
            var since = (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastPhraseTicks), DateTimeKind.Utc)).TotalSeconds;
            if (_focus.Held && VoiceAudioRule.ShouldRelease(VoiceSettings.Duck, since, Volatile.Read(ref _queued)))
                try { _focus.Release(); } catch { }
        });
    }
}
