namespace EucAppProject.Mobile.Services;

/// <summary>
/// Одна поднятая тревога на устройстве.
/// <para>
/// Страница подтверждения <b>задаёт</b> конец окна отсчёта, сервис отправки его
/// <b>опрашивает</b>. Состояние живёт только в памяти процесса: перезапуск его сбрасывает.
/// </para>
/// </summary>
public static class FallAlarmState
{
    static readonly object Gate = new();

    static bool     _active;
    static bool     _sending;
    static DateTime _deadlineUtc;

    /// <summary>Поднята ли тревога.</summary>
    public static bool Active { get { lock (Gate) return _active; } }

    /// <summary>Отсчёт закончился, отправка уже захвачена.</summary>
    public static bool Sending { get { lock (Gate) return _active && _sending; } }

    /// <summary>
    /// Захватывает отправку: проверка и захват атомарны.
    /// </summary>
    /// <returns>true — только для первого вызова при поднятой тревоге.</returns>
    public static bool TryMarkSending()
    {
        lock (Gate)
        {
            // Only a raised alarm that is not already sending can be claimed, so just one sender
            // goes ahead.
            if (!_active || _sending) return false;
            _sending = true;
            return true;
        }
    }

    /// <summary>Поднимает тревогу и задаёт конец окна подтверждения.</summary>
    public static void Raise(DateTime nowUtc, int confirmSec)
    {
        lock (Gate)
        {
            _active      = true;
            // Raising again starts a new countdown and allows sending to be claimed again.
            _sending     = false;
            // A negative confirmSec is treated as 0, so the deadline is already reached.
            _deadlineUtc = nowUtc.AddSeconds(Math.Max(0, confirmSec));
        }
    }

    /// <summary>Снимает тревогу.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _active      = false;
            _sending     = false;
            _deadlineUtc = default;
        }
    }

    /// <summary>
    /// Секунды до конца отсчёта с округлением вверх; <c>0</c> — если тревоги нет,
    /// отправка уже идёт или время вышло.
    /// </summary>
    public static int RemainingSec(DateTime nowUtc)
    {
        lock (Gate)
        {
            if (!_active)                         return 0;
            if (_sending)                         return 0;
            var left = (_deadlineUtc - nowUtc).TotalSeconds;
            if (left <= 0)                        return 0;

            // For example, 2.1 s left is shown as 3. The cast is capped so that a far deadline
            // cannot overflow an int.
            return (int)Math.Min(int.MaxValue, Math.Ceiling(left));
        }
    }
}
