using System;
using System.Collections.Generic;
using System.Linq;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Правила списка «Люди».</summary>
    public static class PeopleListRules
    {
        public const string SortName = "name";
        public const string SortDate = "date";
        public const string SortSeen = "seen";

        /// <summary>
        /// Trimming and lowercasing the needle once lets Matches and Sort compare it with
        /// lowercased fields without redoing the work.
        /// </summary>
        public static string NormalizeNeedle(string text) => (text ?? "").Trim().ToLowerInvariant();

        /// <summary>Клиентский фильтр: оба поля в ToLowerInvariant.</summary>
        public static bool Matches(string? nickname, string? displayName, string needle)
        {
            // An empty needle matches everyone.
            if (needle.Length == 0) return true;
            if (nickname is not null && nickname.ToLowerInvariant().Contains(needle)) return true;
            if (displayName is not null && displayName.ToLowerInvariant().Contains(needle)) return true;
            return false;
        }

        /// <summary>SortName: если есть текст — префикс ника выше (остальное остается по нику); без текста — строго по нику.
        /// SortDate — по дате добавления; SortSeen — по активности.
        /// Последний тай-брейк — по Id, чтобы порядок был стабильным между страницами.</summary>
        public static List<UserSearchItemDto> Sort(IEnumerable<UserSearchItemDto> items, string sort, string needle)
        {
            bool byDate = sort == SortDate;
            IOrderedEnumerable<UserSearchItemDto> q;
            if (sort == SortSeen)
            {
                // For the seen sort with text, nickname-prefix matches come first, then online
                // users, then the latest LastSeenAt; users with no LastSeenAt sort last.
                q = needle.Length > 0
                    ? items.OrderByDescending(u => (u.Nickname ?? "").ToLowerInvariant().StartsWith(needle))
                           .ThenByDescending(u => u.Online)
                           .ThenByDescending(u => u.LastSeenAt ?? DateTime.MinValue)
                    : items.OrderByDescending(u => u.Online)
                           .ThenByDescending(u => u.LastSeenAt ?? DateTime.MinValue);
                q = q.ThenBy(u => u.Nickname ?? "", StringComparer.OrdinalIgnoreCase);
            }
            else if (needle.Length > 0)
            {
                // With text, nickname-prefix matches rank above matches that are only substrings
                // or in the display name.
                q = items.OrderByDescending(u => (u.Nickname ?? "").ToLowerInvariant().StartsWith(needle));
                q = byDate ? q.ThenByDescending(u => u.CreatedAt)
                           : q.ThenBy(u => u.Nickname ?? "", StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                q = byDate ? items.OrderByDescending(u => u.CreatedAt)
                           : items.OrderBy(u => u.Nickname ?? "", StringComparer.OrdinalIgnoreCase);
            }
            // Id is the final tiebreak, so equal keys keep the same order from page to page.
            return q.ThenBy(u => u.Id).ToList();
        }

        /// <summary>Дата регистрации под строкой: сервер шлет UTC — приводим к локальной, чтобы дата совпадала
        /// с профилем и настройками. Пустую или слишком старую дату не показываем.</summary>
        public static string Registered(DateTime createdAtUtc)
        {
            // Default dates and dates before 2000 count as missing and give an empty string.
            if (createdAtUtc == default || createdAtUtc.Year < 2000) return "";
            // Only values marked UTC are converted; Local and Unspecified values are shown as they
            // are.
            var local = createdAtUtc.Kind == DateTimeKind.Utc ? createdAtUtc.ToLocalTime() : createdAtUtc;
            return L.F("w8d.people.since", local.ToString("dd.MM.yyyy"));
        }

        /// <summary>Вторая строка карточки: «модель колеса · с DD.MM.YYYY» либо пусто, без хвостов-пустышек.</summary>
        public static string SubLine(UserSearchItemDto u)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(u.WheelModel)) parts.Add(u.WheelModel.Trim());
            var reg = Registered(u.CreatedAt);
            if (reg.Length > 0) parts.Add(reg);
            return string.Join(" · ", parts);
        }

        /// <summary>Строка присутствия: «В сети» или описание последнего визита, с иконкой платформы.
        /// Старый сервер полей не шлет — строка пустая, в списке ничего лишнего.</summary>
        public static string PresenceLine(UserSearchItemDto u, DateTime nowUtc)
        {
            // When both presence fields are absent nothing is shown, not even offline text.
            if (!u.LastSeenAt.HasValue && string.IsNullOrWhiteSpace(u.LastPlatform)) return "";
            string t = u.Online ? L.T("usearch.pres.online") : PresenceRule.Describe(u.LastSeenAt, nowUtc);
            string ico = PresenceRule.PlatformIcon(u.LastPlatform);
            return ico.Length > 0 ? ico + " " + t : t;
        }
    }
}
