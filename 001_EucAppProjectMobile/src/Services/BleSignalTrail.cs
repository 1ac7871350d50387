using System.Linq;

namespace EucAppProject.Mobile.Services;

/// <summary>Замеры уровня сигнала колеса за последнюю минуту: по ним видно, падал ли сигнал перед обрывом.</summary>
public sealed class BleSignalTrail
{
    /// <summary>Сколько секунд хранятся замеры.</summary>
    public const int KeepSec = 60;
    /// <summary>Порог слабого сигнала, дБм.</summary>
    public const int WeakDbm = -85;
    /// <summary>На сколько дБ должен просесть сигнал, чтобы считаться падавшим.</summary>
    public const int FallDb = 10;

    private readonly object _gate = new();
    private readonly LinkedList<(DateTime At, int Dbm)> _pts = new();

    /// <summary>Неотрицательные и невозможно малые значения не пишутся.</summary>
    public void Add(DateTime utc, int dbm)
    {
        // Readings of 0 dBm or above, and those below -130 dBm, are dropped before the lock is
        // taken.
        if (dbm >= 0 || dbm < -130) return;
        lock (_gate)
        {
            _pts.AddLast((utc, dbm));
            // Pruning is measured from the new reading's time, not the wall clock. Points more
            // than 60 s older than it are removed from the front.
            while (_pts.Count > 0 && (utc - _pts.First!.Value.At).TotalSeconds > KeepSec)
                _pts.RemoveFirst();
        }
    }

    public void Clear()
    {
        lock (_gate) _pts.Clear();
    }

    /// <summary>Последний замер, как бы давно он ни был.</summary>
    public int? Last
    {
        get
        {
            lock (_gate)
                return _pts.Count != 0 ? _pts.Last!.Value.Dbm : null;
        }
    }

    // Допустимый возраст свежего замера, с.
    public const int FreshSec = 10;

    /// <summary>Последний замер, только если он не старше <see cref="FreshSec"/>.</summary>
    public int? LastFresh(DateTime nowUtc)
    {
        lock (_gate)
        {
            if (_pts.Count == 0) return null;
            var (at, dbm) = _pts.Last!.Value;
            double age = (nowUtc - at).TotalSeconds;
            // Up to 1 s in the future is still accepted as fresh.
            return age >= -1 && age <= FreshSec ? dbm : null;
        }
    }

    /// <summary>Порог и просадка, при которых сигнал считается угасшим.</summary>
    public const int FadedDbm   = -90;
    public const int FadedDropDb = 8;
    public const int FadedHeadN = 10;     // сколько замеров берётся из начала окна
    public const int FadedTailN = 5;      // сколько замеров берётся из конца окна

    /// <summary>Сигнал угас: медиана конца окна не выше <see cref="FadedDbm"/> и ниже медианы начала окна не меньше чем на <see cref="FadedDropDb"/>.</summary>
    public bool Faded(DateTime nowUtc, int seconds = 30)
    {
        lock (_gate)
        {
            var xs = _pts.Where(p => (nowUtc - p.At).TotalSeconds <= seconds)
                         .Select(p => p.Dbm).ToList();
            int n = xs.Count;
            // The tail is a third of the window, at least 1 and at most 5, and the head takes up
            // to 10 of the rest. Example: 12 points give a tail of 4 and a head of 8. A single
            // point gives a head of 0, so the method returns false.
            int tail = Math.Min(FadedTailN, Math.Max(1, n / 3));
            int head = Math.Min(FadedHeadN, n - tail);
            if (head < 1) return false;
            // tailMed is taken from the last tail points and headMed from the first head points.
            // The test compares the end of the window against its start.
            double tailMed = Median(xs.Skip(n - tail));
            double headMed = Median(xs.Take(head));
            return tailMed <= FadedDbm
                && headMed - tailMed >= FadedDropDb;
        }
    }

    private static double Median(IEnumerable<int> xs)
    {
        var s = xs.OrderBy(x => x).ToList();
        if (s.Count == 0) return double.NaN;
        // An even count averages the two middle values: -85 and -80 give -82.5.
        return s.Count % 2 == 1 ? s[s.Count / 2] : (s[s.Count / 2 - 1] + s[s.Count / 2]) / 2.0;
    }

    /// <summary>Сигнал за последние секунды перед обрывом: падал, был на грани или ровный, с разбросом и последними замерами.</summary>
    public string Describe(DateTime nowUtc, int seconds = 30)
    {
        List<(DateTime At, int Dbm)> pts;
        lock (_gate)
            pts = _pts.Where(p => (nowUtc - p.At).TotalSeconds <= seconds).ToList();

        if (pts.Count == 0)
            return "сигнал до обрыва: замеров нет";

        // Последние 5 с против остального окна.
        var recent = pts.Where(p => (nowUtc - p.At).TotalSeconds <= 5).Select(p => p.Dbm).ToList();
        // Points exactly 5 s old fall into the recent group, not this one.
        var earlier = pts.Where(p => (nowUtc - p.At).TotalSeconds >  5).Select(p => p.Dbm).ToList();

        string verdict;
        // A fall needs readings on both sides of the 5 s mark. Otherwise only the weak threshold
        // is checked.
        if (recent.Count > 0 && earlier.Count > 0
            && earlier.Average() - recent.Average() >= FallDb)
            verdict = "падал";
        else if (recent.Count > 0 && recent.Min() <= WeakDbm)
            verdict = "был на грани";
        else
            verdict = "ровный";

        // At most the last 10 readings are shown, oldest first.
        string tail = string.Join(" ", pts.Skip(Math.Max(0, pts.Count - 10)).Select(p => p.Dbm));
        // The maximum comes first, so the range reads from the strongest to the weakest reading.
        return $"сигнал за {seconds} с до обрыва {verdict}: от {pts.Max(p => p.Dbm)} до {pts.Min(p => p.Dbm)} дБм, последние: {tail}";
    }
}
