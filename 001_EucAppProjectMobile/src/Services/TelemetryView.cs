using EucAppProject.Mobile;
using EucAppProject.Shared;
using System;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// Экран телеметрии: полоска состояния и короткие подписи раскладок.
    /// Если данных нет, видно, что данных нет.
    /// </summary>
    public static class TelemetryView
    {
        /// <summary>Прозрачность цифр, когда данных нет.</summary>
        public const double DimOpacity = 0.45;

        /// <summary>До скольки знаков ужимать название раскладки в подписи.</summary>
        public const int ChipMax = 16;

        /// <summary>
        /// Properties rather than constants, so each read goes through L.T in the current language.
        /// </summary>
        public static string LostText => L.T("connview.tele.lost");
        public static string WaitingText => L.T("connview.tele.waiting");
        public static string OffText => L.T("connview.tele.off");
        public static string NoDataText => L.T("connview.tele.nodata");

        /// <summary>
        /// Что писать в полоске состояния и предупреждение ли это.
        /// Text null — писать нечего, полоска не видна.
        /// </summary>
        public static (string Text, bool Warn) Banner(bool connected, bool linkLost, bool wanted, bool waiting,
                                                      bool hasLive)
        {
            // A healthy link with live data shows no banner. Every other state shows one, and only
            // the connected-but-no-data case is not a warning.
            if (connected && !linkLost)
                // На связи: если данные идут — полоска не нужна, если ещё нет — так и пишем.
                return hasLive ? (null, false) : (NoDataText, false);

            // Connected is already known to mean a lost link here.
            if (connected)           return (LostText, true);
            if (wanted || waiting)   return (WaitingText, true);
            return (OffText, true);
        }

        /// <summary>
        /// Короткая подпись раскладки: встроенные названия переводятся,
        /// длинные обрезаются до <see cref="ChipMax"/> знаков.
        /// </summary>
        public static string Chip(string name)
        {
            // Null and whitespace names both get the nameless label.
            var t = (name ?? "").Trim();
            if (t.Length == 0) return L.T("connview.chip.nameless");
            // Встроенные раскладки хранятся под русскими названиями — показываем их переводом.
            t = t switch
            {
                "Приборный"  => L.T("wtel.layout.cluster"),
                "Подробный"  => L.T("wtel.layout.detailed"),
                "Приборка"   => L.T("wtel.layout.dashboard"),
                "Трасса"     => L.T("wtel.layout.highway"),
                "Мой экран"  => L.T("wtel.layout.custom"),
                _            => t,
            };
            // Cuts to ChipMax-1 characters plus an ellipsis, so the result stays at 16 or fewer. A
            // 20-character name keeps 15 characters plus the ellipsis.
            return t.Length <= ChipMax ? t : t.Substring(0, ChipMax - 1).TrimEnd() + "…";
        }
    }
}
