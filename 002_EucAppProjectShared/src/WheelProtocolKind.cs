namespace EucAppProject.Shared.Protocols;

/// <summary>Протокол колеса, который узнал маршрутизатор кадров.</summary>
public enum WheelProtocolKind
{
    Unknown,
    Begode,
    BegodeStock,
    Veteran,
    KingSong,
    InMotionV1,
    InMotionV2,
    NinebotZ,
    NinebotLegacy,
}
