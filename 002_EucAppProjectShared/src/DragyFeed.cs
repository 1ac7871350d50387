using System;
using System.Collections.Generic;

namespace EucAppProject.Shared
{
    /// <summary>
    /// Сборка входного потока NAV-PVT дрэг-отсчёта: поиск кадров, привязка времени часами,
    /// последнее измерение (<see cref="LastFix"/>/<see cref="LastFixT"/>), частота и свежесть потока.
    /// </summary>
    public sealed class DragyFeed
    {
        public const double FreshSec = 1.0;
        public const double RateWindowSec = 2.0;

        private readonly DragyReassembler _asm = new DragyReassembler();
        private readonly DragyClock _clock = new DragyClock();
        private readonly List<UbxFrame> _frames = new List<UbxFrame>();
        private readonly Queue<double> _times = new Queue<double>();

        public DragyFix? LastFix { get; private set; }

        /// <summary>Время последнего измерения с допустимым временем (nan, пока не было).</summary>
        public double LastFixT { get; private set; } = double.NaN;

        /// <summary>Число кадров с допустимым временем.</summary>
        public long Fixes { get; private set; }

        /// <summary>Время последнего корректного кадра от приёмника.</summary>
        public double LastGoodT { get; private set; } = double.NaN;

        public long Good { get; private set; }

        public long Dropped { get; private set; }

        /// <summary>Уровень заряда из STATUS (−1 — ещё нет ответа).</summary>
        public int Battery { get; private set; } = -1;

        public DragyReassembler Assembler => _asm;

        public DragyClock Clock => _clock;

        public void Reset()
        {
            _asm.Reset();
            _clock.Reset();
            _times.Clear();
            LastFix = null;
            LastFixT = double.NaN;
            LastGoodT = double.NaN;
            Battery = -1;
        }

        /// <summary>Заряд — из STATUS (отрицательное значение парсера не принимается).</summary>
        public void OnStatus(byte[] status)
        {
            var b = DragyProtocol.BatteryPercent(status);
            if (b >= 0)
            {
                Battery = b;
            }
        }

        /// <summary>Обрабатывает чанк; добавляет в output принятые точки с привязанным временем.</summary>
        public void Push(ReadOnlySpan<byte> chunk, double recvT, List<DragyPoint> output)
        {
            _frames.Clear();
            _asm.Push(chunk, _frames);
            for (var i = 0; i < _frames.Count; i++)
            {
                var frame = _frames[i];
                // Only class 0x01 id 0x07 frames that parse are used; other frames are skipped
                // without counting as dropped.
                if (frame.Class != DragyProtocol.ClassNav || frame.Id != DragyProtocol.IdPvt
                    || !DragyProtocol.TryParseNavPvt(frame.Payload, out var f))
                {
                    continue;
                }
                // Every frame in a chunk is mapped with the same receive time recvT.
                var t = _clock.Map(f.ITowMs, recvT, out var tow);
                if (double.IsNaN(t))
                {
                    // Dropped counts frames the clock refused: back-steps, repeats, or a
                    // non-finite receive time.
                    Dropped++;
                    continue;
                }
                Fixes++;
                LastFix = f;
                LastFixT = recvT;
                // Fixes without the good flag still update LastFix but are not emitted, counted
                // toward rate, or used for freshness.
                if (!f.Good)
                {
                    continue;
                }
                Good++;
                LastGoodT = recvT;
                _times.Enqueue(recvT);
                // Окно частоты — последние RateWindowSec секунд
                while (_times.Count > 0 && _times.Peek() < recvT - RateWindowSec)
                {
                    _times.Dequeue();
                }
                // TowSec — iTOW точки; эпоха — для сравнений
                output.Add(new DragyPoint(tow, t, f, _clock.Epoch));
            }
        }

        /// <summary>Частота корректных точек (Гц) по окну RateWindowSec.</summary>
        public double Hz(double now)
        {
            // Trimming here as well keeps the rate falling to zero when frames stop arriving.
            while (_times.Count > 0 && _times.Peek() < now - RateWindowSec)
            {
                _times.Dequeue();
            }
            // Example: 20 good frames in the last 2 s give 10 Hz.
            return _times.Count / RateWindowSec;
        }

        /// <summary>Поток пригоден: часы установились, последний корректный кадр свежий, частота достаточна.</summary>
        public bool Usable(double now, double minHz) =>
            _clock.Settled && !double.IsNaN(LastGoodT) && (now - LastGoodT) <= FreshSec && Hz(now) >= minHz;
    }
}
