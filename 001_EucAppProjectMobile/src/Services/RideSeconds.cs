namespace EucAppProject.Mobile.Services;

/// <summary>
/// Журнал поездки, разложенный по целым секундам от начала записи. Пустая секунда — NaN.
/// Скорость, ШИМ, ток, напряжение и температура — среднее по снимкам секунды (скорость по модулю);
/// координаты — последняя точка секунды; датчики телефона — посекундные сводки (−1 — нет).
/// </summary>
public sealed class RideSeconds
{
    public int Count { get; private init; }
    public double[] Kmh { get; private init; } = Array.Empty<double>();
    public double[] Pwm { get; private init; } = Array.Empty<double>();
    public double[] Amp { get; private init; } = Array.Empty<double>();
    public double[] Volt { get; private init; } = Array.Empty<double>();
    public double[] Temp { get; private init; } = Array.Empty<double>();
    public double[] Gps { get; private init; } = Array.Empty<double>();
    public double[] Lat { get; private init; } = Array.Empty<double>();
    public double[] Lon { get; private init; } = Array.Empty<double>();
    /// <summary>Качание, мg (−1 — нет сводки за секунду).</summary>
    public double[] Wob { get; private init; } = Array.Empty<double>();
    /// <summary>Рывок поворота, мрад (−1 — нет сводки за секунду).</summary>
    public double[] RotJ { get; private init; } = Array.Empty<double>();
    public bool HasImu { get; private init; }
    /// <summary>В журнале есть строки «ШИМ у предела»: их отсутствие что-то значит.</summary>
    public bool NearKnown { get; private init; }
    /// <summary>Секунды, в которые колесо было у предела ШИМ, по возрастанию.</summary>
    public IReadOnlyList<int> NearSec { get; private init; } = Array.Empty<int>();

    private int[] _imuN = Array.Empty<int>();

    public bool Moving(int i) => i >= 0 && i < Count && !double.IsNaN(Kmh[i]) && Kmh[i] >= RideSummary.MovingKmh;

    public bool ImuOk(int i) => HasImu && i >= 0 && i < Count && _imuN[i] > 0;

    public static RideSeconds Build(TelemetryLog log)
    {
        var samples = log.Samples;
        long last = -1;
        foreach (var s in samples) if (s.Ms >= 0) last = Math.Max(last, s.Ms / 1000);
        int n = (int)Math.Min(last + 1, 7L * 24 * 3600);
        if (n <= 0) return new RideSeconds { NearKnown = log.PwmNearKnown };

        double[] New(double fill) { var a = new double[n]; Array.Fill(a, fill); return a; }
        double[] kmh = New(0), pwm = New(0), amp = New(0), volt = New(0), temp = New(0), gps = New(double.NaN),
                 lat = New(double.NaN), lon = New(double.NaN), wob = New(-1), rotj = New(-1);
        var cnt = new int[n];
        var vCnt = new int[n];
        foreach (var s in samples)
        {
            if (s.Ms < 0) continue;
            int i = (int)(s.Ms / 1000);
            if (i >= n) continue;
            cnt[i]++;
            kmh[i] += Math.Abs(s.SpeedKmh);
            pwm[i] += s.PwmPercent;
            amp[i] += s.BatteryA;
            temp[i] += s.TempC;
            // A zero voltage marks an unknown pack voltage and stays out of the mean.
            if (s.VoltageV > 0) { volt[i] += s.VoltageV; vCnt[i]++; }
            if (s.Lat is { } la && s.Lon is { } lo) { lat[i] = la; lon[i] = lo; }
            if (s.GpsKmh is { } g) gps[i] = g;
        }
        for (int i = 0; i < n; i++)
        {
            if (cnt[i] == 0) { kmh[i] = pwm[i] = amp[i] = temp[i] = double.NaN; }
            else { kmh[i] /= cnt[i]; pwm[i] /= cnt[i]; amp[i] /= cnt[i]; temp[i] /= cnt[i]; }
            volt[i] = vCnt[i] == 0 ? double.NaN : volt[i] / vCnt[i];
        }
        var imuN = new int[n];
        foreach (var m in log.Imu)
        {
            if (m.Ms < 0) continue;
            int i = (int)(m.Ms / 1000);
            if (i >= n || m.N <= 0) continue;
            imuN[i] = m.N; wob[i] = m.WobMg; rotj[i] = m.RotJMrad;
        }
        var near = log.PwmNear.Where(ms => ms >= 0).Select(ms => (int)(ms / 1000)).Distinct().OrderBy(x => x).ToList();
        return new RideSeconds
        {
            Count = n, Kmh = kmh, Pwm = pwm, Amp = amp, Volt = volt, Temp = temp, Gps = gps, Lat = lat, Lon = lon,
            Wob = wob, RotJ = rotj, _imuN = imuN, HasImu = log.Imu.Count > 0, NearKnown = log.PwmNearKnown, NearSec = near,
        };
    }
}
