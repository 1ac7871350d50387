/*
 * Holds one ride row's data: an identifier, display strings, a point count, a server flag, a start
 * time and a brush, all settable, with strings defaulting to empty and the brush to gray.
 */
using Microsoft.Maui.Controls;

namespace EucAppProject.Mobile.Pages
{
    public sealed class LocalTrackRow
    {
        public Guid RideId { get; set; }
        public string Title { get; set; } = "";
        public string ShownTitle { get; set; } = "";
        public string Subtitle { get; set; } = "";
        public string PointsBadge { get; set; } = "";
        public int PointsCount { get; set; }
        public bool HasServer { get; set; }
        public DateTime StartedUtc { get; set; }
        public Brush SpineBrush { get; set; } = Brush.Gray;
    }
}
