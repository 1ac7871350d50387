using EucAppProject.Mobile;
using EucAppProject.Shared;
using System;
using System.Text.RegularExpressions;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// Угадывание марки колеса по имени рекламы — и только по нему.
    /// ЕДИНЫЙ источник для обоих мест, где имя колеса разбирают: и для подписи
    /// найденного, и для подписи известного.
    /// </summary>
    public static class WheelNameGuess
    {
        /// <summary>
        /// Patterns are anchored at the start and matched case-insensitively against the trimmed
        /// name.
        /// </summary>
        private static readonly (Regex Re, string Brand)[] Rules = new[]
        {
            // Порядок важен: побеждает первое совпадение.
            (new Regex(@"^KSN?-", RegexOptions.IgnoreCase), "Kingsong"),
            (new Regex(@"^(ROCKW|RW$)", RegexOptions.IgnoreCase), "Rockwheel"),
            // Nikola / Monster / MSP / MSX — тоже Begode.
            (new Regex(@"^(GotWay|Begode|Mten|MCM\d|Nikola|Monster|MSP|MSX)", RegexOptions.IgnoreCase), "Begode"),
            (new Regex(@"^SV\d", RegexOptions.IgnoreCase), "SV"),
            (new Regex(@"^(LK[_-]?\d|Leaperkim)", RegexOptions.IgnoreCase), "Leaperkim"),
            (new Regex(@"^(Veteran|Sherman|Patton|Lynx|Oryx|Abrams)", RegexOptions.IgnoreCase), "Veteran"),
            (new Regex(@"^(Nosfet|NF\d)", RegexOptions.IgnoreCase), "Nosfet"),
            // InMotion V5..V14 — после остальных правил, чтобы не перехватить чужие имена.
            (new Regex(@"^(Inmotion|V(5|8|9|10|11|12|13|14)[A-Z]{0,2}([-_ ]|$))", RegexOptions.IgnoreCase), "InMotion"),
            (new Regex(@"^(Ninebot|Segway)", RegexOptions.IgnoreCase), "Ninebot")
        };

        /// <summary>Колесо без имени: пусто или подпись «без имени».</summary>
        public static bool IsNameless(string bleName)
            => string.IsNullOrWhiteSpace(bleName) || bleName.Trim() is "(без имени)" or "без имени";

        /// <summary>Марка по имени рекламы; null — не угадали.</summary>
        public static string Brand(string bleName)
        {
            // Blank names and the "no name" labels never reach the rules.
            if (IsNameless(bleName)) return null;
            var n = bleName.Trim();
            foreach (var (re, brand) in Rules)
                if (re.IsMatch(n)) return brand;
            return null;
        }
    }
}
