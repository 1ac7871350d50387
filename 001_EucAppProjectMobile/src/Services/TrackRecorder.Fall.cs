namespace EucAppProject.Mobile.Services;
public partial class TrackRecorder
{
    private void StartFallWatch() { }
    private void StopFallWatch() { }
    private void OnFallFix(Microsoft.Maui.Devices.Sensors.Location fix) { }
    public void ClearFallAlarm() { }
}
