namespace EucAppProject.Mobile.Controls;

public sealed class RideStackData
{
}

