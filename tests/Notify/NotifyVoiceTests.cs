/*
 * Tests for the notification store, voice hub and reply flow, run with in-memory doubles, and for
 * the navigation helpers, run against a list-backed navigation stack. Voice records each phrase
 * and reports it finished at once, so an accepted message appears in Played right away. ReplyIO
 * keeps the listen callback, so the test can feed in a heard phrase and then read what was sent.
 * The test passes every time value to HeadsetPress and Tick itself, except the short help delay,
 * so nothing waits on a real clock.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Pages;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;
using Microsoft.Maui.Controls;
using Xunit;

namespace EucAppProject.Tests;

/// <summary>Jobs 42 and 44: notifications read aloud and answered by voice; opening the GPS test.</summary>
[Collection("A2 pages")]
public class NotifyVoiceTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the page hooks are installed before every
    /// test.
    /// </summary>
    public NotifyVoiceTests() => PagePlatform.Install();

    /// <summary>
    /// Builds one Telegram notification holding a single message from another person. Both calls
    /// share PostKey "k1", and ms becomes the message's mark: the second Accept (2000) reports
    /// PrevMark 1000, which is the first message's mark.
    /// </summary>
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

        // The source is refused here, but the later PrevMark of 1000 shows this message's mark is
        // still kept.
        Assert.Equal(NotifyFate.SourceOff, store.Accept(Msg("привет", 1000)).Fate); // a new app starts switched off
        store.Tree.SetSourceEnabled("org.telegram.messenger", true);
        var r = store.Accept(Msg("ты где?", 2000));
        Assert.Equal((NotifyFate.WouldSpeak, 1, 1000L), (r.Fate, r.NewMessages, r.PrevMark));
        // Only the second message, accepted after the source was enabled, was played.
        Assert.Single(voice.Played);

        // The press is followed by a tick one second later, and only then is Listening expected.
        hub.HeadsetPress(DateTime.UtcNow);
        hub.Tick(DateTime.UtcNow.AddSeconds(1));
        Assert.Equal(ReplyState.Listening, hub.Reply!.State);

        // This calls the callback that ReplyIO.Listen stored, which stands in for a
        // speech-recognition result.
        io.Heard!("еду домой");
        Assert.Equal(ReplyState.Waiting, hub.Reply.State);
        // Ticking past SendAfterSec sends the waiting text to the node of the accepted message,
        // then returns the flow to Idle.
        hub.Tick(DateTime.UtcNow.AddSeconds(ReplyFlow.SendAfterSec + 1));
        Assert.Equal((r.Node!.Id, "еду домой"), io.Sent);
        Assert.Equal(ReplyState.Idle, hub.Reply.State);
    }

    /// <summary>
    /// A lone "?" counts as Empty, and a command word followed by more words is plain Text.
    /// </summary>
    [Theory] // recognised commands ignore case and the punctuation recognition adds
    [InlineData("Повтори!", ReplyCommand.Repeat)]
    [InlineData(" сброс. ", ReplyCommand.Dismiss)]
    [InlineData("Отмена", ReplyCommand.Cancel)]
    [InlineData("?", ReplyCommand.Empty)]
    [InlineData("отмена встречи", ReplyCommand.Text)]
    public void ReplyWordsAreClassified(string heard, ReplyCommand want) => Assert.Equal(want, ReplyFlow.Classify(heard));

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

        // The stack is now root, GPS page, extra page. The first Back pops the extra page; the
        // second Back is passed the GPS page, now on top, and the assertion requires it to stay.
        await Nav.Push(nav, new ContentPage());
        await Nav.Back(nav, nav.NavigationStack[^1]);
        await Nav.Back(nav, nav.NavigationStack[^1]);
        Assert.Same(gps, nav.NavigationStack[^1]);
    }

    /// <summary>
    /// Reports every phrase as done before Play returns and never claims to be playing.
    /// </summary>
    sealed class Voice : IMessageVoice
    {
        public readonly List<string> Played = new();
        public bool IsSupported => true;
        public bool IsPlaying => false;
        public void Stop() { }
        public void Play(string id, string phrase, Action<string> done, Action<string> interrupted, Action<string, string> failed)
        { Played.Add(phrase); done(id); }
    }

    /// <summary>
    /// Speak completes at once; Listen only stores the callback; Send records the node and text and
    /// always succeeds.
    /// </summary>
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

    /// <summary>
    /// The root stays at index 0 and PopToRoot keeps only that page; any modal call throws.
    /// </summary>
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
