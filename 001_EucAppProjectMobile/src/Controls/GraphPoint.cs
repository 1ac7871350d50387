namespace EucAppProject.Mobile.Controls;

/// <summary>Точка графика поездки: X — секунда от начала, Y — значение.</summary>
public readonly record struct GraphPoint(float X, float Y);
