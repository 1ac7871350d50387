using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;
using SQLite;

namespace EucAppProject.Mobile.Services
{
    // Настройки live-трансляции, хранимые в Preferences.
    public static class LiveBroadcastSettings
    {
        const string KEnabled = "live_enabled";               // тумблер "live-трансляция"
        const string KAutoOffHours = "live_auto_off_hours";   // авто-выключение через N ч (0 = никогда)
        const string KStartedAtUtc = "live_started_at_utc";   // когда включили (UTC)
        public const int AutoOffHoursMin = 0;                 // 0 = не выключать автоматически
        public const int AutoOffHoursMax = 12;

        public const double StandStillSpeedKmh = 2;

        // Как часто телефон шлёт точку на сервер.
        public const int UplinkIdleMs   = 30_000;             // стоим - незачем чаще
        public const int UplinkMovingMs = 12_000;             // еду
        public const int UplinkHuntMs   = 2_500;

        // 0 = нет, 1 = лиса, 2 = охотник. Любое другое сохранённое значение читается как 0.
        public const int RoleNone   = 0;
        public const int RoleFox    = 1;
        public const int RoleHunter = 2;

        const string KRole = "live_role";
        const string KFileLog = "live_file_log";

        const string KGpsAlarm = "live_gps_alarm";              // будить при потере GPS
        const string KGpsAlarmSilence = "live_gps_alarm_silence"; // сколько молчать после
        const string KGpsAlarmAccuracy = "live_gps_alarm_accuracy"; // точность, при которой GPS "живой"

        const string KVoice = "live_voice";

        const string KVoiceHunt = "live_voice_hunt";

        const string KVoicePulseMin = "live_voice_pulse_min";

        const string KFollowCamera = "live_follow";

        public static bool Enabled {
            get => Preferences.Get(KEnabled, false);
            set => Preferences.Set(KEnabled, value);
        }

        public static int AutoOffHours {
            // Both the stored value and the value read back are clamped to 0..12, so an
            // out-of-range value already saved still reads as a valid number of hours.
            get => ClampI(Preferences.Get(KAutoOffHours, 4), AutoOffHoursMin, AutoOffHoursMax);
            set => Preferences.Set(KAutoOffHours, ClampI(value, AutoOffHoursMin, AutoOffHoursMax));
        }

        public static DateTime? StartedAtUtc {
            get {
                var s = Preferences.Get(KStartedAtUtc, "");
                return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal
                                                | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                    ? d : null;
            }
            set {
                // The value is stored as round-trip "o" text in UTC. The getter reads it back with
                // AssumeUniversal and AdjustToUniversal, so text with no offset is still taken as
                // UTC.
                if (value is DateTime d) Preferences.Set(KStartedAtUtc, d.ToUniversalTime().ToString("o"));
                else Preferences.Remove(KStartedAtUtc);
            }
        }

        /// <summary>Должен ли уже выключиться вещатель по таймеру. 0 = никогда.</summary>
        public static bool IsAutoOffDue()
        {
            if (AutoOffHours <= 0) return false;
            if (StartedAtUtc is not DateTime started) return false;
            // Example: when AutoOffHours is 4 and StartedAtUtc is 10:00 UTC, this becomes true
            // from 14:00 UTC onward. With no start time saved, the broadcast never turns off on
            // its own.
            return (DateTime.UtcNow - started) >= TimeSpan.FromHours(AutoOffHours);
        }

        // ===================== настройки записи и логов =====================

        public static int Role
        {
            get
            {
                var r = Preferences.Get(KRole, RoleNone);
                // Any saved role other than 0, 1 or 2 reads as RoleNone, and the setter stores
                // such a value as RoleNone too.
                return r is RoleNone or RoleFox or RoleHunter ? r : RoleNone;
            }
            set => Preferences.Set(KRole, value is RoleNone or RoleFox or RoleHunter ? value : RoleNone);
        }
    
        // === File log (optional) ===
        public static bool FileLog { get => Preferences.Get(KFileLog, false); set => Preferences.Set(KFileLog, value); }

        public static bool Voice {
            get => Preferences.Get(KVoice, true);
            set => Preferences.Set(KVoice, value);
        }

        public static bool VoiceHunt {
            get => Preferences.Get(KVoiceHunt, true);
            set => Preferences.Set(KVoiceHunt, value);
        }

        public static int VoicePulseMinutes {
            get => Preferences.Get(KVoicePulseMin, 10);
            set => Preferences.Set(KVoicePulseMin, value);
        }

        /// <summary>Будить, если GPS мёртв.</summary>
        public static bool GpsAlarm {
            get => Preferences.Get(KGpsAlarm, true);
            set => Preferences.Set(KGpsAlarm, value);
        }

        /// <summary>Сколько ещё молчать после того, как сигнал назад жив.</summary>
        public static int GpsAlarmSilenceSec {
            get => Preferences.Get(KGpsAlarmSilence, 15);
            set => Preferences.Set(KGpsAlarmSilence, value);
        }

        public static double GpsAlarmAccuracyM {
            // Accuracy is a double, so it goes through PrefNumber instead of Preferences.Get like
            // the int and bool settings. The default is 50 m.
            get => PrefNumber.Read(MauiNumPrefs.Instance, KGpsAlarmAccuracy, 50);
            set => PrefNumber.Write(MauiNumPrefs.Instance, KGpsAlarmAccuracy, value);
        }

        public static bool FollowCamera {
            get => Preferences.Get(KFollowCamera, true);
            set => Preferences.Set(KFollowCamera, value);
        }
    
        static int ClampI(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
    }


    public sealed class LiveFollowRule
    {
        public const int DefaultPauseSec = 60;
        public const double DefaultUserMoveM = 30;
        public const int DefaultTargetMemorySec = 10;

        readonly int _pauseSec;
        readonly double _userMoveM;
        readonly int _targetMemorySec;        // сколько помним собственный толчок

        readonly List<(double lat, double lon, DateTime utc)> _targets = new();
        DateTime? _pausedAtUtc;
        bool _gpsWasLost;                     // to detect returning from GPS-lost
        bool _everSent;

        public LiveFollowRule(bool enabled, int pauseSec = DefaultPauseSec,
                              double userMoveM = DefaultUserMoveM,
                              int targetMemorySec = DefaultTargetMemorySec)
        {
            Enabled = enabled;
            // A pause of 0 means IsPaused is never true, so manual pans never stop following. The
            // minimums of 1 on the next two lines keep the push-match radius and target memory
            // above zero.
            _pauseSec = Math.Max(0, pauseSec);
            _userMoveM = Math.Max(1, userMoveM);
            _targetMemorySec = Math.Max(1, targetMemorySec);
        }

        /// <summary>Уважать свободу рук.</summary>
        public bool Enabled { get; set; }

        /// <summary>Автомат сейчас не трогает рук: только что повели своими.</summary>
        public bool IsPaused(DateTime nowUtc)
            => _pausedAtUtc is DateTime p && (nowUtc - p).TotalSeconds < _pauseSec;

        /// <summary>Сколько секунд паузы ещё осталось. 0 - паузы нет.</summary>
        public int PauseLeftSec(DateTime nowUtc)
        {
            if (_pausedAtUtc is not DateTime p) return 0;
            return Math.Max(0, _pauseSec - (int)(nowUtc - p).TotalSeconds);
        }

        /// <summary>
        /// Камера ушла сама. Своевольный отлёт останавливает автомат; толчок, который послали
        /// мы сами от фикса, только освобождает старый якорь.
        /// </summary>
        public void OnCameraChanged(double lat, double lon, DateTime nowUtc)
        {
            if (!Enabled) return;
            // Until NoteSent has run at least once, no camera move can be our own push, so map
            // changes before the first follow step never start a pause.
            if (!_everSent) return;
            ForgetOldTargets(nowUtc);
            // A camera move within _userMoveM of any target sent in the last _targetMemorySec
            // seconds counts as our own push and is ignored; anything farther counts as a manual
            // pan and starts the pause. Example: with the defaults, a move landing 25 m from a
            // target sent 4 s ago is ours, and one landing 40 m away pauses following for 60 s.
            foreach (var t in _targets)
                if (CaptureRejectGuard.DistanceM(t.lat, t.lon, lat, lon) <= _userMoveM) return;   // это наш толчок
            _pausedAtUtc = nowUtc;
        }

        /// <summary>Запомнить точку, к которой камеру повели мы сами.</summary>
        public void NoteSent(double lat, double lon, DateTime nowUtc)
        {
            _everSent = true;
            _targets.Add((lat, lon, nowUtc));
            ForgetOldTargets(nowUtc);
        }

        /// <summary>Было "показать меня": дальше опять следить.</summary>
        public void OnLocateButton()
            => _pausedAtUtc = null;

        /// <summary>GPS lost in the loop.</summary>
        public void NoteGpsLost()
            => _gpsWasLost = true;

        /// <summary>An accepted fix arrived in the loop.</summary>
        public Move OnFix(bool gpsLost, DateTime nowUtc)
        {
            // Returning from lost GPS recenters once.
            bool recenter = _gpsWasLost && !gpsLost;
            // This flag is updated even while Enabled is false, so switching following back on
            // does not replay an old GPS-loss recenter.
            _gpsWasLost = gpsLost;
            if (!Enabled) return Move.None;
            // Recenter overrides a running manual pause, so the rider is brought back into view
            // once after GPS returns.
            if (recenter) { _pausedAtUtc = null; return Move.Recenter; }   // back from lost GPS
            if (IsPaused(nowUtc)) return Move.None;
            // Once the pause has run out it is cleared here, so PauseLeftSec goes back to 0 and
            // does not keep counting down from a stale timestamp.
            _pausedAtUtc = null;
            return Move.Follow;
        }

        void ForgetOldTargets(DateTime nowUtc)
            => _targets.RemoveAll(t => (nowUtc - t.utc).TotalSeconds > _targetMemorySec);

        public enum Move { None, Follow, Recenter }
    }

    public static class LiveStaleRule
    {
        /// <summary>Сколько секунд последняя известная точка считается свежей.</summary>
        public const int LastKnownFreshSec = 120;

        /// <summary>Макс. возраст последней точки для повторной отправки в движении, с.</summary>
        public const int ResendMaxAgeSec = 120;

        /// <summary>
        /// Max age of the last known point for a catch-up resend during a CONFIRMED STAND
        /// (last real-fix speed close to 0).
        /// </summary>
        public const int ResendStandMaxAgeSec = 1800;   // 30 min

        // <3 = стоим
        public const double StandKmh = 3;

        public static string HiddenPhrase => L.T("voice.stale.hidden");

        /// <summary>Свежа ли последняя известная точка.</summary>
        public static bool FreshLastKnown(DateTime fixUtc, DateTime nowUtc)
        {
            var age = (nowUtc - fixUtc).TotalSeconds;
            // A fix up to 60 s in the future still counts as fresh, which allows for clock skew
            // between the fix time and the phone clock; anything further ahead is rejected.
            return age <= LastKnownFreshSec && age >= -60;
        }

        /// <summary>
        /// Макс. возраст последней точки, по которой ещё стоит догонять - по скорости
        /// последнего настоящего фикса.
        /// </summary>
        public static int ResendLimitSec(double? lastRealFixKmh)
            => lastRealFixKmh is double k and >= 0 and < StandKmh ? ResendStandMaxAgeSec : ResendMaxAgeSec;

        /// <summary>Стоит ли повторно отправить последнюю точку: не старше ResendLimitSec.</summary>
        public static bool MayResend(DateTime? posFixUtc, DateTime nowUtc, double? lastRealFixKmh = null)
            => posFixUtc is DateTime t && (nowUtc - t).TotalSeconds <= ResendLimitSec(lastRealFixKmh);
    }

    public sealed class LocalPointStore
    {
        static string DbPath => Path.Combine(FileSystem.AppDataDirectory, "points.db");
        SQLiteAsyncConnection _db;
        bool _ready;

        readonly SemaphoreSlim _initLock = new(1, 1);

        async Task<SQLiteAsyncConnection> GetDbAsync()
        {
            // This fast path skips the lock once the connection is built. The same check is
            // repeated under the lock so that two callers arriving together open only one
            // connection.
            if (_ready && _db != null) return _db;
            await _initLock.WaitAsync();
            try
            {
                if (_ready && _db != null) return _db;

                const SQLiteOpenFlags flags =
                    SQLiteOpenFlags.ReadWrite |
                    SQLiteOpenFlags.Create |
                    SQLiteOpenFlags.SharedCache;
                var conn = new SQLiteAsyncConnection(DbPath, flags, storeDateTimeAsTicks: true);
                // CreateTableAsync runs before _ready is set, so no caller gets a connection that
                // has no table yet. If it throws, _ready stays false and the next call tries
                // again.
                await conn.CreateTableAsync<LocalUserPoint>();
                _db = conn;
                _ready = true;
                return conn;
            }
            finally
            {
                _initLock.Release();
            }
        }

        public async Task<LocalUserPoint> AddAsync(string kind, string title, string description, double lat, double lon)
        {
            var db = await GetDbAsync();
            // CreatedUtc is set from UtcNow, and the connection uses storeDateTimeAsUtc, so the
            // newest-first ordering in GetAllAsync compares values on one clock.
            var p = new LocalUserPoint
            {
                Kind = kind,
                Title = title,
                Description = description,
                Lat = lat,
                Lon = lon,
                CreatedUtc = DateTime.UtcNow
            };
            // Id is auto-increment, so it is filled in on p by the insert, and the returned object
            // can be passed to DeleteAsync.
            await db.InsertAsync(p);
            return p;
        }

        public async Task<List<LocalUserPoint>> GetAllAsync()
        {
            var db = await GetDbAsync();
            return await db.Table<LocalUserPoint>().OrderByDescending(p => p.CreatedUtc).ToListAsync();
        }

        public async Task DeleteAsync(int id)
        {
            var db = await GetDbAsync();
            // Deleting an id that does not exist removes no rows.
            await db.DeleteAsync<LocalUserPoint>(id);
        }
    }

    public sealed class LocalUserPoint
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string Kind { get; set; } = "";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";

        public double Lat { get; set; }
        public double Lon { get; set; }
        public DateTime CreatedUtc { get; set; }
    }
}
