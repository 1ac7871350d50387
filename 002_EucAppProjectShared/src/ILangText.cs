/*
 * Abstracts localized text lookup, formatting and count-based lookup, plus the user's unit system
 * and number culture. UnitKind and UnitSystem add alias names that share the numeric values of
 * existing members.
 */
namespace EucAppProject.Shared;

public interface ILangText
{
    string Lang { get; }
    string T(string key);
    string F(string key, params object[] args);
    string N(string key, long n, params object[] args);
    bool Has(string key);
    UnitSystem Units { get; }
    System.Globalization.CultureInfo? NumberCulture { get; }
}

public enum UnitKind
{
    Distance,
    Speed,
    Temp,
    Weight,
    Area,
    Pressure,
    Length,
    // Names some callers read: the same kinds.
    DistMi = Distance,
    Temperature = Temp,
    Meters = Length,
    SmallMeters = Length,
}

public enum UnitSystem
{
    Metric,
    Imperial,
    Mi = Imperial,
    Us = Imperial,
}
