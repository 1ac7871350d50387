/*
 * Estimates total trip range from distance covered and battery percent used, assuming distance per
 * percent stays constant. Update sets the estimate or marks it unavailable, and WhyNot returns the
 * matching reason text, or null when an estimate is possible. The labels and fractions read the
 * stored values for display.
 */
using System;
using System.Globalization;
using EucAppProject.Mobile.Services;

namespace EucAppProject.Mobile.Services
{
    public sealed class RangeEstimate
    {
        public const double MinKmForEstimate=0.3;
        public const double MinWhForEstimate=5.0;
        public const double MinKmWithoutPower=1.0;
        public const int NoteMissingAfterMovingSec=900;
        public const double NoteMissingAfterKm=3.0;
        /// <summary>
        /// Reasons are checked in the same order as in Update; a start percent of 0 or less is
        /// taken as 100.
        /// </summary>
        public static string? WhyNot(double tripKm,double wattHours,double percentNow,double startPercent)
            => tripKm<MinKmForEstimate ? L.F("cgauge.range.under_km",MinKmForEstimate.ToString("0.#",CultureInfo.InvariantCulture))+" "+L.T("unit.km")
            : (wattHours<MinWhForEstimate&&tripKm<MinKmWithoutPower) ? L.F("cgauge.range.no_power",MinKmWithoutPower.ToString("0.#",CultureInfo.InvariantCulture))+" "+L.T("unit.km")
            : percentNow<=0.5 ? "заряд не известен"
            : (((startPercent>0?startPercent:100)-percentNow)<1) ? "заряд не убыл и на 1 %"
            : null;
        
        public bool NotedMissing{get;set;}
        public bool NotedFirst{get;set;}

        public double StartTotalKm{get;private set;}
        public bool   HasEstimate{get;private set;}
        public double TotalKm   { get; private set; }
        public double TripKm    { get; private set; }

        public double RemainingKm => Math.Max(0,TotalKm-TripKm);

        public double DoneFraction
            => TotalKm>0.001 ? Math.Clamp(TripKm/TotalKm,0,1) : 0;

        public double StartFraction
            => TotalKm>0.001 ? Math.Clamp(StartTotalKm/TotalKm,0,1) : 0;

        /// <summary>
        /// Shown when the start total differs from the current one by over 3 %; e.g. 45 against 40
        /// is 12.5 %.
        /// </summary>
        public bool ShowStartMark
            => StartTotalKm>0.001 && Math.Abs(StartTotalKm-TotalKm)/Math.Max(1,TotalKm)>0.03;

        public void Reset()
        {
            StartTotalKm=0; TotalKm=TripKm=0; HasEstimate=false;
        }
        public void ResetNotes(){NotedMissing=NotedFirst=false;}

        public void Update(double tripKm,double wattHours,double percentNow,double startPercent=0)
        {
            TripKm=Math.Max(0,tripKm);

            if(TripKm<MinKmForEstimate
               || wattHours<MinWhForEstimate&&TripKm<MinKmWithoutPower
               || percentNow<=0.5)
            {
                // TotalKm and StartTotalKm keep their last values when no estimate is made.
                HasEstimate=false; return;
            }

            const double eps=1.0;
            // Example: start 90, now 80, trip 5 km gives 10 % used and 0.5 km per %, so the total
            // is 5 + 0.5·80 = 45 km with 40 remaining.
            var usedPct=(startPercent>0?startPercent:100)-percentNow;
            if(usedPct<eps)
            {
                HasEstimate=false; return;
            }

            var kmPerPct=TripKm/usedPct;
            TotalKm=TripKm+kmPerPct*percentNow;
            HasEstimate=TotalKm>TripKm;
            // The first estimate is latched as the start total until Reset.
            if(HasEstimate&&StartTotalKm<=0.001)StartTotalKm=TotalKm;
        }

        public string LeftLabel
            => UnitText.KmLong(TripKm,
                L.F("unit.value",Fmt(TripKm),L.T("unit.km")),
                null);

        public string RightLabel
        {
            get
            {
                if(!HasEstimate)return L.T("control.gauge.counting");
                return UnitText.KmLong(TotalKm,
                    L.F("unit.value",Fmt(TotalKm),L.T("unit.km")),
                    null);
            }
        }

        /// <summary>
        /// Under 100 km the value keeps one decimal with a comma, e.g. 12.34 gives "12,3" and 5.0
        /// gives "5".
        /// </summary>
        static string Fmt(double km)
            => km>=100 ? ((int)Math.Round(km)).ToString()
                       : km.ToString("0.#",CultureInfo.InvariantCulture).Replace('.',',');
    }
}
