/*
 * Sorting choices for ride lists, and text formatting for distance, duration, speed and point
 * counts. Options are shown by localized label and mapped back from it, saved as an int in
 * Preferences, and applied to server ride summaries. The local option list leaves out the distance
 * sorts. The converters and TrackView turn numbers into text and unit pairs.
 */
namespace EucAppProject.Mobile.Services;

public static class TrackSort
{
    public enum Option { DateDesc, DateAsc, DistDesc, DistAsc, PointsDesc, PointsAsc, NameAsc, NameDesc }

    /// <summary>
    /// Any value outside the enum gets the short date label.
    /// </summary>
    public static string Label(Option o) => o switch
    {
        Option.DateDesc => L.T("trksort.date_desc"),
        Option.DateAsc => L.T("trksort.date_asc"),
        Option.DistDesc => L.T("trksort.dist_desc"),
        Option.DistAsc => L.T("trksort.dist_asc"),
        Option.PointsDesc => L.T("trksort.points_desc"),
        Option.PointsAsc => L.T("trksort.points_asc"),
        Option.NameAsc => L.T("trksort.name_asc"),
        Option.NameDesc => L.T("trksort.name_desc"),
        _ => L.T("trksort.date_short"),
    };

    /// <summary>
    /// Each access builds a new array, so a caller cannot change what others receive.
    /// </summary>
    public static Option[] OnlineOptions => new[] { Option.DateDesc, Option.DateAsc, Option.DistDesc, Option.DistAsc, Option.PointsDesc, Option.PointsAsc, Option.NameAsc, Option.NameDesc };
    public static Option[] LocalOptions => new[] { Option.DateDesc, Option.DateAsc, Option.PointsDesc, Option.PointsAsc, Option.NameAsc, Option.NameDesc };

    /// <summary>
    /// A stored int that is not a defined option, or any Preferences error, gives the fallback.
    /// </summary>
    public static Option Load(string prefKey, Option fallback = Option.DateDesc)
    {
        try
        {
            int v = Preferences.Get(prefKey, (int)fallback);
            return Enum.IsDefined(typeof(Option), v) ? (Option)v : fallback;
        }
        catch { return fallback; }
    }

    public static void Save(string prefKey, Option o)
    {
        try { Preferences.Set(prefKey, (int)o); } catch { }
    }

    /// <summary>
    /// Matches against the current localized labels, so a label saved under another language fails;
    /// on failure the result is DateDesc.
    /// </summary>
    public static bool TryFromLabel(string label, Option[] among, out Option result)
    {
        result = Option.DateDesc;
        if (string.IsNullOrEmpty(label)) return false;
        foreach (var o in among)
            if (Label(o) == label) { result = o; return true; }
        return false;
    }

    /// <summary>
    /// DateDesc and any unlisted value sort newest first. Name sorts ignore case under the current
    /// culture. OrderBy is stable, so ties keep their input order.
    /// </summary>
    public static List<EucAppProject.Shared.RideSummaryDto> ApplyOnline(IEnumerable<EucAppProject.Shared.RideSummaryDto> src, Option o)
        => o switch
        {
            Option.DateAsc => src.OrderBy(r => r.StartedAt).ToList(),
            Option.DistDesc => src.OrderByDescending(r => r.DistanceKm).ToList(),
            Option.DistAsc => src.OrderBy(r => r.DistanceKm).ToList(),
            Option.PointsDesc => src.OrderByDescending(r => r.PointCount).ToList(),
            Option.PointsAsc => src.OrderBy(r => r.PointCount).ToList(),
            Option.NameAsc => src.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            Option.NameDesc => src.OrderByDescending(r => r.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => src.OrderByDescending(r => r.StartedAt).ToList(),
        };
}

public sealed class KmTextConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only numeric types are shown; anything else, including null, gives an empty string.
        double km = value switch
        {
            double d => d,
            float f => f,
            int i => i,
            long l => l,
            _ => double.NaN,
        };
        if (double.IsNaN(km))
            return "";
        string s = km.ToString("F2", L.NumCulture);
        return UnitText.Km(km, L.Unit(s, "unit.km"));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public sealed class PointsShortConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value == null ? "" : L.F("track.pts", value);

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}

public static class TrackView
{
    /// <summary>
    /// A fixed Russian culture, so numbers use a comma as the decimal separator whatever the device
    /// language.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Ru = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");

    public static string MenuHint => L.T("trkvw.hint.menu");
    public static string LiveHint => L.T("trkvw.hint.live");

    /// <summary>
    /// Examples: 0.4 km gives 400 m, 0.9996 km gives 1,00 km, 5.678 km gives 5,68 km, 12.34 km
    /// gives 12,3 km, and 99.96 km gives 100 km. The thresholds keep rounding from showing 1000 m
    /// or 100,0 km.
    /// </summary>
    public static (string value, string unit) Distance(double km)
    {
        if (double.IsNaN(km) || km <= 0)
            return ("0", L.T("unit.km"));
        if (km < 0.9995)
            return (Math.Round(km * 1000).ToString("0", Ru), L.T("unit.m"));
        if (km >= 99.95)
            return (Math.Round(km).ToString("0", Ru), L.T("unit.km"));
        return (km.ToString(km < 10 ? "0.00" : "0.0", Ru), L.T("unit.km"));
    }

    /// <summary>
    /// Examples: 3725 s gives 1:02 with no unit, 125 s gives 2 min, 45 s gives 45 s, and zero or
    /// less gives a dash.
    /// </summary>
    public static (string value, string unit) Duration(int seconds)
    {
        if (seconds <= 0)
            return ("—", "");
        if (seconds >= 3600)
            return (seconds / 3600 + ":" + (seconds % 3600 / 60).ToString("00", Ru), "");
        if (seconds >= 60)
            return ((seconds / 60).ToString(Ru), L.T("unit.min"));
        return (seconds.ToString(Ru), L.T("unit.sec"));
    }

    /// <summary>
    /// Null, zero, negative and NaN give a dash; 23.6 km/h rounds to 24.
    /// </summary>
    public static (string value, string unit) Speed(double? kmh)
    {
        if (kmh is not > 0 || double.IsNaN(kmh.Value))
            return ("—", "");
        return (Math.Round(kmh.Value).ToString("0", Ru), L.T("unit.kmh"));
    }
}
