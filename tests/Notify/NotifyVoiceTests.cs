using System.Text;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 42-45 through part A1's services: notifications read aloud and answered by voice,
/// the voice switch, units on the ride screen, and the navigation helper.</summary>
[Collection("A2 pages")]
public class NotifyVoiceTests
{
    public NotifyVoiceTests() => PagePlatform.Install();

    static NotifyItem Msg(string text, long ms) => new()
    {
        Package = "org.telegram.messenger", AppLabel = "Telegram", Title = "Аня", HasText = true,
        ReceivedUtc = DateTime.UtcNow, PostKey = "k1",
        Messages = new[] { new NotifyMsg(ms, "Аня", text, NotifyOwn.Other) },
    };

    [Fact] // job 42: a message is read aloud, one headset press starts the reply, the answer is sent
    public void NotificationIsReadAndAnsweredByVoice()
    {
        var store = NotifyWatchStore.Open(Directory.CreateTempSubdirectory("a1-notify").FullName);
        store.Enabled = true;
        store.VoiceEnabled = true;
        var voice = new Voice();
        var io = new ReplyIO();
        var hub = new MessageVoiceHub(store, voice, () => new SpeakState(false, false)) { Reply = new ReplyFlow(io) };

        Assert.Equal(NotifyFate.SourceOff, store.Accept(Msg("привет", 1000)).Fate); // a new app starts switched off
        store.Tree.SetSourceEnabled("org.telegram.messenger", true);
        var r = store.Accept(Msg("ты где?", 2000));
        Assert.Equal((NotifyFate.WouldSpeak, 1, 1000L), (r.Fate, r.NewMessages, r.PrevMark));
        Assert.Single(voice.Played);

        hub.HeadsetPress(DateTime.UtcNow);
        hub.Tick(DateTime.UtcNow.AddSeconds(1));
        Assert.Equal(ReplyState.Listening, hub.Reply!.State);

        io.Heard!("еду домой");
        Assert.Equal(ReplyState.Waiting, hub.Reply.State);
        hub.Tick(DateTime.UtcNow.AddSeconds(ReplyFlow.SendAfterSec + 1));
        Assert.Equal((r.Node!.Id, "еду домой"), io.Sent);
        Assert.Equal(ReplyState.Idle, hub.Reply.State);
    }

    [Theory] // recognised commands ignore case and the punctuation recognition adds
    [InlineData("Повтори!", ReplyCommand.Repeat)]
    [InlineData(" сброс. ", ReplyCommand.Dismiss)]
    [InlineData("Отмена", ReplyCommand.Cancel)]
    [InlineData("?", ReplyCommand.Empty)]
    [InlineData("отмена встречи", ReplyCommand.Text)]
    public void ReplyWordsAreClassified(string heard, ReplyCommand want) => Assert.Equal(want, ReplyFlow.Classify(heard));

    [Fact] // job 43: the sound button mutes ordinary phrases, urgent ones still speak
    public void MutedVoiceSkipsOrdinaryPhrasesButNotUrgentOnes()
    {
        VoiceSettings.Muted = true;
        try
        {
            VoiceOut.Speak("TEST", "a1 обычная");
            VoiceOut.Speak("TEST", "a1 срочная", interrupt: true);
        }
        finally { VoiceSettings.Muted = false; }
        AppLog.Flush();
        var log = File.ReadAllText(AppLog.Files()[^1], Encoding.UTF8);
        Assert.Contains("не сказано: «a1 обычная»", log);
        Assert.Contains("голос: «a1 срочная»", log);
        Assert.DoesNotContain("голос: «a1 обычная»", log);
    }

    static LangBook Book(UnitSystem u) => LangBook.Parse("en",
        Encoding.UTF8.GetBytes("{\"unit.value\":\"{0} {1}\",\"unit.mi\":\"mi\",\"unit.km\":\"km\",\"unit.ft\":\"ft\",\"unit.m\":\"m\"}")).Book!
        .ForPhone(u, System.Globalization.CultureInfo.InvariantCulture);

    [Theory] // the ride screen's range and distances in the rider's units
    [InlineData(UnitSystem.Metric, 16.09344, "16.1 km")]
    [InlineData(UnitSystem.Imperial, 16.09344, "10 mi")]
    [InlineData(UnitSystem.Imperial, 8.0, "5 mi")]
    public void RangeIsShownInTheRidersUnits(UnitSystem u, double km, string want)
        => Assert.Equal(want, UnitText.KmLong(km, km.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " km", Book(u)));

    [Theory] // short distances switch to feet below a tenth of a mile
    [InlineData(50, "164 ft")]
    [InlineData(1609.344, "1 mi")]
    public void ShortDistancesUseFeet(double meters, string want)
        => Assert.Equal(want, UnitText.Meters(meters, "x", Book(UnitSystem.Imperial)));

    [Fact] // job 44: Nav opens the GPS test under the tab it was opened from; a double "back" pops once
    public async Task NavOpensPageUnderItsTabAndBackPopsOnce()
    {
        var root = new ContentPage { Content = new Label() };
        Chrome.Remember(root, "tab_live");
        var nav = new FakeNav(root);
        await Nav.OpenGpsTest(nav);
        var gps = Assert.IsType<GpsTestPage>(nav.NavigationStack[^1]);
        Assert.Equal("tab_live", Chrome.TabOf(gps));
        Assert.Contains(((Grid)gps.Content).Children, c => c is BottomTabs);

        await Nav.Push(nav, new ContentPage());
        await Nav.Back(nav, nav.NavigationStack[^1]);
        await Nav.Back(nav, nav.NavigationStack[^1]);
        Assert.Same(gps, nav.NavigationStack[^1]);
    }

    sealed class Voice : IMessageVoice
    {
        public readonly List<string> Played = new();
        public bool IsSupported => true;
        public bool IsPlaying => false;
        public void Stop() { }
        public void Play(string id, string phrase, Action<string> done, Action<string> interrupted, Action<string, string> failed)
        { Played.Add(phrase); done(id); }
    }

    sealed class ReplyIO : IReplyIO
    {
        public Action<string?>? Heard;
        public (string, string)? Sent;
        public void Note(string text) { }
        public void Speak(string text, Action done) => done();
        public void Listen(Action<string?> heard) => Heard = heard;
        public void Repeat(string nodeId) { }
        public void Dismiss(string nodeId) { }
        public bool CanReply(string nodeId) => true;
        public bool Send(string nodeId, string text) { Sent = (nodeId, text); return true; }
    }

    sealed class FakeNav(Page root) : INavigation
    {
        readonly List<Page> _stack = new() { root };
        public IReadOnlyList<Page> ModalStack => Array.Empty<Page>();
        public IReadOnlyList<Page> NavigationStack => _stack;
        public void InsertPageBefore(Page page, Page before) => _stack.Insert(_stack.IndexOf(before), page);
        public Task<Page> PopAsync() => PopAsync(true);
        public Task<Page> PopAsync(bool animated) { var p = _stack[^1]; _stack.RemoveAt(_stack.Count - 1); return Task.FromResult(p); }
        public Task<Page> PopModalAsync() => throw new NotSupportedException();
        public Task<Page> PopModalAsync(bool animated) => throw new NotSupportedException();
        public Task PopToRootAsync() => PopToRootAsync(true);
        public Task PopToRootAsync(bool animated) { _stack.RemoveRange(1, _stack.Count - 1); return Task.CompletedTask; }
        public Task PushAsync(Page page) => PushAsync(page, true);
        public Task PushAsync(Page page, bool animated) { _stack.Add(page); return Task.CompletedTask; }
        public Task PushModalAsync(Page page) => throw new NotSupportedException();
        public Task PushModalAsync(Page page, bool animated) => throw new NotSupportedException();
        public void RemovePage(Page page) => _stack.Remove(page);
    }
}
