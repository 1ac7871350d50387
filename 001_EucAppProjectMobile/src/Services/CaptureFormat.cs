/*
 * Turns capture results, close-loop refusals, GPS jump notices and tick crash counts into spoken
 * phrases, short labels and longer texts. Nearly every string is built by handing a key and values
 * to L.T, L.F or L.N; the Russian log lines are built in place instead. Voice variants use keys
 * starting with "voice." and render distances through Distance, while short and text variants pass
 * raw metres to CaptureCloseRule.Written. The three CloseRefuse families (voice, text, short)
 * share one shape: IsSmallLoop is tested first, then a switch on CloseRefuseKind picks the phrase,
 * with unlisted kinds falling back to the overload that takes only the start gap.
 */
using System.Globalization;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services;

public static class CaptureFormat
{
    public static string Area(double m2) => AreaText.Area(m2, L.Book);

    public static string AreaShort(double m2) => AreaText.AreaShort(m2, L.Book);

    public static string Distance(double m)
    {
        // Rounds to the nearest 10 m with Math.Round's default to-even midpoints, and the
        // metre/kilometre choice uses the rounded value: 985 m gives 98.5, then 98, then "980",
        // but 995 m gives 99.5, then 100, then 1000, so it is spoken in kilometres.
        var rounded = Math.Round(m / 10) * 10;
        if (rounded < 1000) return L.N("voice.capfmt.dist.m.n", (long)rounded);
        // The kilometre branch gets the unrounded metres, so KmPhrase does its own rounding to one
        // decimal.
        return KmPhrase(m / 1000);
    }

    /// <summary>
    /// Builds the spoken report in a fixed order: gained area, then stolen and inner area only when
    /// each exceeds 1000 m², then total, then the hole-cut sentence if any cuts happened, then the
    /// marks, then the closing phrase.
    /// </summary>
    public static string Captured(CaptureLoopResponse r)
    {
        var text = L.F("voice.capfmt.captured.gained", Area(r.GainedM2));
        if (r.StolenM2 > 1000) text += L.F("voice.capfmt.captured.stolen", Area(r.StolenM2));
        if (r.InnerM2 > 1000) text += L.F("voice.capfmt.captured.inner", Area(r.InnerM2));
        text += L.F("voice.capfmt.captured.total", Area(r.TotalM2));
        if (r.HoleCuts > 0) text += ". " + HoleCutPhrase(r.HoleCutM2);
        var marks = MarksSpoken(r);
        if (marks.Length > 0) text += L.F("voice.capfmt.captured.marks", marks);
        return text + L.T("voice.capfmt.captured.onward");
    }

    /// <summary>
    /// Collects at most two marks, joined by "; ": fast (with the average speed only when it is
    /// above zero) and a no-wheel mark when Trust equals "none" in any letter case. A null Trust
    /// never matches, so it adds nothing.
    /// </summary>
    public static string Marks(CaptureLoopResponse r)
    {
        var parts = new List<string>(2);
        if (r.Fast) parts.Add(r.SpeedAvgKmh > 0
            ? L.F("capfmt.marks.fast_avg", r.SpeedAvgKmh)
            : L.T("capfmt.marks.fast"));
        if (string.Equals(r.Trust, "none", StringComparison.OrdinalIgnoreCase))
            parts.Add(L.T("capfmt.marks.no_wheel"));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Same conditions as Marks but with voice keys, so the spoken and written reports always flag
    /// the same marks.
    /// </summary>
    private static string MarksSpoken(CaptureLoopResponse r)
    {
        var parts = new List<string>(2);
        if (r.Fast) parts.Add(r.SpeedAvgKmh > 0
            ? L.F("voice.capfmt.marks.spoken.fast_avg", r.SpeedAvgKmh)
            : L.T("voice.capfmt.marks.spoken.fast"));
        if (string.Equals(r.Trust, "none", StringComparison.OrdinalIgnoreCase))
            parts.Add(L.T("voice.capfmt.marks.spoken.no_wheel"));
        return string.Join("; ", parts);
    }

    public static string CapturedShort(CaptureLoopResponse r)
    {
        var text = L.F("capfmt.captured.short", AreaShort(r.GainedM2), AreaShort(r.TotalM2));
        // Marks is called only to test whether any mark exists; the short line gets a fixed
        // suffix, not the mark text itself.
        if (Marks(r).Length > 0) text += L.T("capfmt.captured.marks");
        return text;
    }

    public static string Pulse(double distM, int points)
    {
        var dist = Distance(distM);
        return L.F("voice.capfmt.pulse", dist, points);
    }

    public static string CloseNothingTitle => L.T("capfmt.close.nothing_title");

    /// <summary>
    /// Picks one of three phrases. If silence covers the whole loop within 1 m (total 500, silent
    /// 499.5), it is all silent. If silence is 1 m or less, or NaN, since !(NaN &gt; 1) is true,
    /// only seams are mentioned. Otherwise both lengths are spoken.
    /// </summary>
    public static string LoopGapPhrase(double totalM, double silentM)
    {
        if (silentM >= totalM - 1)
            return L.F("voice.capfmt.loopgap.all_silent", Distance(totalM));
        if (!(silentM > 1))
            return L.F("voice.capfmt.loopgap.seams", Distance(totalM));
        return L.F("voice.capfmt.loopgap.mixed_head", Distance(totalM)) + L.F("voice.capfmt.loopgap.mixed_tail", Distance(silentM));
    }

    /// <summary>
    /// A wheel reading takes priority and yields the "proved" phrase with both distances. Without
    /// one, the no-proof fragment is inserted only when proofEnabled is set, and the tail differs
    /// for a pause and a break.
    /// </summary>
    public static string HoleBack(double gapM, double? wheelM, bool proofEnabled, bool pause = false)
    {
        if (wheelM is double w)
            return L.F("voice.capfmt.holeback.proved", Distance(gapM), Distance(w));
        var tail = pause ? L.T("voice.capfmt.holeback.pause_tail") : L.T("voice.capfmt.holeback.break_tail");
        return L.F("voice.capfmt.holeback.head", Distance(gapM)) + (proofEnabled ? L.T("voice.capfmt.holeback.no_proof") : "") + tail;
    }

    public static string JumpRefusedVoice(double jumpM, double? wheelM)
    {
        // A negative wheel distance is clamped to 0 before it is spoken.
        var tail = wheelM is double w
            ? L.F("voice.capfmt.jump.wheel", Distance(Math.Max(0, w)))
            : L.T("voice.capfmt.jump.no_proof");
        return L.F("voice.capfmt.jump.head", Distance(jumpM)) + tail + L.T("voice.capfmt.jump.tail");
    }

    /// <summary>
    /// Log text stays in fixed Russian and gives both distances in kilometres with one decimal.
    /// </summary>
    public static string JumpRefusedLog(double jumpM, double? wheelM)
    {
        var tail = wheelM is double w
            ? $"колесо проехало {Math.Max(0, w) / 1000:0.0} км"
            : "показаний колеса нет";
        return $"прыжок GPS {jumpM / 1000:0.0} км от следа: {tail} — точки оттуда не беру, пока GPS не вернётся к следу или колесо не подтвердит путь (2.0.20)";
    }

    /// <summary>
    /// Cuts under 1 m² and NaN both take the short phrase, because the test is negated rather than
    /// written as &lt; 1.
    /// </summary>
    public static string HoleCutPhrase(double cutM2)
        => !(cutM2 >= 1) ? L.T("voice.capfmt.holecut.short") : L.F("voice.capfmt.holecut.strip", Area(cutM2));

    public static string CloseAskTitle => L.T("capfmt.close.ask_title");

    public static string CloseShowStart => L.T("capfmt.close.btn.showstart");

    public static string CloseOk => L.T("capfmt.close.btn.ok");

    public static string CloseGo => L.T("capfmt.close.btn.go");

    public static string CloseCancel => L.T("capfmt.close.btn.cancel");

    public static string CloseTargetGone => L.T("capfmt.close.gone");

    public static string CloseBusy => L.T("capfmt.close.busy");

    public static string TickCrashStatus => L.T("capfmt.tick.status");

    public const int TickCrashTellAfter = 3;

    /// <summary>
    /// True only when count equals TickCrashTellAfter exactly, so a counter that goes up by one
    /// triggers the notice once, at the third crash, and not on later ones.
    /// </summary>
    public static bool TickCrashTell(int count) => count == TickCrashTellAfter;

    /// <summary>
    /// Blank type or method names become "?"; the ordinal suffix is added from the second crash on
    /// and is formatted with the invariant culture.
    /// </summary>
    public static string TickCrashLine(string type, string method, int count)
        => "тик захвата упал: " + (string.IsNullOrWhiteSpace(type) ? "?" : type)
           + " в " + (string.IsNullOrWhiteSpace(method) ? "?" : method)
           + (count > 1 ? ", с начала захвата " + count.ToString(CultureInfo.InvariantCulture) + "-й" : "");

    public static string TrailKeptShort => L.T("capfmt.trail.kept_short");

    /// <summary>
    /// A missing response, or a TotalM2 that is zero, negative or NaN, gives only the done phrase
    /// plus the kept-trail phrase. Otherwise the own or clan wording is chosen by whether ClanTag
    /// is empty.
    /// </summary>
    public static string StopVoice(CaptureMeResponse? me)
    {
        var text = L.T("voice.capfmt.stop.done");
        if (me is null || !(me.TotalM2 > 0)) return text + TrailKeptVoice;
        return text + (string.IsNullOrEmpty(me.ClanTag) ? L.T("voice.capfmt.stop.own") : L.T("voice.capfmt.stop.clan"))
            + Area(me.TotalM2) + L.F("voice.capfmt.stop.rank", me.Rank, me.Players) + TrailKeptVoice;
    }

    public static string TrailKeptVoice => L.T("voice.capfmt.trail.kept");

    /// <summary>
    /// A NaN start gap means the gap is unknown, so the distance fragment is left out; the same
    /// convention holds in the text and short overloads below.
    /// </summary>
    public static string CloseNothingVoice(double startGapM)
    {
        return L.F("voice.capfmt.close.nothing", CaptureCloseRule.MaxGapM)
               + (double.IsNaN(startGapM) ? "" : L.F("voice.capfmt.close.gap", Distance(startGapM)));
    }

    public static string CloseNothingText(double startGapM) => L.F("capfmt.nothing.text", CaptureCloseRule.Written(CaptureCloseRule.MaxGapM), double.IsNaN(startGapM) ? "." : L.F("capfmt.nothing.text.gap", CaptureCloseRule.Written(startGapM)));

    public static string CloseNothingShort(double startGapM) => L.F("capfmt.nothing.short", CaptureCloseRule.Written(CaptureCloseRule.MaxGapM)) + (double.IsNaN(startGapM) ? "" : L.F("capfmt.nothing.short.gap", CaptureCloseRule.Written(startGapM)));

    /// <summary>
    /// True when the kind is StartFar or Other, a small-loop area was reported, and the floor is
    /// above it, for example loop 800 m² and floor 2000 m². The pattern "or" binds inside "is"
    /// before the &amp;&amp; terms apply.
    /// </summary>
    public static bool IsSmallLoop(CloseRefuse r)
        => r.Kind is CloseRefuseKind.StartFar or CloseRefuseKind.Other && r.SmallLoopM2 > 0 && r.FloorM2 > r.SmallLoopM2;

    /// <summary>
    /// Areas under 10000 m² are spoken as a count rounded to 10 m² (4567 becomes 4570); larger ones
    /// go through Area.
    /// </summary>
    public static string SmallAreaSpoken(double m2)
        => m2 < 10000 ? L.N("voice.capfmt.smallarea.n", (long)(Math.Round(m2 / 10) * 10)) : Area(m2);

    public static string SmallAreaShort(double m2)
        => m2 < 10000 ? $"{Math.Round(m2 / 10) * 10:0} м²" : AreaShort(m2);

    public static string SmallLoopVoice(CloseRefuse r) => L.F("voice.capfmt.smallloop.head", SmallAreaSpoken(r.SmallLoopM2), SmallAreaSpoken(r.FloorM2)) + L.T("voice.capfmt.smallloop.tail");

    public static string SmallLoopShort(CloseRefuse r) => L.F("capfmt.small.short", SmallAreaShort(r.SmallLoopM2), SmallAreaShort(r.FloorM2));

    public static string SmallLoopText(CloseRefuse r) => L.F("capfmt.small.text", SmallAreaShort(r.SmallLoopM2), SmallAreaShort(r.FloorM2));

    public static string CloseNothingVoice(CloseRefuse r)
    {
        // The small-loop check comes first, so a small StartFar or Other refusal never reaches the
        // switch.
        if (IsSmallLoop(r)) return SmallLoopVoice(r);
        // For BehindHole, a NaN LoopM selects the start-hole wording, and a known loop selects the
        // wording that also speaks PauseJumpM. StartFar that is not a small loop, and any unlisted
        // kind, fall back to the gap-only overload.
        return r.Kind switch
        {
            CloseRefuseKind.NoStart => L.T("voice.capfmt.refuse.nostart"),
            CloseRefuseKind.BehindPause => L.F("voice.capfmt.refuse.pause", Distance(r.StartGapM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc)) + (double.IsNaN(r.PauseJumpM) ? "" : L.F("voice.capfmt.frag.voice_notrack", Distance(r.PauseJumpM))) + L.T("voice.capfmt.refuse.pause_tail"),
            CloseRefuseKind.BehindHole => double.IsNaN(r.LoopM)
                ? L.F("voice.capfmt.refuse.hole_start", Distance(r.StartGapM)) + L.T("voice.capfmt.refuse.hole_start_tail")
                : L.F("voice.capfmt.refuse.hole_loop", Distance(r.StartGapM), Distance(r.PauseJumpM)) + L.T("voice.capfmt.refuse.hole_loop_tail"),
            CloseRefuseKind.LandBehindHole => L.F("voice.capfmt.refuse.land_hole", Distance(r.PauseJumpM)) + L.T("voice.capfmt.refuse.land_hole_tail"),
            CloseRefuseKind.AfterHole => L.T("voice.capfmt.refuse.after_hole"),
            CloseRefuseKind.Other => CloseTargetGone,
            _ => CloseNothingVoice(r.StartGapM)
        };
    }

    public static string CloseNothingText(CloseRefuse r)
    {
        if (IsSmallLoop(r)) return SmallLoopText(r);
        // Mirrors the voice switch, but the text arms add pause clock times, the loop length and
        // the CaptureCloseRule.MaxGapM limit, and Other appends the contour-kept fragment.
        return r.Kind switch
        {
            CloseRefuseKind.NoStart => L.T("capfmt.nothing.text.nostart"),
            CloseRefuseKind.BehindPause => L.F("capfmt.nothing.text.pause", CaptureCloseRule.Written(r.StartGapM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc), PauseJumpFragment(r)),
            CloseRefuseKind.BehindHole => double.IsNaN(r.LoopM)
                ? L.F("capfmt.nothing.text.hole_start", CaptureCloseRule.Written(r.StartGapM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc), PauseJumpFragment(r))
                : L.F("capfmt.nothing.text.hole_loop", CaptureCloseRule.Written(r.StartGapM), CaptureCloseRule.Written(r.PauseJumpM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc), CaptureCloseRule.Written(r.LoopM), CaptureCloseRule.Written(CaptureCloseRule.MaxGapM)),
            CloseRefuseKind.LandBehindHole => L.F("capfmt.nothing.text.land_hole", CaptureCloseRule.Written(r.PauseJumpM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc), CaptureCloseRule.Written(r.LoopM), CaptureCloseRule.Written(CaptureCloseRule.MaxGapM)),
            CloseRefuseKind.AfterHole => L.F("capfmt.nothing.text.after_hole", Clock(r.PauseFromUtc), Clock(r.PauseToUtc), PauseJumpFragment(r)),
            CloseRefuseKind.Other => CloseTargetGone + L.T("capfmt.frag.contour_kept"),
            _ => CloseNothingText(r.StartGapM)
        };
    }

    /// <summary>
    /// Empty when the jump distance is unknown (NaN), so callers can always pass it as a format
    /// argument.
    /// </summary>
    private static string PauseJumpFragment(CloseRefuse r)
        => double.IsNaN(r.PauseJumpM) ? "" : L.F("capfmt.frag.notrack", CaptureCloseRule.Written(r.PauseJumpM));

    public static string CloseNothingShort(CloseRefuse r)
    {
        if (IsSmallLoop(r)) return SmallLoopShort(r);
        return r.Kind switch
        {
            CloseRefuseKind.NoStart => L.T("capfmt.nothing.short.nostart"),
            CloseRefuseKind.BehindPause => L.F("capfmt.nothing.short.pause", CaptureCloseRule.Written(r.StartGapM)),
            CloseRefuseKind.BehindHole => L.F("capfmt.nothing.short.hole", CaptureCloseRule.Written(r.StartGapM)),
            CloseRefuseKind.LandBehindHole => L.F("capfmt.nothing.short.land_hole", CaptureCloseRule.Written(r.PauseJumpM)),
            CloseRefuseKind.AfterHole => L.T("capfmt.nothing.short.after_hole"),
            CloseRefuseKind.Other => CloseTargetGone,
            _ => CloseNothingShort(r.StartGapM)
        };
    }

    /// <summary>
    /// The show-start button is offered only for NoStart, BehindPause and BehindHole refusals that
    /// are not small loops; "is … or …" binds tighter than &amp;&amp;.
    /// </summary>
    public static bool CloseCanShowStart(CloseRefuse r)
        => !IsSmallLoop(r) && r.Kind is CloseRefuseKind.NoStart or CloseRefuseKind.BehindPause or CloseRefuseKind.BehindHole;

    public static string VylazkaHolesVoice(double silentM, double loopM)
        => L.F("voice.capfmt.vylazka.holes", Distance(silentM), Distance(loopM)) + L.T("voice.capfmt.vylazka.holes_tail");

    public static string VylazkaHolesShort(double silentM, double loopM)
        => L.F("capfmt.vylazka.short", CaptureCloseRule.Written(silentM), CaptureCloseRule.Written(loopM));

    /// <summary>
    /// A default DateTime renders as "?". Any other value is treated as UTC whatever its Kind, then
    /// converted to device local time as HH:mm.
    /// </summary>
    private static string Clock(DateTime utc) => utc == default ? "?" : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A start break needs a pause or hole refusal with a known start gap; the StartBreak methods
    /// return null otherwise.
    /// </summary>
    public static bool IsStartBreak(CloseRefuse r)
        => r.Kind is CloseRefuseKind.BehindPause or CloseRefuseKind.BehindHole && !double.IsNaN(r.StartGapM);

    public static string? StartBreakVoice(CloseRefuse r)
    {
        if (!IsStartBreak(r)) return null;
        // The hole branch here chooses its wording by LoopM being NaN, while StartBreakShort
        // chooses by PauseJumpM.
        if (r.Kind != CloseRefuseKind.BehindPause)
            return double.IsNaN(r.LoopM)
                ? L.F("voice.capfmt.startbreak.silence", Clock(r.PauseFromUtc), Clock(r.PauseToUtc))
                : L.F("voice.capfmt.startbreak.hole", Distance(r.PauseJumpM));
        return L.F("voice.capfmt.startbreak.pause", Clock(r.PauseFromUtc), Clock(r.PauseToUtc))
               + (double.IsNaN(r.PauseJumpM) ? "" : L.F("voice.capfmt.frag.voice_notrack", Distance(r.PauseJumpM)));
    }

    public static string? StartBreakShort(CloseRefuse r)
    {
        if (!IsStartBreak(r)) return null;
        if (r.Kind != CloseRefuseKind.BehindPause)
            return !double.IsNaN(r.PauseJumpM)
                ? L.F("capfmt.break.short.hole_dist", CaptureCloseRule.Written(r.StartGapM), CaptureCloseRule.Written(r.PauseJumpM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc))
                : L.F("capfmt.break.short.hole", CaptureCloseRule.Written(r.StartGapM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc));
        return L.F("capfmt.break.short.pause", CaptureCloseRule.Written(r.StartGapM), Clock(r.PauseFromUtc), Clock(r.PauseToUtc), double.IsNaN(r.PauseJumpM) ? "" : L.F("capfmt.frag.notrack_paren", CaptureCloseRule.Written(r.PauseJumpM)));
    }

    public static string? StartBreakText(CloseRefuse r)
        => IsStartBreak(r) ? StartBreakShort(r) + L.T("capfmt.break.text_suffix") : null;

    public static string StartBreakTitle => L.T("capfmt.break.title");

    public static string StartBreakOk => L.T("capfmt.close.btn.ok");

    /// <summary>
    /// Own land is spoken without a distance; any other target gets its kind description and
    /// distance.
    /// </summary>
    public static string CloseToVoice(CloseTarget t)
        => t.Kind == CloseTargetKind.OwnLand ? L.T("voice.capfmt.close.to.own") : L.F("voice.capfmt.close.to.about", CaptureCloseTargets.About(t.Kind), Distance(t.DistM));

    public static string CloseToShort(CloseTarget t)
        => t.Kind == CloseTargetKind.OwnLand ? L.T("capfmt.close.to.own_short") : L.F("capfmt.close.to.short", CaptureCloseTargets.About(t.Kind), CaptureCloseRule.Written(t.DistM));

    /// <summary>
    /// Numbers the target with n, adds the distance except for own land, and adds the area only
    /// from 100 m² up.
    /// </summary>
    public static string TargetLabel(int n, CloseTarget t)
    {
        var text = L.F("capfmt.target.label", n, CaptureCloseTargets.What(t.Kind));
        if (t.Kind != CloseTargetKind.OwnLand) text += L.F("capfmt.target.dist", CaptureCloseRule.Written(t.DistM));
        if (t.AreaM2 >= 100) text += L.F("capfmt.target.area", AreaShort(t.AreaM2));
        return text;
    }

    public static string CloseConfirm(CloseTarget t)
        => t.Kind == CloseTargetKind.OwnLand
            ? L.T("capfmt.confirm.own")
            : L.F("capfmt.confirm.other", CaptureCloseTargets.About(t.Kind), CaptureCloseRule.Written(t.DistM), t.AreaM2 >= 100 ? L.F("capfmt.frag.approx", AreaShort(t.AreaM2)) : "");

    /// <summary>
    /// Formats with "0.#" in the current culture, then checks for digits only. 3.0 gives "3" and is
    /// parsed as a whole count, while 2.4 gives "2.4" or "2,4" and takes the fractional phrase. A
    /// minus sign also leads to the fractional phrase.
    /// </summary>
    private static string KmPhrase(double km)
    {
        var s = km.ToString("0.#");
        if (!s.All(char.IsDigit)) return L.F("voice.capfmt.dist.km.frac", s);
        var n = long.Parse(s, CultureInfo.InvariantCulture);
        return L.N("voice.capfmt.dist.km.n", n);
    }
}
