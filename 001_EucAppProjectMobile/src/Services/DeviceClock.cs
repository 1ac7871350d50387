using EucAppProject.Mobile;
using EucAppProject.Shared;
using System;
using System.Globalization;

namespace EucAppProject.Mobile.Services
{
    /// <summary>
    /// Сдвиг часов телефона относительно сервера — чтобы время в журнале можно было пересчитать.
    ///
    /// <para>Сервер отдаёт своё время в заголовке <c>Date</c>; сдвиг — UTC сервера минус
    /// UTC телефона, часовой пояс тут ни при чём.</para>
    /// </summary>
    public static class DeviceClock
    {
        /// <summary>Меньше этого по модулю — не сообщаем.</summary>
        public const double ReportFromSec = 120;

        /// <summary>Новый сдвиг сообщаем, только если он отличается от записанного больше чем на это.</summary>
        public const double ReportChangeSec = 60;

        /// <summary>Последний сдвиг, уже записанный в журнал; живёт, пока живёт процесс.</summary>
        static double? _reported;

        /// <summary>Последний измеренный сдвиг, сек (UTC сервера − UTC телефона); null — ещё не было.</summary>
        public static double? LastOffsetSec { get; private set; }

        /// <summary>
        /// Сдвиг по дате сервера; null — даты нет.
        /// </summary>
        public static double? Offset(DateTimeOffset? serverDate, DateTime deviceUtc)
            => serverDate is { } s ? (s.UtcDateTime - deviceUtc).TotalSeconds : null;

        /// <summary>Записывать ли это в журнал: большой и при этом новый.</summary>
        public static bool ShouldReport(double offsetSec, double? reportedSec)
            => Math.Abs(offsetSec) >= ReportFromSec
            && (reportedSec is not { } p || Math.Abs(offsetSec - p) > ReportChangeSec);

        /// <summary>Строка для журнала: насколько и в какую сторону ушли часы.</summary>
        public static string Text(double offsetSec)
        {
            // Rounded to whole minutes. For example 200 s gives 3 min, and -200 s gives the same 3
            // with the "fast" wording.
            var m = (int)Math.Round(Math.Abs(offsetSec) / 60.0);
            // A positive offset means the server is ahead, so the phone is behind.
            return "часы телефона " + (offsetSec > 0 ? "отстают от" : "спешат относительно")
                 + " сервера на " + m + " мин — время в этом журнале сдвинуто на столько же";
        }

        static readonly object Gate = new();

        /// <summary>
        /// Учесть дату из ответа сервера: запомнить сдвиг и записать в журнал, если он большой и новый.
        /// </summary>
        public static void Note(DateTimeOffset? serverDate, DateTime deviceUtc)
        {
            // Errors are swallowed, so a clock check can never break the request that supplied the
            // date.
            try
            {
                var off = Offset(serverDate, deviceUtc);
                // A response without a Date header changes nothing, not even LastOffsetSec.
                if (off is not { } ofs) return;
                bool report;
                // The measurement is stored and the report decision made together, so two
                // concurrent responses cannot both log the same shift.
                lock (Gate)
                {
                    LastOffsetSec = ofs;
                    report = ShouldReport(ofs, _reported);
                    if (report) _reported = ofs;
                }
                // The log write happens outside the lock.
                if (report)
                    AppLog.Warn("APP", Text(ofs),
                        "{\"offsetSec\":" + ((int)Math.Round(ofs)).ToString(CultureInfo.InvariantCulture) + "}");
            }
            catch { }
        }
    }
}
