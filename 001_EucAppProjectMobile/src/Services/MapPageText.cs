/*
 * Turns map point kind codes into localized text through L.T and L.F, and formats coordinates.
 * KindName and SeedTitle differ on unknown kinds: the first falls back to a generic point name,
 * the second returns null. LayerHint relies on that null to pick a bare on/off text.
 */
namespace EucAppProject.Mobile.Services;

/// <summary>Тексты карты: названия видов точек и подписи слоёв.</summary>
public static class MapPageText
{
    /// <summary>
    /// Any kind not listed, including an empty one, gets "map.kind.point", so this never returns
    /// null.
    /// </summary>
    public static string KindName(string kind) => kind switch
    {
        "charger_ev" => L.T("map.kind.charger_ev"),
        "bike_shop" => L.T("map.kind.bike_shop"),
        "bike_repair" => L.T("map.kind.bike_repair"),
        "skatepark" => L.T("map.kind.skatepark"),
        "water" => L.T("map.kind.water"),
        "toilet" => L.T("map.kind.toilet"),
        "danger" => L.T("map.kind.danger"),
        "other" => L.T("map.kind.other"),
        _ => L.T("map.kind.point"),
    };

    /// <summary>
    /// Returns null for anything outside the eight kinds, so callers must check.
    /// </summary>
    public static string? SeedTitle(string kind) => kind switch
    {
        "charger_ev" => L.T("map.layer.charger_ev"),
        "bike_shop" => L.T("map.layer.bike_shop"),
        "bike_repair" => L.T("map.layer.bike_repair"),
        "skatepark" => L.T("map.layer.skatepark"),
        "water" => L.T("map.kind.water"),
        "toilet" => L.T("map.layer.toilet"),
        "danger" => L.T("map.layer.danger"),
        "other" => L.T("map.kind.other"),
        _ => null,
    };

    /// <summary>Подпись строки в меню «Слои»: название вида + состояние.</summary>
    public static string LayerHint(string kind, bool on)
    {
        var title = SeedTitle(kind);
        // With no title this gives a plain on/off text; otherwise the title is inserted into the
        // state text.
        return title == null ? L.T(on ? "map.layer.on" : "map.layer.off")
            : L.F(on ? "map.layer.state_on" : "map.layer.state_off", title);
    }

    /// <summary>
    /// Five decimals in L.NumCulture, so 55.7 becomes "55.70000" with that culture's separator.
    /// </summary>
    public static string F5(double v) => v.ToString("F5", L.NumCulture);
}
