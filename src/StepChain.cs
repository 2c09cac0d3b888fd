using System;

namespace TorveFen
{
    /// <summary>
    /// Repeated step presses on one axis add up on an absolute target instead of stepping relative to
    /// a Dest that is still moving (which would lose part of every step pressed mid-move). Anything
    /// else that moves the axis (jog, run, home, probe, E-stop, a clamped target) invalidates it.
    /// </summary>
    public sealed class StepChain
    {
        // A chain left alone this long re-reads the board, so a move made outside the chain's
        // knowledge can never be jumped back over.
        const int ExpiryMs = 5000;

        readonly object _lock = new object();
        readonly double?[] _target;
        readonly int[] _tick;

        public StepChain(int axes)
        {
            _target = new double?[axes];
            _tick = new int[axes];
        }

        /// <summary>
        /// The absolute target (counts) for a step of `counts`: the live chain's target plus the step,
        /// else the board's Dest plus the step; null when Dest can't be read (the caller then falls
        /// back to a relative move).
        /// </summary>
        public double? Next(int axis, double counts, int nowTick, Func<double?> readDest)
        {
            double? baseCounts;
            lock (_lock)
            {
                baseCounts = _target[axis].HasValue && unchecked(nowTick - _tick[axis]) <= ExpiryMs ? _target[axis] : null;
            }
            if (!baseCounts.HasValue)
            {
                baseCounts = readDest();
                if (!baseCounts.HasValue) return null;
            }
            double t = baseCounts.Value + counts;
            lock (_lock) { _target[axis] = t; _tick[axis] = nowTick; }
            return t;
        }

        public void Invalidate(int axis)
        {
            lock (_lock) { if (axis >= 0 && axis < _target.Length) _target[axis] = null; }
        }

        public void InvalidateAll()
        {
            lock (_lock) { for (int i = 0; i < _target.Length; i++) _target[i] = null; }
        }
    }
}
