/*
 * Turns a drag run's measured metrics and a phone's sensor test into lists of issue codes with
 * localized messages, and normalizes the inputs those checks read. Sanitize forces every numeric
 * field of run metrics or a phone summary to a finite value in a fixed range, mapping missing data
 * onto markers such as UnknownAccM, 100 for no GPS check, or -1 for unknown charge, which Issues
 * then treats as missing or failing. PhoneVerdictOf grades a phone, and that verdict feeds Issues
 * alongside an allow-list status. The remaining helpers clean free-text wheel and phone names and
 * format numbers, rates and slopes through an ILangText, falling back to DragText when no number
 * culture is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EucAppProject.Shared;

public static class DragRules
{
    /// <summary>
    /// Marker for unknown GPS accuracy: Sanitize maps NaN or infinity to it and caps values at it,
    /// and the wheel branch of Issues skips its accuracy check at this value.
    /// </summary>
    public const double UnknownAccM = 9999d;
    /// <summary>
    /// In the Dragy branch, a drift limit above this many percent is reported as a too-noisy GPS
    /// check rather than as drift.
    /// </summary>
    public const double DragyCheckCapPct = 10d;
    /// <summary>
    /// In the wheel branch, a negative-deviation limit from CheckLimitPct above this is reported as
    /// weak GPS instead of drift.
    /// </summary>
    public const double CheckCapPct = 10d;
    /// <summary>
    /// Longest wheel model or phone model kept by Clean; longer text is cut and its trailing spaces
    /// trimmed.
    /// </summary>
    public const int MaxNameLen = 40;
    /// <summary>
    /// Placeholder returned by WheelModel when no usable model is left; the three-argument overload
    /// compares against it by value.
    /// </summary>
    public const string NoModel = "модель не названа";

    /// <summary>
    /// Grades a phone in two tiers: a missing accelerometer or unreliable sensor timestamps make it
    /// Unfit; otherwise a missing barometer downgrades it to TrainingOnly with a SlopeUnknown
    /// issue, and no issue at all means Records.
    /// </summary>
    public static (PhoneVerdict, List<DragIssue>) PhoneVerdictOf(PhoneTestSummary s, DragThresholds th)
    {
        var unfit = new List<DragIssue>();
        if (!s.HasAccel)
            unfit.Add(new DragIssue(DragIssueCodes.PhoneUnfit, "нет акселерометра — момент старта и финиша не поймать"));
        if (!s.ClockOk)
            unfit.Add(new DragIssue(DragIssueCodes.PhoneUnfit, "метки времени датчиков сбиваются"));
        // Returning early keeps the barometer limit out of an Unfit result; e.g. no accelerometer
        // and no barometer yields Unfit with exactly one issue.
        if (unfit.Count > 0)
            return (PhoneVerdict.Unfit, unfit);

        var limits = new List<DragIssue>();
        if (!s.HasBaro)
            limits.Add(new DragIssue(DragIssueCodes.SlopeUnknown, "нет барометра — уклон не проверить"));
        return (limits.Count == 0 ? PhoneVerdict.Records : PhoneVerdict.TrainingOnly, limits);
    }

    /// <summary>
    /// Any value other than Records or TrainingOnly, Unfit included, gets the unfit title.
    /// </summary>
    public static string VerdictTitle(PhoneVerdict v) => v switch
    {
        PhoneVerdict.Records => "Годится для рекордов",
        PhoneVerdict.TrainingOnly => "Только тренировки",
        _ => "Для драга не годится",
    };

    /// <summary>
    /// Builds the ordered list of problems for one run; an empty list means nothing was found.
    /// Checks that apply to every run (finish, discipline, phone verdict, allow-list) come first;
    /// measurement checks run only for finished runs and branch on the time source: wheel, Dragy,
    /// or phone GPS otherwise. A null tx selects LangBook.Ru.
    /// </summary>
    public static List<DragIssue> Issues(DragRunMetrics m, DragThresholds th, PhoneVerdict? phone, string? phoneStatus,
                                         bool onlyAllowed, ILangText? tx = null)
    {
        var t = tx ?? LangBook.Ru;
        var issues = new List<DragIssue>();

        if (!m.Finished)
        {
            // An unfinished wheel-timed run that carried a GPS correction shows its sign and size,
            // e.g. GpsCorrPct -2.34 gives the minus sign and 2.3 with one decimal.
            issues.Add(new DragIssue(DragIssueCodes.NotFinished, m.GpsCorrPct != 0d && m.TimeSource == DragTimeSource.Wheel
                ? t.F("dragissue.not_finished.corr", m.GpsCorrPct > 0d ? "+" : "−", Num(Math.Abs(m.GpsCorrPct), 1, t))
                : t.T("dragissue.not_finished")));
        }
        if (!DragDisciplines.IsStandard(m.Discipline))
            issues.Add(new DragIssue(DragIssueCodes.OwnTarget, t.T("dragissue.own_target")));

        // Dragy-timed runs skip the phone-verdict checks and the allow-list requirement below, but
        // a banned phone is still reported.
        bool dragy = m.TimeSource == DragTimeSource.Dragy;
        if (!dragy)
        {
            // A null verdict means the phone was never tested and is an issue of its own; Records
            // adds nothing.
            if (!phone.HasValue)
                issues.Add(new DragIssue(DragIssueCodes.PhoneUnchecked, t.T("dragissue.phone_unchecked")));
            else if (phone.Value == PhoneVerdict.Unfit)
                issues.Add(new DragIssue(DragIssueCodes.PhoneUnfit, t.T("dragissue.phone_unfit")));
            else if (phone.Value == PhoneVerdict.TrainingOnly)
                issues.Add(new DragIssue(DragIssueCodes.PhoneTraining, t.T("dragissue.phone_training")));
        }

        // Ban is reported whatever onlyAllowed is; with onlyAllowed, every non-Dragy run whose
        // normalized status is not Ok is flagged.
        var status = DragPhoneStatus.Norm(phoneStatus);
        if (status == DragPhoneStatus.Ban)
            issues.Add(new DragIssue(DragIssueCodes.PhoneBanned, t.T("dragissue.phone_banned")));
        else if (onlyAllowed && !dragy && status != DragPhoneStatus.Ok)
            issues.Add(new DragIssue(DragIssueCodes.PhoneNotAllowed, t.T("dragissue.phone_not_allowed")));

        bool wheel = m.TimeSource == DragTimeSource.Wheel;
        if (m.Finished)
        {
            if (!m.StartStill)
                issues.Add(new DragIssue(DragIssueCodes.NotStill, t.T("dragissue.not_still")));

            if (wheel)
            {
                // Calibration counts as missing when its age is negative (Sanitize maps unknown
                // age to -1), its factor is not positive, or it has no top speed; only a present
                // calibration is checked for age.
                if (m.CalibAgeDays < 0d || m.CalibK <= 0d || m.CalibTopKmh <= 0)
                    issues.Add(new DragIssue(DragIssueCodes.CalibOld, t.T("dragissue.calib_old.none")));
                else if (m.CalibAgeDays > th.MaxCalibAgeDays)
                    issues.Add(new DragIssue(DragIssueCodes.CalibOld, t.F("dragissue.calib_old.age", Num(th.MaxCalibAgeDays, 0, t))));

                var discipline = DragDisciplines.Find(m.Discipline);
                // Speed the calibration must cover: the run's top speed if known, else the max
                // speed, passed through DragCalibUse.NeedKmh when the discipline is known.
                double topKmh = m.RunTopKmh > 0d ? m.RunTopKmh : m.MaxKmh;
                double needKmh = discipline is null ? topKmh : DragCalibUse.NeedKmh(discipline, topKmh);
                // Skipped without a calibrated top speed, since that case is already reported as
                // missing calibration above.
                if (m.CalibTopKmh > 0 && !DragCalibUse.Covers(m.CalibTopKmh, needKmh))
                    issues.Add(new DragIssue(DragIssueCodes.CalibRange, t.F("dragissue.calib_range", m.CalibTopKmh, Kmh(needKmh, t))));

                // Negated comparison so a NaN rate fails too.
                if (!(m.WheelHz >= th.MinWheelHz))
                    issues.Add(new DragIssue(DragIssueCodes.WheelRate, t.F("dragissue.wheel_rate", HzText(m.WheelHz, t), Num(th.MinWheelHz, 0, t))));
                if (m.WheelMaxGapSec > th.MaxWheelTimeGapSec)
                    issues.Add(new DragIssue(DragIssueCodes.WheelLost, t.F("dragissue.wheel_lost.lim",
                        Num(m.WheelMaxGapSec, 2, t), Num(th.MaxWheelTimeGapSec, 2, t))));

                // GPS cross-check of wheel speed: check is the deviation in percent and se its
                // standard error; 100 or more in either means no usable check, which is where
                // Sanitize puts NaN.
                double se = m.GpsCheckSePct;
                double check = m.GpsCheckPct;
                double drift = DriftLimitPct(se, th);
                if (check >= 100d || se >= 100d)
                {
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.T("dragissue.gps_weak.no_check")));
                }
                else if (!(Math.Abs(check) <= drift))
                {
                    // Under CorrRule 1 a negative deviation gets the wider CheckLimitPct. E.g. se
                    // 2, MinGpsCheckPct 3, MaxGpsCheckPct 4: drift is 4, so check -5 lands here;
                    // limit is 6 and 5 fits within it, yet the run is still flagged unless
                    // GpsCorrPct is at most -5 + 2 + 0.01 = -2.99.
                    if (check < 0d && m.CorrRule >= 1)
                    {
                        double limit = CheckLimitPct(se, th);
                        // Since the limit is at least MinGpsCheckPct and otherwise three times se,
                        // a limit over CheckCapPct means the check itself is too uncertain to
                        // judge drift.
                        if (limit > CheckCapPct)
                            issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.se", Num(se, 1, t))));
                        else if (-check > limit)
                            issues.Add(new DragIssue(DragIssueCodes.CalibDrift, t.F("dragissue.calib_drift", Num(-check, 1, t), Num(limit, 1, t))));
                        else if (m.GpsCorrPct > check + se + 0.01)
                            issues.Add(new DragIssue(DragIssueCodes.CalibDrift, t.F("dragissue.calib_drift", Num(-check, 1, t), Num(drift, 1, t))));
                    }
                    else
                    {
                        // Positive deviations, and negative ones without CorrRule, are judged
                        // against the plain drift limit.
                        issues.Add(new DragIssue(DragIssueCodes.CalibDrift, t.F("dragissue.calib_drift", Num(Math.Abs(check), 1, t), Num(drift, 1, t))));
                    }
                }

                // An accuracy at the UnknownAccM marker is treated as unknown and not reported
                // here, unlike the Dragy and phone-GPS branches below.
                if (m.GpsMaxAccM > th.MaxRunAccM && m.GpsMaxAccM < UnknownAccM)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.m", Num(m.GpsMaxAccM, 0, t))));
            }
            else if (dragy)
            {
                // As with the wheel rate, a NaN rate fails.
                if (!(m.GpsHz >= th.MinDragyHz))
                    issues.Add(new DragIssue(DragIssueCodes.GpsRate, t.F("dragissue.gps_rate.dragy", HzText(m.GpsHz, t), Num(th.MinDragyHz, 0, t))));

                // The gap check comes first, so these two checks add at most one GpsWeak issue.
                if (m.GpsMaxGapSec > th.MaxGpsGapSec)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.dragy_gap", Num(m.GpsMaxGapSec, 1, t))));
                else if (m.GpsMaxAccM > th.MaxRunAccM)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.dragy_m", Num(m.GpsMaxAccM, 0, t))));

                // The Dragy drift limit has no upper bound, so large se is caught by the
                // DragyCheckCapPct test; e.g. se 4 gives drift 12, above 10, and reports weak GPS
                // instead of drift.
                double drift = DragyDriftLimitPct(m.GpsCheckSePct, th);
                if (m.GpsCheckPct >= 100d || m.GpsCheckSePct >= 100d)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.T("dragissue.gps_weak.phone_no_check")));
                else if (drift > DragyCheckCapPct)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.phone_se", Num(m.GpsCheckSePct, 1, t))));
                else if (Math.Abs(m.GpsCheckPct) > drift)
                    issues.Add(new DragIssue(DragIssueCodes.DragyDrift, t.F("dragissue.dragy_drift", Num(Math.Abs(m.GpsCheckPct), 1, t), Num(drift, 1, t))));
            }
            else
            {
                // Phone-GPS timing: under AdmitRule 1 the absence of wheel calibration is itself
                // an issue.
                if (m.AdmitRule >= 1)
                    issues.Add(new DragIssue(DragIssueCodes.CalibNone, t.T("dragissue.calib_none")));
                if (!(m.GpsHz >= th.MinGpsHz))
                    issues.Add(new DragIssue(DragIssueCodes.GpsRate, t.F("dragissue.gps_rate", HzText(m.GpsHz, t), Num(th.MinGpsHz, 0, t))));

                if (m.GpsMaxGapSec > th.MaxGpsGapSec)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.gap", Num(m.GpsMaxGapSec, 1, t))));
                else if (m.GpsMaxAccM > th.MaxRunAccM)
                    issues.Add(new DragIssue(DragIssueCodes.GpsWeak, t.F("dragissue.gps_weak.m", Num(m.GpsMaxAccM, 0, t))));
            }

            // Slope checks apply to every time source; a missing slope is reported with the reason
            // kept in SlopeNote.
            if (!m.SlopePct.HasValue)
            {
                issues.Add(new DragIssue(DragIssueCodes.SlopeUnknown, t.F("dragissue.slope_unknown", DragSlopeNotes.Text(m.SlopeNote, t))));
            }
            else if (Math.Abs(m.SlopePct.Value) > SlopeLimitPct(m.SlopeSePct, th))
            {
                // The allowance grows with slope uncertainty; the message names it only when it
                // exceeds the base. E.g. MaxSlopePct 2, margin cap 1, se 0.5 gives 2.5, so a 3 %
                // slope fails with 2.5 shown.
                double limit = SlopeLimitPct(m.SlopeSePct, th);
                issues.Add(new DragIssue(DragIssueCodes.Slope, limit > th.MaxSlopePct
                    ? t.F("dragissue.slope.lim", SlopeText(m.SlopePct.Value, t), Num(limit, 1, t))
                    : t.F("dragissue.slope", SlopeText(m.SlopePct.Value, t))));
            }

            // Wheel dropouts and wheel-versus-GPS spread are checked only when the wheel is not
            // the time source; the wheel branch has its own gap check against MaxWheelTimeGapSec.
            if (!wheel && m.WheelMaxGapSec > th.MaxWheelGapSec)
                issues.Add(new DragIssue(DragIssueCodes.WheelLost, t.F("dragissue.wheel_lost", Num(m.WheelMaxGapSec, 1, t))));
            if (!wheel && m.WheelSpreadPct > th.MaxWheelSpreadPct)
                issues.Add(new DragIssue(DragIssueCodes.WheelGps, dragy
                    ? t.F("dragissue.wheel_gps.dragy", Num(m.WheelSpreadPct, 1, t))
                    : t.F("dragissue.wheel_gps.phone", Num(m.WheelSpreadPct, 1, t))));
            // Catches the -1 that Sanitize gives an unknown charge.
            if (m.ChargePct < 0d)
                issues.Add(new DragIssue(DragIssueCodes.ChargeUnknown, t.T("dragissue.charge_unknown")));
        }
        return issues;
    }

    /// <summary>
    /// Uses the language's number culture with halves rounded away from zero; without a culture it
    /// defers to DragText.Num, which uses a comma decimal and prints a dash for NaN or infinity.
    /// </summary>
    static string Num(double v, int digits, ILangText t)
    {
        var culture = t.NumberCulture;
        if (culture is null)
            return DragText.Num(v, digits);
        return Math.Round(v, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, culture);
    }

    static string Kmh(double kmh, ILangText t) => Num(kmh, 0, t) + " " + t.T("unit.kmh");

    /// <summary>
    /// Rates from 9.5 up are rounded to whole numbers, lower ones to one decimal; whole results go
    /// to the plural-aware N key, fractional ones to the frac key. E.g. 7.25 gives 7.3 (frac), 9.6
    /// gives 10, and 2.96 rounds to 3.0, which is whole and goes to N as 3.
    /// </summary>
    static string HzText(double hz, ILangText t)
    {
        if (double.IsNaN(hz) || hz <= 0d)
            return t.N("drag.hz.n", 0L);
        double r = hz >= 9.5 ? Math.Round(hz) : Math.Round(hz, 1, MidpointRounding.AwayFromZero);
        if (Math.Abs(r - Math.Round(r)) > 1e-9)
            return t.F("drag.hz.frac", Num(r, 1, t));
        return t.N("drag.hz.n", (long)Math.Round(r));
    }

    /// <summary>
    /// Slopes under 0.05 % either way would print as 0.0, so they are shown as flat instead.
    /// </summary>
    static string SlopeText(double pct, ILangText t)
    {
        if (Math.Abs(pct) < 0.05)
            return t.T("drag.slope.flat");
        return t.F(pct > 0d ? "drag.slope.up" : "drag.slope.down", Num(Math.Abs(pct), 1, t));
    }

    /// <summary>
    /// Replaces NaN or infinity by the fallback; finite values pass through.
    /// </summary>
    static double Fin(double x, double bad) => double.IsNaN(x) || double.IsInfinity(x) ? bad : x;

    /// <summary>
    /// The fallback is substituted before clamping; e.g. Fit(NaN, 3600, 0, 3600) is 3600 and
    /// Fit(-5, 0, 0, 600) is 0.
    /// </summary>
    static double Fit(double x, double bad, double lo, double hi) => Math.Clamp(Fin(x, bad), lo, hi);

    /// <summary>
    /// Null is not bad; a present slope is bad when non-finite or steeper than 100 % either way.
    /// </summary>
    static bool SlopeBad(double? s)
        => s.HasValue && (double.IsNaN(s.Value) || double.IsInfinity(s.Value) || Math.Abs(s.Value) > 100d);

    /// <summary>
    /// Fields not listed keep their values. A bad slope becomes null with the BaroGap note, so
    /// Issues reports it as unknown rather than comparing an impossible value.
    /// </summary>
    public static DragRunMetrics Sanitize(DragRunMetrics m) => m with
    {
        TimeSec = Fit(m.TimeSec, 0d, 0d, 600d),
        DistanceM = Fit(m.DistanceM, 0d, 0d, 5000d),
        MaxKmh = Fit(m.MaxKmh, 0d, 0d, 250d),
        SlopePct = SlopeBad(m.SlopePct) ? null : m.SlopePct,
        SlopeNote = SlopeBad(m.SlopePct) ? DragSlopeNotes.BaroGap : m.SlopeNote,
        GpsHz = Fit(m.GpsHz, 0d, 0d, 100d),
        GpsMaxAccM = Fit(m.GpsMaxAccM, UnknownAccM, 0d, UnknownAccM),
        GpsMaxGapSec = Fit(m.GpsMaxGapSec, 3600d, 0d, 3600d),
        WheelSpreadPct = Fit(m.WheelSpreadPct, 100d, 0d, 10000d),
        WheelMaxGapSec = Fit(m.WheelMaxGapSec, 3600d, 0d, 3600d),
        ChargePct = Fit(m.ChargePct, -1d, -1d, 100d),
        TimeSource = DragTimeSource.Norm(m.TimeSource),
        CalibK = Fit(m.CalibK, 0d, 0d, 2d),
        CalibTopKmh = Math.Clamp(m.CalibTopKmh, 0, 250),
        CalibAgeDays = Fit(m.CalibAgeDays, -1d, -1d, 3650d),
        WheelHz = Fit(m.WheelHz, 0d, 0d, 200d),
        GpsCheckPct = Fit(m.GpsCheckPct, 100d, -100d, 100d),
        AccShaped = Math.Clamp(m.AccShaped, 0, 100000),
        GpsCheckSePct = Fit(m.GpsCheckSePct, 100d, 0d, 100d),
        GpsCorrPct = Fit(m.GpsCorrPct, 0d, -10d, 10d),
        RunTopKmh = Fit(m.RunTopKmh, 0d, 0d, 250d),
        SlopeSePct = Fit(m.SlopeSePct, -1d, -1d, 100d),
        CorrRule = Math.Clamp(m.CorrRule, 0, 1),
        AdmitRule = Math.Clamp(m.AdmitRule, 0, 1),
    };

    /// <summary>
    /// Same pattern for a phone test: unknown duplicate share becomes 1 and spread 100, rates and
    /// noise fall back to 0, and the boolean sensor flags are left as they are.
    /// </summary>
    public static PhoneTestSummary Sanitize(PhoneTestSummary s) => s with
    {
        GpsHz = Fit(s.GpsHz, 0d, 0d, 100d),
        GpsDupShare = Fit(s.GpsDupShare, 1d, 0d, 1d),
        GpsAccM = Fit(s.GpsAccM, UnknownAccM, 0d, UnknownAccM),
        AccHz = Fit(s.AccHz, 0d, 0d, 5000d),
        AccNoiseMs2 = Fit(s.AccNoiseMs2, 0d, 0d, 1000d),
        BaroNoiseM = Fit(s.BaroNoiseM, 0d, 0d, 10000d),
        WheelSpreadPct = Fit(s.WheelSpreadPct, 100d, 0d, 10000d),
    };

    /// <summary>
    /// Three standard errors bounded to [MinGpsCheckPct, MaxGpsCheckPct]; the upper bound is raised
    /// to the minimum if the thresholds are inverted, which keeps Math.Clamp from throwing. NaN se
    /// gives the maximum. E.g. min 3, max 5: se 1 gives 3, se 1.5 gives 4.5, se 4 gives 5.
    /// </summary>
    public static double DriftLimitPct(double sePct, DragThresholds th)
    {
        if (double.IsNaN(sePct))
            return th.MaxGpsCheckPct;
        return Math.Clamp(3d * sePct, th.MinGpsCheckPct, Math.Max(th.MinGpsCheckPct, th.MaxGpsCheckPct));
    }

    /// <summary>
    /// Like DriftLimitPct without the upper bound; e.g. se 4 gives 12, leaving the cap to the
    /// caller.
    /// </summary>
    public static double DragyDriftLimitPct(double sePct, DragThresholds th)
    {
        if (double.IsNaN(sePct))
            return th.MaxGpsCheckPct;
        return Math.Max(th.MinGpsCheckPct, 3d * sePct);
    }

    /// <summary>
    /// Used for negative wheel deviations under CorrRule 1, with the same formula as the Dragy
    /// limit.
    /// </summary>
    public static double CheckLimitPct(double sePct, DragThresholds th) => DragyDriftLimitPct(sePct, th);

    /// <summary>
    /// Base MaxSlopePct plus the slope standard error, the latter capped at MaxSlopeMarginPct; an
    /// unknown se (NaN or negative, -1 after Sanitize) adds no margin.
    /// </summary>
    public static double SlopeLimitPct(double sePct, DragThresholds th)
    {
        if (double.IsNaN(sePct) || sePct < 0d)
            return th.MaxSlopePct;
        return th.MaxSlopePct + Math.Min(th.MaxSlopeMarginPct, sePct);
    }

    /// <summary>
    /// Comma-joined issue codes with duplicates removed, so two GpsWeak issues yield the code once.
    /// </summary>
    public static string Codes(IEnumerable<DragIssue> issues)
        => string.Join(",", issues.Select(i => i.Code).Distinct());

    /// <summary>
    /// Maps an adapter id to a display brand; null or unknown ids get the fallback label.
    /// </summary>
    public static string WheelBrand(string? adapterId) => adapterId switch
    {
        "begode" => "Begode",
        "sv" => "SV",
        "veteran" => "Leaperkim",
        "kingsong" => "KingSong",
        "inmotion1" or "inmotion2" => "InMotion",
        "ninebot" => "Ninebot",
        _ => "Другое",
    };

    /// <summary>
    /// Cleans the raw name, then strips a leading brand and separators: brand KingSong with raw
    /// "KingSong S22" gives "S22". SV names keep their prefix, a name that is only the brand is
    /// kept whole, and an empty name or one containing the model-code marker becomes NoModel.
    /// </summary>
    public static string WheelModel(string? brand, string? raw)
    {
        var model = Clean(raw, MaxNameLen);
        if (brand != null && brand != "SV" && model.StartsWith(brand, StringComparison.OrdinalIgnoreCase) && model.Length > brand.Length)
        {
            var rest = model.Substring(brand.Length).TrimStart(' ', '-', ',', ':');
            if (rest.Length > 0)
                model = rest;
        }
        if (model.Length == 0 || model.Contains("код модели", StringComparison.OrdinalIgnoreCase))
            return NoModel;
        return model;
    }

    /// <summary>
    /// Only for SV wheels without a usable model, falls back to the BLE name: "sv123 x" gives
    /// "SV123", while "SV1234" has no two- or three-digit match and gives NoModel.
    /// </summary>
    public static string WheelModel(string? brand, string? raw, string? bleName)
    {
        var model = WheelModel(brand, raw);
        if (model != NoModel || brand != "SV")
            return model;
        var match = SvName.Match((bleName ?? "").Trim());
        if (!match.Success)
            return NoModel;
        return "SV" + match.Groups[1].Value;
    }

    /// <summary>
    /// Capitalizes the maker (cut to 20 chars) and prefixes it only when the model does not already
    /// start with it: maker "acme" and model "X1" give "Acme X1", model "Acme X1" stays unchanged,
    /// and an empty model returns the maker alone or the unknown-phone text.
    /// </summary>
    public static string PhoneModel(string? manufacturer, string? model)
    {
        var maker = Clean(manufacturer, 20);
        var name = Clean(model, MaxNameLen);
        if (maker.Length > 0)
            maker = char.ToUpperInvariant(maker[0]) + maker.Substring(1);
        if (name.Length == 0)
            return maker.Length != 0 ? maker : "неизвестный телефон";
        if (maker.Length == 0 || name.StartsWith(maker, StringComparison.OrdinalIgnoreCase))
            return name;
        return maker + " " + name;
    }

    /// <summary>
    /// Drops control characters and every surrogate, so characters outside the Basic Multilingual
    /// Plane such as emoji vanish; tabs and newlines go as control characters, then runs of spaces
    /// collapse to one, and text over max is cut and its end trimmed. Null or whitespace gives
    /// empty.
    /// </summary>
    public static string Clean(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (!char.IsControl(ch) && !char.IsSurrogate(ch))
                sb.Append(ch);
        }
        var text = string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (text.Length <= max)
            return text;
        return text.Substring(0, max).TrimEnd();
    }

    /// <summary>
    /// Case-insensitive and anchored at the start; the negative lookahead rejects longer digit runs
    /// even after backtracking to two digits.
    /// </summary>
    static readonly Regex SvName = new(@"^SV(\d{2,3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
