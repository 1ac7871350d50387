/*
 * Boolean settings for the skill feature, kept in MAUI Preferences. Sensors, journal and voice use
 * fixed keys. Board membership and the seen mark use keys suffixed with a normalized owner name.
 */
using Microsoft.Maui.Storage;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Настройки «Навыка». Сенсоры, журнал и голос — общие; бокс и отметка «видел» — свои у каждого владельца.</summary>
    public static class SkillPrefs
    {
        private const string SensorsKey = "skill_sensors";
        private const string BoardKey = "skill_board";
        private const string JournalKey = "skill_journal";
        private const string VoiceKey = "skill_voice";
        private const string SeenKey = "skill_seen";

        /// <summary>
        /// A missing key yields def, which is true unless given. A Preferences failure yields
        /// false, so a failing store turns every flag off, including UseSensors.
        /// </summary>
        private static bool Get(string key, bool def = true) { try { return Preferences.Get(key, def); } catch { return false; } }
        private static void Set(string key, bool v) { try { Preferences.Set(key, v); } catch { } }

        /// <summary>
        /// The owner is trimmed and lowercased: OwnerKey("skill_seen", " Abc ") gives
        /// "skill_seen_abc". A null owner gives "skill_seen_".
        /// </summary>
        public static string OwnerKey(string key, string owner) => key + "_" + (owner ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// A blank owner is never reported as seen and never marked. The seen flag defaults to
        /// false.
        /// </summary>
        public static bool SeenBy(string owner) => !string.IsNullOrWhiteSpace(owner) && Get(OwnerKey(SeenKey, owner), false);
        public static void MarkSeen(string owner) { if (!string.IsNullOrWhiteSpace(owner)) Set(OwnerKey(SeenKey, owner), true); }

        public static bool UseSensors { get => Get(SensorsKey); set => Set(SensorsKey, value); }
        public static bool InBoardOf(string owner) => Get(OwnerKey(BoardKey, owner));
        public static void SetInBoard(string owner, bool v) => Set(OwnerKey(BoardKey, owner), v);
        public static bool Journal { get => Get(JournalKey); set => Set(JournalKey, value); }
        public static bool Voice { get => Get(VoiceKey); set => Set(VoiceKey, value); }
    }
}
