using EucAppProject.Host;
using EucAppProject.Mobile;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Job 41: the fall chain while recording, on the headless host's sensors, with the alert through FakeApi.</summary>
[Collection("host")]
public class FallAlarmTests
{
    [Fact] // an impact at riding speed, then standing still: the alarm page opens and the alert goes to the DM, the group and SMS
    public void ImpactThenStillnessRaisesTheAlarmAndSendsTheAlert()
    {
        HeadlessPlatform.Install(Path.Combine(Path.GetTempPath(), "euc-fall-test-" + Guid.NewGuid().ToString("N")));
        var view = new TextView(HeadlessPlatform.Start(MauiProgram.CreateMauiApp));
        HeadlessPlatform.Pump(300);
        Guid anna = Guid.NewGuid(), club = Guid.NewGuid(), convo = Guid.NewGuid();
        FallAlertSettings.MasterEnabled = FallAlertSettings.DmEnabled = FallAlertSettings.GroupsEnabled = FallAlertSettings.SmsEnabled = true;
        FallAlertSettings.DmRecipients = $"{anna}|Аня";
        FallAlertSettings.GroupsList = $"{club}|Клуб";
        FallAlertSettings.SmsContacts = "+79001234567|Мама";
        FallAlertSettings.ObserveWindowSeconds = 3;
        var fake = new FakeApi().Json("POST dm/start", new { conversationId = convo })
            .Json($"POST dm/{convo}/messages", new { id = 1 })
            .Json($"GET communities/{club}/topics", new[] { new { id = Guid.NewGuid(), title = "Общий" } })
            .Json($"POST communities/{club}/messages", new { id = 2 });
        var rec = IPlatformApplication.Current!.Services.GetRequiredService<TrackRecorder>();
        Assert.True(HostPageTests.Wait(rec.StartAsync(localOnly: true)));

        HeadlessPlatform.Gps(53.9, 27.56, 25);
        // A free-fall dip, then the impact in two readings; after it the phone stands.
        HeadlessPlatform.Accel(0, 0, 0.2);
        HeadlessPlatform.Accel(0, 0, 8);
        HeadlessPlatform.Accel(0, 0, 8);
        HeadlessPlatform.Gps(53.9001, 27.56, 0);
        Thread.Sleep(3100);
        HeadlessPlatform.Accel(0, 0, 1);
        HeadlessPlatform.Pump(300);
        Assert.IsType<FallAlarmPage>(view.Current);
        Assert.InRange(FallAlarmState.RemainingSec(DateTime.UtcNow), 1, FallAlertSettings.ConfirmSeconds);

        var r = HostPageTests.Wait(rec.SendFallAlertAsync(new FallAlertSender(fake.Client(), new SmsSenderNoop())))!.Value;
        Assert.Equal((1, 1, 0), (r.DmSent, r.GroupsSent, r.SmsSent));
        Assert.Contains("53.9001", fake.Last($"POST dm/{convo}/messages").Body);
        Assert.Contains("53.9001", fake.Last($"POST communities/{club}/messages").Body);
        Assert.Equal(L.T("fasend.sms_unsupported"), r.SmsNote);
        rec.ClearFallAlarm();
        HostPageTests.Wait(rec.StopAsync(false));
    }
}
