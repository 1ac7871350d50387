/*
 * Turns an unfinished calibration progress snapshot into a localized reason text, checking no
 * estimate, too few seconds, too few segments, then excessive spread, in that order.
 */
namespace EucAppProject.Shared;

public sealed record DragCalibProgress(
    int FromKmh, int Seconds, int Segments,
    double K, double SpreadPct, double SePct,
    bool Done, string Why)
{

    public string WhyText(ILangText? tx = null)
    {
        // Finished snapshots or an empty Why return Why unchanged; otherwise Russian text is used
        // when no translator is given.
        if (Done || Why.Length == 0) return Why;
        ILangText t = tx ?? LangBook.Ru;
        if (double.IsNaN(K)) return t.T("dcalib.why.none");
        // Reports the seconds still missing: with a 20-second minimum and 12 gathered, it passes
        // 8.
        if (Seconds < DragCalibRules.MinBandSec) return t.F("dcalib.why.secs", DragCalibRules.MinBandSec - Seconds);
        if (Segments < DragCalibRules.MinBandSegments) return t.T("dcalib.why.pass");
        if (SpreadPct > DragCalibRules.SpreadLimitPct(FromKmh))
            return t.F("dcalib.why.spread", DragText.Num(SpreadPct, 1));
        return t.T("dcalib.why.more");
    }
}
