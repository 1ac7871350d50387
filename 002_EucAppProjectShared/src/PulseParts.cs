namespace EucAppProject.Shared.Domain;

/// <summary>Что произносит голосовой «пульс» поездки; набор флагов.</summary>
[Flags]
public enum PulseParts
{
    None = 0,
    Distance = 1,
    Battery = 2,
    CellVolts = 4,
    AvgSpeed = 8,
    MaxPwm = 16,
    Temperature = 32,
    Time = 64,
    Range = 128,
}
