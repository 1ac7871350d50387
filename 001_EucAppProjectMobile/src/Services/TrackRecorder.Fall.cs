namespace EucAppProject.Mobile.Services;

// Падение во время записи: детектор слушает датчики и скорость точек, тревогу поднимает
// и снимает запись, страница тревоги по окончании отсчёта отправляет оповещение.
public partial class TrackRecorder
{
    private readonly FallDetector _fall = new();

    /// <summary>Последняя точка записи — место падения в оповещении.</summary>
    private Microsoft.Maui.Devices.Sensors.Location? _fallFix;

    private void StartFallWatch()
    {
        // Включён ли детектор (FallAlertSettings.DetectorEnabled), Start смотрит сам.
        _fall.FallSuspected -= OnFallSuspected;
        _fall.FallSuspected += OnFallSuspected;
        _fall.Start();
    }

    private void StopFallWatch() => _fall.Stop();

    private void OnFallFix(Microsoft.Maui.Devices.Sensors.Location fix)
    {
        _fallFix = fix;
        // Скорость точки — в м/с, детектору нужны км/ч.
        if (fix.Speed is double ms) _fall.FeedSpeed(ms * 3.6);
    }

    // Срабатывания и последнее событие для экрана настроек пишет сам детектор.
    private void OnFallSuspected(object? sender, EventArgs e)
    {
        FallAlarmState.Raise(DateTime.UtcNow, FallAlertSettings.ConfirmSeconds);
        FallAlarmRaised?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>«Я в порядке»: тревога снята, детектор снова следит.</summary>
    public void ClearFallAlarm()
    {
        FallAlarmState.Clear();
        _fall.Resolve();
        FallAlarmCleared?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Отсчёт вышел: рассылка с местом последней точки; null — её уже захватили или тревоги нет.</summary>
    public async Task<FallAlertSender.Result?> SendFallAlertAsync(FallAlertSender sender)
    {
        if (!FallAlarmState.TryMarkSending()) return null;
        FallAlertSending?.Invoke(this, EventArgs.Empty);
        sender.Lat = _fallFix?.Latitude;
        sender.Lon = _fallFix?.Longitude;
        return await sender.SendAllAsync();
    }
}
