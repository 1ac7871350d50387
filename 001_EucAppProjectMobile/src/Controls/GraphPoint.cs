namespace EucAppProject.Mobile.Controls;

/// <summary>Точка графика поездки в поле рисования: X и Y — смещение от угла поля.</summary>
public readonly record struct GraphPoint(float X, float Y);
