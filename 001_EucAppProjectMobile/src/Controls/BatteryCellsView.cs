namespace EucAppProject.Mobile.Controls;

public sealed class BatteryCellsView : ContentView
{
}
