namespace EucAppProject.Mobile.Controls;

/// <summary>Выбор в меню чата: реакция (Emoji) или действие (Action); второе — null.</summary>
public sealed record ChatMenuChoice(string? Emoji, string? Action);
