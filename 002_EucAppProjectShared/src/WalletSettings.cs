using System.Globalization;

namespace EucAppProject.Shared;

/// The wallet switches and limits plus the price list, built from a key/value lookup.
public sealed record WalletSettings(
    bool Enabled,
    decimal CaptureRate,
    bool Shop,
    bool Gifts,
    System.Collections.Generic.IReadOnlyDictionary<string, int> Prices,
    int ColorChangeDays,
    double ColorNearKm,
    int GiftMinAgeDays,
    int GiftPerDay)
{
    public const int DefColorChangeDays = 3;
    public const int DefGiftMinAgeDays = 7;
    public const int DefGiftPerDay = 10;
    public const double DefColorNearKm = 10.0;

    /// Built anew on each read, with every key missing so all defaults apply.
    public static WalletSettings Default => From(static _ => null);

    // Unknown keys price at zero.
    public int Price(string key) => Prices.TryGetValue(key, out int p) ? p : 0;

    /// Builds settings from a key/value lookup so it is testable without an IConfiguration.
    public static WalletSettings From(System.Func<string, string?> get)
    {
        // Only keys from the price list are read; extra configured prices are ignored.
        var prices = new System.Collections.Generic.Dictionary<string, int>();
        foreach ((string key, _, int defaultPrice) in WalletRules.PriceList)
        {
            // A zero or negative price is out of range and reverts to the list default, so every
            // listed item always costs at least 1.
            prices[key] = Int(get("Prices:" + key), defaultPrice, 1, 100_000);
        }

        return new(
            Enabled: Bool(get("Enabled"), true),
            CaptureRate: Rate(get("CaptureRate")),
            Shop: Bool(get("Shop"), true),
            Gifts: Bool(get("Gifts"), true),
            Prices: prices,
            ColorChangeDays: Int(get("ColorChangeDays"), DefColorChangeDays, 0, 365),
            ColorNearKm: Dbl(get("ColorNearKm"), DefColorNearKm, 0, 1000),
            GiftMinAgeDays: Int(get("GiftMinAgeDays"), DefGiftMinAgeDays, 0, 365),
            GiftPerDay: Int(get("GiftPerDay"), DefGiftPerDay, 0, 1000));
    }

    /// <summary>
    /// Matching is case-insensitive and ignores surrounding spaces; null, empty or any other word
    /// yields the default.
    /// </summary>
    public static bool Bool(string? s, bool def) => s?.Trim().ToLowerInvariant() switch
    {
        "true" or "1" or "yes" => true,
        "false" or "0" or "no" => false,
        _ => def
    };

    /// <summary>
    /// Out-of-range values fall back to the default rather than being clamped, so a limit of 366
    /// days becomes 3, not 365.
    /// </summary>
    public static int Int(string? s, int def, int min, int max) =>
        int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
        && v >= min && v <= max ? v : def;

    /// <summary>
    /// A comma is read as a decimal point, so "2,5" parses as 2.5; thousands separators are not
    /// accepted.
    /// </summary>
    public static double Dbl(string? s, double def, double min, double max) =>
        double.TryParse(s?.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
        && !double.IsNaN(v) && v >= min && v <= max ? v : def;

    /// 0 (gamble off) is legal. Invalid falls back to the default, never to 0.
    public static decimal Rate(string? s) =>
        decimal.TryParse(s?.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)
        && v >= 0 && v <= 100_000 ? v : 50m;
}
