namespace EucAppProject.Mobile.Services;

/// <summary>Одно деление шкалы: центр, ширина, горит ли.</summary>
public readonly record struct DialSegment(double CenterDeg, double WidthDeg, bool Lit);

/// <summary>Шкала спидометра: геометрия чистыми данными, без холста.
/// Дуга — <see cref="SweepDeg"/> градусов; скорость идёт от
/// <see cref="StartSpeedDeg"/> с убыванием угла, загрузка PWM — от
/// <see cref="StartPwmDeg"/> с возрастанием.</summary>
public static class RideDial
{
    /// <summary>Верхняя граница шкалы скорости.</summary>
    public const double SpeedMaxKmh = 100;
    /// <summary>Делений на шкале скорости.</summary>
    public const int Segments = 38;

    public const double StartSpeedDeg = 225;
    public const double StartPwmDeg = -45;
    public const double SweepDeg = 270;

    // Пороги загрузки PWM, %.
    public const double WarnPwm = 60;
    public const double HotPwm = 80;

    /// <summary>Доля 0..1; неконечное значение считается нулём.</summary>
    private static double Frac(double v, double max) =>
        Math.Clamp(double.IsFinite(v) ? v / max : 0, 0, 1);

    /// <summary>Стрелка скорости: угол убывает с ростом скорости (по модулю),
    /// выше верхней границы — зажат.</summary>
    public static double SpeedAngle(double kmh) =>
        StartSpeedDeg - SweepDeg * Frac(Math.Abs(kmh), SpeedMaxKmh);

    /// <summary>Стрелка загрузки: угол растёт с долей PWM, зажатой в 0..1.</summary>
    public static double PwmAngle(double pwm) =>
        StartPwmDeg + SweepDeg * Frac(pwm, SpeedMaxKmh);

    /// <summary>Деления шкалы скорости: горят те, чей центр не выше текущей
    /// скорости по модулю.</summary>
    public static IReadOnlyList<DialSegment> SpeedSegments(double kmh)
    {
        var arr = new DialSegment[Segments];
        // Ширина деления — две трети шага, остальное — зазор.
        double width = SweepDeg / Segments * 2.0 / 3.0;
        double abs = Math.Abs(double.IsFinite(kmh) ? kmh : 0);
        for (int i = 0; i < Segments; i++)
        {
            // Segment centres sit at half-step fractions; the first covers about 1.3 km/h, the
            // last about 98.7 km/h.
            double f = (i + 0.5) / Segments;
            // A segment lights when the speed at its centre is at or below the current speed; at
            // 50 km/h the first 19 segments are lit.
            arr[i] = new DialSegment(StartSpeedDeg - SweepDeg * f, width, f * SpeedMaxKmh <= abs);
        }
        return arr;
    }

    /// <summary>Тон загрузки: от <see cref="WarnPwm"/> — внимание, от
    /// <see cref="HotPwm"/> — перегрев.</summary>
    public static PwmTone Tone(double pwm) =>
        pwm >= HotPwm ? PwmTone.Hot :
        pwm >= WarnPwm ? PwmTone.Warn : PwmTone.Calm;

    /// <summary>Горящая часть дуги PWM в градусах.</summary>
    public static double PwmSweep(double pwm) => SweepDeg * Frac(pwm, SpeedMaxKmh);
}
