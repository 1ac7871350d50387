using System;
using System.Collections.Generic;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Services
{
    /// <summary>Подписи выбора для назначения роли модератора.</summary>
    public static class RoleAssignRules
    {
        /// <summary>Подпись на пункт: имя или ник, затем PeopleListRules.SubLine.
        /// Коллизии делаем уникальными: одинаковые подписи = назначение наугад.</summary>
        public static List<string> Labels(IReadOnlyList<UserSearchItemDto> users)
        {
            var list = new List<string>(users.Count);
            foreach (var u in users)
            {
                // DisplayName wins even when it is blank, since only null falls back to the
                // nickname.
                string head = ((u.DisplayName ?? u.Nickname) ?? "").Trim();
                string sub = PeopleListRules.SubLine(u);
                string selectedLabel = sub.Length > 0 ? head + " · " + sub : head;
                string unique = selectedLabel;
                int bump = 2;
                // Duplicate labels get (2), (3) and so on, so each choice in the picker maps to
                // one user.
                while (list.Contains(unique)) { unique = selectedLabel + " (" + bump + ")"; bump++; }
                list.Add(unique);
            }
            return list;
        }
    }
}
