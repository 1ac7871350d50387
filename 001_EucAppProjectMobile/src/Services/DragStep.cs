namespace EucAppProject.Mobile.Services;

/// <summary>One row of the drag readiness list.</summary>
public sealed record DragStep(int Num, string Key, string Title, DragStepState State,
                              string Text, string Extra, DragStepAction Action,
                              bool Chevron);
