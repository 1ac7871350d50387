using EucAppProject.Shared;
using System;
using System.Globalization;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// Распознать перевёрнутый знак тока по поездке: пройдено достаточно, заряд убыл,
    /// а сырые Вт·ч на километр идут со знаком, по которому и судим. Чистые правила без состояния.
    /// </summary>
    public static class CurrentSignRule
    {
        public const double MinKm = 1.5;          // столько надо пройти, чтобы судить
        public const double MinWhPerKm = 5d;      // меньше этого Вт·ч на километр — судить не по чему
        public const double MinPctDrop = 1d;
        public const double MinRestDropFrac = 0.003;
        public const double FallbackKm = 10d;
        public const double RestMaxA = 1.5;
        public const int RestSettleSec = 10;
        public const double GiveUpKm = 30d;

        public const string FlipMark = "знак тока перевёрнут";

        /// <summary>Суд по сырым Вт·ч на километр: -1 — знак обратный, +1 — прямой, 0 — рано судить (мало пройдено, мало расхода или заряд не убыл).</summary>
        public static int Learn(double km, double rawWh, double pctStart, double pctNow, double restVStart, double restVNow, out string why)
        {
            var v = CultureInfo.InvariantCulture;
            // Order of checks: distance, then charge drop (unless FallbackKm is reached), then
            // enough energy per km, and only then the sign.
            if (km < MinKm)
            {
                why = "пройдено меньше " + MinKm.ToString("0.0", v) + " км";
                return 0;
            }
            // km is at least 1.5 here, so the division is safe.
            var whPerKm = rawWh / km;
            // Zero or negative readings count as unknown.
            bool haveSoc = pctStart > 0 && pctNow > 0;
            bool haveRest = restVStart > 0 && restVNow > 0;
            var fact = "за " + km.ToString("0.0", v) + " км сырые Вт·ч " + rawWh.ToString("0", v) + " (" + whPerKm.ToString("0", v) + " на км)" + (haveSoc ? ", заряд " + pctStart.ToString("0.0", v) + " → " + pctNow.ToString("0.0", v) + " %" : "") + (haveRest ? ", напряжение покоя " + restVStart.ToString("0.0", v) + " → " + restVNow.ToString("0.0", v) + " В" : "") + (!haveSoc && !haveRest ? ", заряд не известен" : "");

            // The charge fell if SoC dropped by 1 point or more, or rest voltage fell by at least
            // 0.3%. For example 84 V to 83.7 V is a 0.3 V drop, which is at least 0.252 V.
            bool dropped = (haveSoc && pctStart - pctNow >= MinPctDrop) || (haveRest && restVStart - restVNow >= MinRestDropFrac * restVStart);
            // Without a visible drop the verdict waits until 10 km, so a downhill ride with
            // regeneration does not decide the sign.
            if (!dropped && km < FallbackKm)
            {
                why = fact + (haveSoc || haveRest ? " — заряд убыл мало (спуск или рано), не сужу" : " — заряд не известен, жду " + FallbackKm.ToString("0", v) + " км");
                return 0;
            }
            // Under 5 Wh/km in either direction is too close to zero to judge.
            if (Math.Abs(whPerKm) < MinWhPerKm)
            {
                why = fact + " — Вт·ч мало, чтобы судить";
                return 0;
            }
            if (whPerKm > 0) { why = fact + " — знак тока прямой"; return 1; }
            why = fact + " — знак тока у этого колеса обратный";
            return -1;
        }

        /// <summary>
        /// Checks distance and energy per km only, with no charge check. For example -60 Wh over 2
        /// km is -30 Wh/km, which counts as inverted.
        /// </summary>
        public static bool LooksInverted(double wh, double km) =>
            km >= MinKm && wh / km <= -MinWhPerKm;

        /// <summary>Сохранённый знак: неотрицательное значение — 1, отрицательное — -1.</summary>
        public static int Valid(int stored) => stored >= 0 ? 1 : -1;
    }
}
