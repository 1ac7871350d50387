using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Job 39: the activity journal feed and where a tapped entry goes.</summary>
[Collection("token")]
public class JournalTests
{
    public JournalTests() => MapPlatform.Install();   // preferences and folders for the token (tests/Map)

    [Fact] // the feed as the journal page asks for it; a tap is routed by JournalTapRule as the page does
    public async Task FeedCarriesTheNewcomerAndAFreshCaptureTapWaits()
    {
        await using var app = await EucAppProject.Backend.Api.StartAsync();
        var api = new ApiClient();
        api.SetBaseUrl(app.Urls.First() + "/api/");
        var nick = "j" + Guid.NewGuid().ToString("N")[..8];
        Assert.True(await api.RegisterAsync(nick, "secret1"));
        var feed = await api.JournalAsync(cats: JournalCategories.Format(JournalCategories.Wanted([], true, false)));
        var e = feed.Entries.Single(x => x.Nick == nick);
        // A newcomer has no place and nothing hidden: the tap gives the newcomer hint.
        Assert.Equal(L.T("journal.tap.newbie"),
            JournalTapRule.Hint(e.Kind, JournalTapRule.PendingMinutes(e.Kind, e.At, DateTime.UtcNow), true));
        // A capture of the same moment stays hidden for an hour: the tap shows the minutes left.
        var wait = JournalTapRule.PendingMinutes(JournalTextRule.KindCapture, e.At, DateTime.UtcNow);
        Assert.InRange(wait!.Value, 59, 60);
        Assert.Equal(L.F("journal.tap.capture_pending", wait.Value), JournalTapRule.Hint(JournalTextRule.KindCapture, wait, true));
    }
}
