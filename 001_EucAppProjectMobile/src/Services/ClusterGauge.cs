/*
 * Computes the geometry for a three-arc dashboard gauge: PWM across the top, battery and
 * temperature on the sides. Each value becomes an arc with value and peak percentages, placed in a
 * layout above a bottom bar. Angles are in degrees and run counterclockwise, with y flipped for
 * the screen; tips and labels are derived from them.
 */
using System;
using System.Collections.Generic;

namespace EucAppProject.Mobile.Services
{
    public readonly record struct GaugeArc(double StartDeg,double SweepDeg,double Percent,
        double MaxPercent,double RadiusFraction,double WidthFraction,bool ShowMax);

    public static class ClusterGauge
    {
        public const double PwmStart=180,PwmSweep=180; 
        public const double BattStart=200,BattSweep=85;
        /// <summary>
        /// The negative sweep makes temperature rise counterclockwise from -20 to 65 degrees at 100
        /// %, mirroring battery, which moves from 200 to 115.
        /// </summary>
        public const double TempStart=-20,TempSweep=-85;

        public const double PwmRadius=0.98;
        public const double PwmWidth=0.105;
        public const double SideRadius=0.77;
        public const double SideWidth=0.09;

        public const double TempScaleC=80;

        /// <summary>
        /// 80 °C fills the arc: 40 °C gives 50, and anything below 0 gives 0.
        /// </summary>
        public static double TempPercent(double tempC)
            => Math.Clamp(100*tempC/TempScaleC,0,100);

        public static IReadOnlyList<GaugeArc> Arcs(SvState s,WheelTrip trip)
        {
            var pwm=s?.PwmPercent??0;
            var pwmMax=trip?.MaxPwmPercent??0;

            // Unknown battery and null inputs show as 0.
            var batt=s is{BatteryKnown:true}?s.BatteryPercent:0;

            var temp=TempPercent(s?.TempC??0);
            var tempMax=TempPercent(trip?.MaxTempC??0);

            return new[]
            {
                new GaugeArc(PwmStart,PwmSweep,Math.Clamp(pwm,0,100),Math.Clamp(pwmMax,0,100),
                    PwmRadius,PwmWidth,ShowMax:true),
                new GaugeArc(BattStart,BattSweep,Math.Clamp(batt,0,100),0,
                    SideRadius,SideWidth,ShowMax:false),
                new GaugeArc(TempStart,TempSweep,temp,tempMax,
                    SideRadius,SideWidth,ShowMax:true),
            };
        }

        public readonly record struct GaugeLayout(double Cx,double Cy,double R,double BarTop,double BarH);

        public static GaugeLayout Layout(double w,double h)
        {
            // Example w=300, h=400: barH 22, barTop 342.8, cy 212.5, r = min(138, 198.8) = 138.
            var barH=Math.Max(8,h*0.055);
            var barTop=h-barH*2.6;
            var availH=barTop; 
            var cy=availH*0.62;
            var r=Math.Min(w*0.46,availH*0.58);
            return new GaugeLayout(w/2,cy,r,barTop,barH);
        }

        public static double TipRadius(double r,GaugeArc a)
        {
            var outer=r*a.RadiusFraction;
            var width=Math.Max(4,r*a.WidthFraction);
            var cap=r*0.085;
            const double inset=0.6;
            // Pulls the tip inside the stroke: r=100 on the PWM arc gives 98 - 6.3 - 8.5 = 83.2.
            return outer-width*inset-cap;
        }

        public static (double x,double y) TipPoint(double cx,double cy,double r,GaugeArc a)
        {
            var rr=TipRadius(r,a);
            var th=TipAngle(a)*Math.PI/180;
            return (cx+Math.Cos(th)*rr,cy-Math.Sin(th)*rr);
        }

        public static bool TipInside(double w,double h,GaugeArc a,double half)
        {
            var L=Layout(w,h);
            var (x,y)=TipPoint(L.Cx,L.Cy,L.R,a);
            // The square of size 2·half around the tip must fit within the width and above the bar
            // top.
            return x-half>=0&&x+half<=w&&y-half>=0&&y+half<=L.BarTop;
        }

        public static double TipAngle(GaugeArc a)
            => a.StartDeg-a.SweepDeg*Math.Clamp(a.Percent,0,100)/100;
        public static double MaxAngle(GaugeArc a)
            => a.StartDeg-a.SweepDeg*Math.Clamp(a.MaxPercent,0,100)/100;

        public static double LabelRotation(double angleDeg)
        {
            var deg=-angleDeg-90;

            while(deg<=-360)deg+=360;
            while(deg> 0   )deg-=360;
            // Flips text that would read upside down: angle 90 gives -180, which turns to 0; the
            // bounds -270 and -90 themselves stay as they are.
            if(deg>-270&&deg<-90)deg+=180;
            return deg;
        }
    }
}
