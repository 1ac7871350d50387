using System;

namespace EucAppProject.Shared;

/// <summary>Виды пользовательских точек. Значение пишется в БД как есть.</summary>
public static class PointKinds
{
    /// <summary>
    /// These strings are stored in the database as they are, so renaming one leaves existing rows
    /// with a code that NameOf returns unchanged.
    /// </summary>
    public const string ChargerEv = "charger_ev";
    public const string Water = "water";
    public const string Toilet = "toilet";
    public const string BikeShop = "bike_shop";
    public const string BikeRepair = "bike_repair";
    public const string Skatepark = "skatepark";
    public const string Danger = "danger";
    public const string Other = "other";

    /// <summary>
    /// Holds every code that NameOf maps to a label, so a new kind needs a constant, an entry here
    /// and a case in NameOf, or it gets no localized name.
    /// </summary>
    public static readonly string[] All =
    {
        ChargerEv, Water, Toilet, BikeShop, BikeRepair, Skatepark, Danger, Other,
    };

    /// <summary>
    /// A null dictionary falls back to Russian, so callers may omit the language.
    /// </summary>
    private static ILangText Tx(ILangText? tx) => tx ?? LangBook.Ru;

    /// <summary>
    /// Подпись вида на нужном языке; без словаря — по-русски.
    /// Неизвестный код возвращается как есть.
    /// </summary>
    public static string NameOf(string code, ILangText? tx = null)
    {
        var t = Tx(tx);
        // Any code not listed comes back verbatim rather than throwing, so unknown kinds still
        // display.
        return code switch
        {
            ChargerEv => t.T("trackmark.kind.charger_ev"),
            Water => t.T("trackmark.kind.water"),
            Toilet => t.T("trackmark.kind.toilet"),
            BikeShop => t.T("trackmark.kind.bike_shop"),
            BikeRepair => t.T("trackmark.kind.bike_repair"),
            Skatepark => t.T("trackmark.kind.skatepark"),
            Danger => t.T("trackmark.kind.danger"),
            Other => t.T("trackmark.kind.other"),
            _ => code,
        };
    }
}

/// <summary>Тело запроса на создание точки.</summary>
public record CreateUserPointRequest(string Kind, string? Title, string? Description, double Lat, double Lon);

/// <summary>Одна пользовательская точка для отдачи клиенту.</summary>
public record UserPointDto(Guid Id, string Kind, string? Title, string? Description, double Lat, double Lon, DateTime CreatedAt);

/// <summary>
/// Почему не дали поставить точку: код ограничения, текущее число точек и лимит.
/// </summary>
public record UserPointLimitInfo(string Code, int Current, int Limit);
