using System;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// Выбор эндпоинта для тика: конверт /api/body или прежний путь.
///
/// Ответ 404 или 405 означает, что коллектор старее: такой ответ помечает коллектор пропавшим,
/// пропавший пробуется снова не раньше чем через <see cref="RecheckHours"/> часов, ответ 2xx снимает
/// пометку. Состояние не сохраняется между запусками.
/// </summary>
public sealed class BodyRoute
{
    /// <summary>
    /// The retry window is measured from the latest 404 or 405, so each new 404 or 405 restarts the
    /// 6 hours.
    /// </summary>
    public const int RecheckHours = 6;
    readonly object _gate = new();
    DateTime _missingSinceUtc;

    /// <summary>Коллектор помечен пропавшим.</summary>
    public bool Missing { get; private set; }

    /// <summary>
    /// Слать ли тик в /api/body: да, если коллектор не помечен пропавшим или с пометки прошло
    /// не меньше <see cref="RecheckHours"/> часов.
    /// </summary>
    public bool UseBody(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (!Missing) return true;
            // Once 6 hours have passed every tick tries /api/body again, and Missing stays true
            // until a 2xx arrives.
            return (nowUtc - _missingSinceUtc).TotalHours >= RecheckHours;
        }
    }

    /// <summary>
    /// Учитывает ответ коллектора на тик: 404/405 — помечает пропажу и возвращает true;
    /// 2xx — снимает пометку; на прочие коды состояние не меняется. Возвращает, помечена ли пропажа этим ответом.
    /// </summary>
    public bool OnBodyAnswer(int code, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (code == 404 || code == 405)
            {
                Missing = true;
                _missingSinceUtc = nowUtc;
                return true;
            }
            // Other codes, such as 500 or 3xx, leave the flag and its timestamp unchanged.
            if (code >= 200 && code < 300) Missing = false;
            return false;
        }
    }
}
