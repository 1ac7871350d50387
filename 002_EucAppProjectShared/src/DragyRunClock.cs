using System;

namespace EucAppProject.Shared
{
    /// <summary>
    /// Тактовый путь сеанса: GPS = iTOW + смещение. Смещение закрепляется на первой точке и дальше
    /// не меняется. Точки другой эпохи или со смещением, отличным больше чем на MaxSkewSec,
    /// отбрасываются и помечают прогон как <see cref="Skewed"/>.
    /// </summary>
    public sealed class DragyRunClock
    {
        public const double MaxSkewSec = 0.5;

        private double _off = double.NaN;
        private int _epoch;

        public bool Frozen => !double.IsNaN(_off);

        public double Offset => _off;

        /// <summary>Прогон забракован: встретилась точка чужой эпохи или со смещением вне допуска.</summary>
        public bool Skewed { get; private set; }

        public void Reset()
        {
            _off = double.NaN;
            Skewed = false;
        }

        /// <summary>
        /// Возвращает тактовую привязку (GPS-секунды + lat/lon) или null — для пустых/чужих точек.
        /// </summary>
        public DragGps? Gps(DragyPoint p)
        {
            if (double.IsNaN(p.T) || double.IsNaN(p.TowSec))
            {
                return null;
            }
            // The first usable point fixes offset and epoch for the whole run; later offset
            // changes in the clock are deliberately not followed.
            if (double.IsNaN(_off))
            {
                _off = p.T - p.TowSec;
                _epoch = p.Epoch;
            }
            else if (p.Epoch != _epoch || Math.Abs(p.T - p.TowSec - _off) > MaxSkewSec)
            {
                // Skewed stays set until Reset, even if later points fit again.
                Skewed = true;
                return null;
            }
            return new DragGps(p.TowSec + _off, p.Fix.Lat, p.Fix.Lon, p.Fix.GSpeedMs, p.Fix.HAccM);
        }
    }
}
