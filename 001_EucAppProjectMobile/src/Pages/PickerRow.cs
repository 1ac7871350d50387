using System.Net.WebSockets;
using System.Text.Json;
using EucAppProject.Mobile.Services;
using EucAppProject.Shared;

namespace EucAppProject.Mobile.Pages;

#if TWIN
// twin: the built copy is in RegionPickerPage.xaml.cs
/// <summary>
/// Wraps one region node for the picker; Name and HasChildren read through to the node on every
/// access.
/// </summary>
public class PickerRow
{
    public GeoNodeDto Node { get; }
    /// <summary>
    /// Null is not rejected here, so a null node fails later when Name or HasChildren is read.
    /// </summary>
    public PickerRow(GeoNodeDto node) { Node = node; }

    public string Name => Node.Name;
    /// <summary>Indicates whether this node has children.</summary>
    public bool HasChildren => Node.HasChildren;
}
#endif
