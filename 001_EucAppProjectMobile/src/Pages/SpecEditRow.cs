namespace EucAppProject.Mobile.Pages;

/// <summary>Строка редактора характеристик модели: ключ, подпись, значение и единица.</summary>
public sealed class SpecEditRow
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    public string Unit { get; set; } = "";
}
