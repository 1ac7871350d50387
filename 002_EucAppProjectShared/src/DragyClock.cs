using System;

namespace EucAppProject.Shared
{
    /// <summary>
    /// Часы дрэг-отсчёта переводят iTOW из UBX NAV-PVT во время часов телефона.
    /// iTOW — секунды внутри недели и сбрасывается в 0 на её границе, поэтому неделя восстанавливается
    /// сшивкой. Откат на BackSec и больше сбрасывает состояние. Меньший откат — разрыв эпохи без сброса.
    /// Повтор iTOW пропускается.
    /// Смещение часов — минимум наблюдённых смещений. Он растёт медленно (RisePerSec) и падает сразу.
    /// Затяжной подъём наблюдений выше минимума на HighSec (не меньше HighHoldSec и HighHoldCount)
    /// переносит минимум.
    /// </summary>
    public sealed class DragyClock
    {
        public const double WeekSec = 604800.0;
        public const double RisePerSec = 1e-4;
        public const double SettleSec = 2.0;
        public const int SettleCount = 15;
        public const double BackSec = 1.0;
        public const double HighSec = 0.3;
        public const double HighHoldSec = 10.0;
        public const int HighHoldCount = 50;

        private double _weeks;
        private double _lastTow = double.NaN;
        private double _offset = double.NaN;
        private double _offsetAt = double.NaN;
        private double _firstRecv = double.NaN;
        private double _highSince = double.NaN;
        private double _highMin = double.NaN;
        private int _count;
        private int _highCount;

        /// <summary>Накоплено не меньше SettleCount шагов, и с первого прошло не меньше SettleSec.</summary>
        public bool Settled => _count >= SettleCount && (_offsetAt - _firstRecv) >= SettleSec;

        /// <summary>Текущее смещение часов (nan — не установилось).</summary>
        public double Offset => _offset;

        /// <summary>Сколько раз геометрия была сброшена.</summary>
        public int Resets { get; private set; }

        /// <summary>Сколько раз минимум был переложен из-за затяжного подъёма.</summary>
        public int Rebases { get; private set; }

        /// <summary>
        /// Счётчик эпох тактового пути: растёт на каждом сбросе и на каждом разрыве шага. Точки с
        /// разной эпохой не надёжны друг против друга.
        /// </summary>
        public int Epoch { get; private set; }

        public void Reset()
        {
            _weeks = 0.0;
            _lastTow = double.NaN;
            _offset = double.NaN;
            _offsetAt = double.NaN;
            _firstRecv = double.NaN;
            _highSince = double.NaN;
            _highMin = double.NaN;
            _count = 0;
            _highCount = 0;
            Epoch++;
        }

        /// <summary>Возвращает время часов телефона (сек) или nan, когда решение недопустимо.</summary>
        public double Map(uint iTowMs, double recvT) => Map(iTowMs, recvT, out _);

        /// <summary>
        /// Как <see cref="Map(uint,double)"/>, плюс выдаёт iTOW (<paramref name="towSec"/>,
        /// со сшивкой недель).
        /// </summary>
        public double Map(uint iTowMs, double recvT, out double towSec)
        {
            towSec = double.NaN;
            if (double.IsNaN(recvT) || double.IsInfinity(recvT))
            {
                return double.NaN;
            }

            var iTow = iTowMs / 1000.0;
            if (!double.IsNaN(_lastTow))
            {
                // Week rollover: last time-of-week sat in the final 60 s of the week and the new
                // one is in the first 60 s, so a week is added. Example: last 604799.5, new 0.2
                // gives dTow 0.7 after adding 604800.
                if ((_lastTow - _weeks) > 604740.0 && iTow < 60.0)
                {
                    _weeks += WeekSec;
                }

                // Step in stitched seconds; a negative or zero value means the receiver went back
                // or repeated.
                var dTow = iTow + _weeks - _lastTow;
                if (dTow <= -BackSec)
                {
                    // A jump back of BackSec or more restarts everything, including week
                    // stitching, and Reset already bumps Epoch.
                    Reset();
                    Resets++;
                }
                else if (dTow < 0.0)
                {
                    // A back-step under BackSec keeps the offset and week state but marks that
                    // points on either side must not be compared.
                    Epoch++;
                    return double.NaN; // небольшой откат — разрыв эпохи, без сброса
                }
                else if (dTow == 0.0)
                {
                    return double.NaN; // повтор iTOW — не шаг геометрии
                }
            }

            var towAbs = iTow + _weeks;
            // Settled measures its SettleSec span from this first accepted receive time.
            if (double.IsNaN(_firstRecv))
            {
                _firstRecv = recvT;
            }

            // Receive delay only adds to this value, so the smallest observation is closest to the
            // true clock offset.
            var s = recvT - towAbs; // наблюдение: часы телефона минус iTOW
            if (double.IsNaN(_offset))
            {
                _offset = s;
            }
            else
            {
                // Минимум может расти не быстрее RisePerSec секунд на секунду.
                var rose = _offset + Math.Max(0.0, recvT - _offsetAt) * RisePerSec;
                _offset = Math.Min(rose, s);
                // Observations more than HighSec above the minimum start or extend a high run; any
                // closer one ends the run.
                if (s > _offset + HighSec)
                {
                    if (double.IsNaN(_highSince))
                    {
                        _highSince = recvT;
                        _highMin = s;
                        _highCount = 0;
                    }

                    _highMin = Math.Min(_highMin, s);
                    _highCount++;
                    // Both the duration and the sample count must be met, so a short burst at a
                    // high rate cannot rebase.
                    if ((recvT - _highSince) >= HighHoldSec && _highCount >= HighHoldCount)
                    {
                        // затяжной подъём — перенос минимума
                        _offset = _highMin;
                        Rebases++;
                        _highSince = double.NaN;
                    }
                }
                else
                {
                    _highSince = double.NaN;
                }
            }

            // Only accepted steps update these, so a rejected frame never shortens the allowed
            // rise interval.
            _offsetAt = recvT;
            _lastTow = towAbs;
            _count++;
            towSec = towAbs;
            // Phone-clock time is the stitched time-of-week plus the current offset.
            return towAbs + _offset;
        }
    }
}
