using EucAppProject.Mobile.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Controls;

/// <summary>
/// Главные выключатели трёх режимов — общие для обеих оболочек.
/// Включение сначала проверяет условия: нет входа или геолокации — режим не включается.
/// Выключение — из любого состояния режима.
/// Итог сверяется с реальным состоянием сервиса, а не с намерением:
/// между нажатием и результатом режим может и не включиться.
/// </summary>
public static class RideSwitches
{
  /// <summary>Есть ли разрешение на геолокацию; без запроса.</summary>
  public static async Task<bool> HasLocation()
  {
    // A check that throws counts as no permission, so callers treat it as "no location".
    try { return await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() == PermissionStatus.Granted; }
    catch { return false; }
  }

  public static async Task<bool> EnsureLocation()
  {
    // A permission dialog appears only when it has not already been granted.
    if (await HasLocation()) return true;
    try { return await Permissions.RequestAsync<Permissions.LocationWhenInUse>() == PermissionStatus.Granted; }
    catch { return false; }
  }

  /// <summary>
  /// Опрос состояния раз в 200 мс до нужного значения или до истечения срока.
  /// </summary>
  public static async Task<bool> WaitStateAsync(Func<bool> state, bool want, int ms = 4000)
  {
    var until = DateTime.UtcNow.AddMilliseconds(ms);
    while (DateTime.UtcNow < until)
    {
      // An exception from the probe counts as "not yet" and polling continues; with the 4000 ms
      // default that is about 20 probes.
      try { if (state() == want) return true; } catch { }
      await Task.Delay(200);
    }
    // One last check after the deadline, so a state reached during the final delay still counts.
    try { return state() == want; } catch { return false; }
  }

  /// <summary>
  /// Эфир: включение проверяет вход и геолокацию, затем ждёт подтверждения от рекордера;
  /// не подтвердилось — настройки откатываются, эфир останавливается.
  /// </summary>
  public static async Task<(SwitchResult result, string message)> BroadcastAsync(
    ApiClient api, TrackRecorder rec, bool on)
  {
    if (!on)
    {
      // Settings are cleared before the recorder is stopped, so a stop that fails or is slow still
      // leaves broadcast off.
      LiveBroadcastSettings.Enabled = false;
      LiveBroadcastSettings.StartedAtUtc = null;
      await rec.StopBroadcastAsync();
      // Сверяемся с реальным состоянием рекордера.
      bool done = await WaitStateAsync(() => rec.IsBroadcasting, false);
      // Stopping always reports Ok; only the message tells whether the stop is confirmed or still
      // in progress.
      return (SwitchResult.Ok, L.T(done ? "control.switch.bc_stopped" : "control.switch.bc_stopping"));
    }
    if (api.State?.HasToken != true) return (SwitchResult.NeedLogin, L.T("control.switch.bc_need_login"));
    if (!await EnsureLocation()) return (SwitchResult.NeedLocation, L.T("control.switch.bc_need_location"));
    LiveBroadcastSettings.Enabled = true;
    LiveBroadcastSettings.StartedAtUtc = DateTime.UtcNow;
    await rec.StartBroadcastAsync();
    if (await WaitStateAsync(() => rec.IsBroadcasting, true))
      return (SwitchResult.Ok, L.T("control.switch.bc_running"));
    // Not confirmed in time: settings and recorder are rolled back so they do not stay half on. A
    // stop that throws is ignored here.
    LiveBroadcastSettings.Enabled = false;
    LiveBroadcastSettings.StartedAtUtc = null;
    try { await rec.StopBroadcastAsync(); } catch { }
    return (SwitchResult.Fail, L.T("control.switch.bc_failed"));
  }

  /// <summary>Захват тем же шаблоном, что и эфир.</summary>
  public static async Task<(SwitchResult result, string message)> CaptureAsync(
    ApiClient api, CaptureRunner cap, bool on)
  {
    if (!on)
    {
      // Unlike broadcast, capture keeps no settings to roll back, and a failed start is not
      // stopped.
      cap.Stop();
      bool done = await WaitStateAsync(() => cap.IsRunning, false);
      return (SwitchResult.Ok, L.T(done ? "control.switch.cap_stopped" : "control.switch.cap_stopping"));
    }
    if (api.State?.HasToken != true) return (SwitchResult.NeedLogin, L.T("control.switch.cap_need_login"));
    if (!await EnsureLocation()) return (SwitchResult.NeedLocation, L.T("control.switch.cap_need_location"));
    cap.Start();
    return await WaitStateAsync(() => cap.IsRunning, true)
      ? (SwitchResult.Ok, L.T("control.switch.cap_running"))
      : (SwitchResult.Fail, L.T("control.switch.cap_failed"));
  }

  /// <summary>
  /// «Колесо»: выключение — отключить; включение — подключить последнее знакомое колесо.
  /// Без знакомых колёс — NeedWheel.
  /// </summary>
  public static async Task<(SwitchResult result, string message)> WheelAsync(WheelSession s, bool on)
  {
    if (!on)
    {
      s.Disconnect();
      return (SwitchResult.Ok, L.T("control.switch.wheel_off"));
    }
    // "Last" means the greatest LastSeenUtc among the stored wheels.
    var w = s.Store.All().OrderByDescending(w => w.LastSeenUtc).FirstOrDefault();
    if (w == null) return (SwitchResult.NeedWheel, L.T("control.switch.wheel_none"));
    if (!s.IsAdapterOn())
    {
      // адаптер выключен: ждём результата, чтобы показать причину сбоя
      return await s.ConnectAsync(w.Address, w.Name)
        ? (SwitchResult.Ok, L.T("control.switch.wheel_on"))
        : (SwitchResult.Fail, L.F("control.switch.wheel_problem", WheelSession.ShortProblem(s.LastConnectProblem)));
    }
    // With the adapter on, the connect runs without being awaited and Ok is returned at once; a
    // later failure does not reach this result.
    _ = s.ConnectAsync(w.Address, w.Name);
    return (SwitchResult.Ok, L.F("control.switch.wheel_connecting", w.Title));
  }

  /// <summary>
  /// Переход на «Вход»; отложенный переход после входа перед этим сбрасывается.
  /// </summary>
  public static async Task GoLoginAsync()
  {
    // The pending post-login navigation is dropped before navigating so an old target is not
    // opened after this login.
    try { Nav.ForgetPendingAfterLogin(); await Shell.Current.GoToAsync("//login"); }
    catch (Exception ex) { AppLog.Warn("NAV", $"вход не открылся: {ex.GetType().Name}"); }
  }

  /// <summary>Переход на вкладку «Эфир».</summary>
  public static async Task GoLiveTabAsync()
  {
    try { await Shell.Current.GoToAsync(AppTabs.Uri("tab_live")); }
    catch (Exception ex) { AppLog.Warn("NAV", $"«Эфир» не открылся: {ex.GetType().Name}"); }
  }

  public static async Task GoTabAsync(string route)
  {
    try { await Shell.Current.GoToAsync(AppTabs.Uri(route)); }
    catch (Exception ex) { AppLog.Warn("NAV", $"вкладка {route} не открылась: {ex.GetType().Name}"); }
  }
}
