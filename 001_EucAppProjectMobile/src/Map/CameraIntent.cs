namespace EucAppProject.Mobile.Map;

/// <summary>Решает, чьё намерение стоит за движением камеры: пользователя, режима следования или приказа приложения. <see cref="Command"/> открывает окно <see cref="Window"/>, <see cref="Follow"/> включает режим следования.</summary>
public sealed class CameraIntent
{
    private DateTime _until = DateTime.MinValue;
    private bool _follow;
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(3);

    /// <summary>Приложение само двигает камеру — следующее движение считается намеренным.</summary>
    public void Command(DateTime nowUtc) => _until = nowUtc + Window;
    /// <summary>Режим следования камеры за моей позицией.</summary>
    public void Follow(bool on) => _follow = on;
    public void Reset() { _until = DateTime.MinValue; _follow = false; }

    /// <summary>Конец движения камеры: true, если его вызвал пользователь (<paramref name="user"/>), режим следования или приказ за последние <see cref="Window"/>. Окно закрывается здесь — оно тратится на первое же движение.</summary>
    public bool OnMoveEnd(bool user, DateTime nowUtc)
    {
        // The window end is inclusive, so a move ending exactly three seconds after Command still
        // counts as ordered.
        var justCommanded = nowUtc <= _until;
        // The window closes on every move end, whatever the result, so one Command covers at most
        // one movement.
        _until = DateTime.MinValue;
        // Follow mode stays on until Follow(false) or Reset; it is not consumed like the window.
        return user || _follow || justCommanded;
    }
}
