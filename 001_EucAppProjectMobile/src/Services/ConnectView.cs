/*
 * Builds the connection card and the small labels of the connect screen from a snapshot of
 * connection state. Card checks the cases in a fixed priority order, and the first match wins:
 * unsupported, online, connecting, lost, waiting, known wheels, then no wheels. Every member is
 * stateless. Text comes from the L lookups on each call, so it follows the current language. Named
 * turns blank, user-entered names into null so that ?? chains can fall back to the next name.
 */
using EucAppProject.Mobile;
using EucAppProject.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EucAppProject.Mobile.Services
{
    public static class ConnectView
    {
        /// <summary>
        /// Each property reads its localized string on every access, so cards built after a
        /// language change pick up the new text.
        /// </summary>
        public static string TitleOff => L.T("connview.off.title");
        public static string StatusOff => L.T("connview.off.status");
        public static string NoteOnline => L.T("connview.note.online");
        public static string NoteWaiting => L.T("connview.note.waiting");
        public static string NoteBluetoothOff => L.T("connview.note.bt.off");
        public static string NoteUnsupported => L.T("connview.note.unsupported");

        /// <summary>Сколько секунд длится поиск неизвестных колёс.</summary>
        public const int ScanSeconds = 30;

        /// <summary>Сигнал выше этого — хороший.</summary>
        public const int GoodDbm = -70;

        /// <summary>
        /// Order matters. Because online is tested before connecting, a connected and healthy link
        /// shows as online even if Connecting is set. Lost is tested after connecting, so an active
        /// reconnect shows as Connecting rather than Lost.
        /// </summary>
        public static ConnectCard Card(ConnectInput i)
        {
            if (!i.Supported)
                return new ConnectCard(ConnectKind.Unsupported, TitleOff,
                    L.T("connview.status.bt.unavailable"),
                    NoteUnsupported, "", ConnectAction.None);

            if (i.Connected && !i.LinkLost)
            {
                // The name falls back from the connected title to the wished title, then to the
                // generic word "wheel". Whitespace-only titles count as missing because Named
                // returns null for them.
                var name = Named(i.ConnectedTitle) ?? Named(i.WishTitle) ?? L.T("connview.wheel");
                var status = L.T("connview.status.online");
                if (i.HasLive)
                {
                    // SignalWord returns null for an implausible or absent Rssi. In that case the
                    // plain online status is used without a signal word.
                    var sig = SignalWord(i.Rssi);
                    status = sig != null ? L.F("connview.status.online.sig", sig) : L.T("connview.status.online");
                }
                else
                {
                    // Подключились, а данных ещё нет: это не «без сигнала», телеметрия просто ещё не пришла.
                    status = L.T("connview.status.online.nodata");
                }
                return new ConnectCard(ConnectKind.Online, name,
                    status,
                    NoteOnline, L.T("connview.btn.disconnect"), ConnectAction.Disconnect);
            }

            if (i.Connecting)
                return new ConnectCard(ConnectKind.Connecting,
                    Named(i.ConnectingName) ?? Named(i.WishTitle) ?? L.T("connview.wheel"),
                    L.T("connview.status.connecting"), Named(i.Stage) ?? "",
                    L.T("connview.btn.cancel"), ConnectAction.Cancel);

            // Было подключено, связь оборвалась, и мы ждём колесо обратно.
            if (i.Connected && i.LinkLost)
            {
                var name = Named(i.ConnectedTitle) ?? Named(i.WishTitle) ?? L.T("connview.wheel");
                // Under one second no duration is shown, so a fresh drop reads as simply lost.
                var note = i.WaitSec >= 1
                    ? L.F("connview.status.lost.dur", WheelWishRule.Duration(i.WaitSec))
                    : L.T("connview.status.lost");
                var retry = Named(i.Retry);
                // The retry text is capitalized and given a trailing period before being inserted
                // into the note.
                var stopped = retry != null
                    ? L.F("connview.note.stopped.retry", Cap(retry) + ".")
                    : L.T("connview.note.stopped.back");
                // Scan-failure advice replaces the retry note only while the adapter is on. With
                // the radio off, that advice would not apply.
                if (i.ScanBroken && i.AdapterOn)
                    stopped = ScanFailWatch.Advice;
                return new ConnectCard(ConnectKind.Lost, name, note,
                    stopped,
                    L.T("connview.btn.stopwait"), ConnectAction.Disconnect);
            }

            // Хотим конкретное колесо и ещё не нашли: ждём его возвращения или только что
            // запустили подключение. Карточка остаётся и при выключенном радио.
            if (i.Wanted || i.Waiting)
            {
                var name = Named(i.WishTitle) ?? Named(i.LastTitle) ?? L.T("connview.wheel");
                // Checks run in turn. Adapter off wins. Wanted without Waiting shows plain
                // waiting. Under one second WaitFresh picks waiting or lost text. Otherwise the
                // same choice is made with a duration, e.g. WaitSec 95 formatted by
                // WheelWishRule.Duration.
                var status = !i.AdapterOn ? L.T("connview.status.bt.off")
                           : !i.Waiting ? L.T("connview.status.waiting")
                           : i.WaitSec < 1 ? (i.WaitFresh ? L.T("connview.status.waiting") : L.T("connview.status.lost"))
                           : (i.WaitFresh
                                ? L.F("connview.status.waiting.dur", WheelWishRule.Duration(i.WaitSec))
                                : L.F("connview.status.lost.dur", WheelWishRule.Duration(i.WaitSec)));
                // Радио включено, но поиск сбоит — подсказываем перезапустить Bluetooth.
                var waiting = !i.AdapterOn ? NoteBluetoothOff
                            : i.ScanBroken ? ScanFailWatch.Advice
                            : NoteWaiting;
                return new ConnectCard(ConnectKind.Waiting, name, status,
                    waiting, L.T("connview.btn.stopwait"), ConnectAction.Disconnect);
            }

            // With at least one remembered wheel, the button reconnects to the last one. The note
            // names that wheel only if its title is non-blank.
            if (i.Known > 0)
            {
                var last = Named(i.LastTitle);
                var note = last == null ? L.T("connview.note.off.noname")
                                        : L.F("connview.note.off.last", last);
                return new ConnectCard(ConnectKind.Off, TitleOff, StatusOff,
                    note, L.T("connview.btn.connect"), ConnectAction.ConnectLast);
            }

            // No known wheels and no scan running: the button offers to start a search. The next
            // return covers a scan already in progress and offers to stop it.
            if (!i.Scanning)
                return new ConnectCard(ConnectKind.NoWheels, TitleOff,
                    L.T("connview.status.nowheels"),
                    L.T("connview.note.nowheels"), L.T("connview.btn.search"), ConnectAction.Search);

            return new ConnectCard(ConnectKind.NoWheels, TitleOff,
                L.T("connview.status.searching"),
                L.T("connview.note.searching"), L.T("connview.btn.stopsearch"), ConnectAction.StopSearch);
        }

        /// <summary>
        /// Uppercases only the first character using L.Culture. An empty string is returned
        /// unchanged, which avoids indexing s[0].
        /// </summary>
        static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0], L.Culture) + s.Substring(1);

        /// <summary>Имя, если человек его ЗАДАЛ (не пустая строка и не пробелы).</summary>
        internal static string Named(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

        /// <summary>Словами, как в адаптере, — без сырого «-101 дБм».</summary>
        public static string SignalWord(int? dbm)
        {
            // Zero or positive dBm and anything below −130 are treated as implausible readings.
            if (dbm is null || dbm >= 0 || dbm < -130) return null;
            // GoodDbm is inclusive on the weaker side. −70 and −72 give mid, −85 and −90 give
            // weak, and −60 gives good.
            if (dbm <= GoodDbm) return dbm <= -85 ? L.T("connview.signal.weak") : L.T("connview.signal.mid");
            return L.T("connview.signal.good");
        }

        /// <summary>
        /// Палочки по уровню связи, 0–4. Неправдоподобный уровень (0 дБм и выше или ниже −130) — ноль.
        /// </summary>
        public static int Bars(int dbm)
        {
            // Traced values: −55 gives 4, −65 and −70 give 3, −75 gives 2, −85 gives 1, −95 gives
            // 0. The same implausible range as SignalWord yields 0.
            if (dbm >= 0 || dbm < -130) return 0;
            if (dbm < -60)
            {
                if (dbm < GoodDbm)
                {
                    if (dbm < -80)
                    {
                        // Between −80 and −90 inclusive one bar remains; below −90 none.
                        return dbm >= -90 ? 1 : 0;
                    }
                    return 2;
                }
                return 3;
            }
            else
                return 4;
        }

        /// <summary>Строка поездки для карточки.</summary>
        public static string TripRow(bool open, int seconds, long meters, int segments)
        {
            // The trip label always comes first. For example, 3600 s, 12500 m and 3 segments adds
            // duration, 12.5 km and a segment count, joined by " · ". Under 60 s, zero metres or a
            // single segment are omitted.
            var parts = new List<string> { open ? L.T("connview.trip.open") : L.T("connview.trip") };
            if (seconds >= 60) parts.Add(WheelWishRule.Duration(seconds));
            if (meters > 0) parts.Add(SettingsSummary.Distance(meters / 1000.0));
            if (segments > 1) parts.Add(L.N("connview.trip.segments.n", segments));
            return string.Join(" · ", parts);
        }

        /// <summary>Последнее сверху — поэтому сортировка по дате ПО УБЫВАНИЮ.</summary>
        public static List<KnownWheel> Order(IEnumerable<KnownWheel> all)
            => all.OrderByDescending(w => w.LastSeenUtc, StringComparer.Ordinal).ToList();

        /// <summary>
        /// Only Idle has no fixed tag. KnownTag shows the last-seen time for it instead.
        /// </summary>
        public enum KnownState
        {
            Here,        // на связи
            Awaited,     // ждём её возвращения
            Connecting,  // подключаем
            Idle,
        }

        /// <summary>Подпись известного колеса: что с ним сейчас.</summary>
        public static string KnownTag(KnownState st, string lastSeenUtc, DateTime nowUtc)
        {
            switch (st)
            {
                case KnownState.Here:       return L.T("connview.status.online");
                case KnownState.Awaited:    return L.T("connview.known.awaited");
                case KnownState.Connecting: return L.T("connview.known.connecting");
            }
            // Reached for Idle or any unlisted value. An unparsable or blank timestamp yields an
            // empty tag.
            var seen = ParseSeen(lastSeenUtc);
            return seen is { } d ? L.F("connview.known.seen", TabTracksView.When(d, nowUtc)) : "";
        }

        /// <summary>Дата из хранилища в UTC.</summary>
        public static DateTime? ParseSeen(string s)
        {
            // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal
            // converts strings that carry an offset. Blank or invalid text returns null.
            if (string.IsNullOrWhiteSpace(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) return null;
            // The Kind is set to Utc so that later comparisons with nowUtc are not treated as
            // local time.
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        /// <summary>
        /// Вторая строка известного колеса: если человек дал своё название, показываем
        /// настоящее имя из рекламы; иначе — марку, угаданную по имени.
        /// </summary>
        public static string KnownKind(string nick, string bleName)
        {
            var n = (bleName ?? "").Trim();
            // A user nickname that differs from the advertised name, ignoring case, shows the real
            // advertised name as a second line. Otherwise the brand guessed from the advertised
            // name is shown, or nothing.
            if (!string.IsNullOrWhiteSpace(nick)
                && n.Length > 0
                && !string.Equals(nick.Trim(), n, StringComparison.OrdinalIgnoreCase))
                return n;
            return WheelNameGuess.Brand(n) ?? "";
        }

        /// <summary>Подпись найденного колеса: какой марки (угадываем по имени).</summary>
        public static string FoundSub(string bleName)
        {
            // Nameless entries get their own label before any brand guess is tried.
            if (WheelNameGuess.IsNameless(bleName)) return L.T("connview.found.nameless");
            var brand = WheelNameGuess.Brand(bleName);
            return brand is null ? L.T("connview.found.unknown") : L.F("connview.found.brand", brand);
        }

        /// <summary>Подпись кнопки поиска: что она сделает СЛЕДУЮЩИМ нажатием.</summary>
        public static string ScanButton(bool scanning, bool scannedOnce)
        {
            // The label describes the next press. While scanning it is stop. Otherwise it is
            // "again" after one scan, or the short search label the first time.
            if (!scanning) return scannedOnce ? L.T("connview.btn.again") : L.T("connview.btn.searchshort");
            return L.T("connview.btn.stop");
        }

        /// <summary>
        /// Подсказка под кнопкой поиска: почему искать нельзя, что поиск идёт,
        /// что ничего не найдено или как начать.
        /// </summary>
        public static string NearbyNote(bool connected, bool connecting, bool scanning, bool scannedOnce,
            int found, bool scanBroken = false)
        {
            // The reason scanning is blocked takes priority over every other hint.
            if (!ConnectPlan.CanScan(connected, connecting, out var whyNot)) return whyNot;
            // Поиск сбоит и ничего не нашёл — подсказываем перезапустить Bluetooth.
            if (scanBroken && found == 0 && (scanning || scannedOnce)) return ScanFailWatch.Advice;
            // Once anything has been found during a scan, no hint is shown. The list speaks for
            // itself.
            if (scanning) return found == 0 ? L.T("connview.nearby.searching") : "";
            if (!scannedOnce) return L.T("connview.nearby.hint");
            // After a finished scan, an empty note means wheels were found, and the "nothing
            // found" text appears only for zero.
            return found == 0 ? L.T("connview.nearby.empty") : "";
        }

        /// <summary>Подпись кнопки безымянных колёс: показать (со счётом) или скрыть.</summary>
        public static string NamelessToggle(int n, bool open) =>
            open ? L.T("connview.nameless.hide") : L.F("connview.nameless.show", n);
    }
}
