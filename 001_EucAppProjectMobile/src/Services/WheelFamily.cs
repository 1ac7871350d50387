using EucAppProject.Shared.Protocols;

namespace EucAppProject.Mobile.Services;

/// <summary>
/// соответствие протокол → человеческое имя семейства модели для подписи
/// колеса, пока модель не введена вручную.
/// </summary>
public static class WheelFamily
{
    /// <summary>метка-заглушка вместо кода модели.</summary>
    public const string CodeStub = "код модели";

    /// <summary>имя семейства; для Begode без уверенности в SV — пусто.</summary>
    public static string Of(WheelProtocolKind kind, bool sureSv)
    {
        // An unconfirmed Begode gets no family name, so the card does not show SV168 until the SV
        // variant is sure.
        if (kind == WheelProtocolKind.Begode && !sureSv) return ""; // keep card/family neutral
        return Of(kind);
    }

    /// <summary>
    /// This matches the stub label anywhere in the model text, ignoring case. A blank model is
    /// never a stub.
    /// </summary>
    public static bool IsStub(string model) =>
        !string.IsNullOrWhiteSpace(model) && model.Contains(CodeStub, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both InMotion protocols map to one name, and so do both Ninebot ones. Any other kind gives
    /// an empty string.
    /// </summary>
    public static string Of(WheelProtocolKind kind) => kind switch
    {
        WheelProtocolKind.Begode      => "SV168",
        WheelProtocolKind.BegodeStock => "Begode",
        WheelProtocolKind.Veteran     => "Veteran",
        WheelProtocolKind.KingSong    => "KingSong",
        WheelProtocolKind.InMotionV1 or WheelProtocolKind.InMotionV2 => "InMotion",
        WheelProtocolKind.NinebotZ or WheelProtocolKind.NinebotLegacy => "Ninebot",
        _ => ""
    };
}
