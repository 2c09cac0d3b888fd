using System;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// The operator's floor for the run's duration, expressed as the axis's lower
    /// soft limit. Arm sets the limit to the given height when the existing one is
    /// below it; Restore puts the original lower limit back, whatever way the run
    /// ended, so the changed bound never outlives the run.
    /// </summary>
    public sealed class TuneFloorHold
    {
        private readonly Func<int, double> _readLo;       // this axis's ORIGINAL lower limit, machine mm
        private readonly Action<int, double> _writeLo;    // set this axis's lower limit, machine mm
        private readonly Action _push;                    // write the new limits down to the board
        private readonly Action<string> _log;
        private bool _wrote;
        private int _axis = -1;
        private double _priorLo = double.NaN;

        public TuneFloorHold(Func<int, double> readLo, Action<int, double> writeLo,
            Action push, Action<string> log)
        { _readLo = readLo; _writeLo = writeLo; _push = push; _log = log; }

        public bool Armed { get; private set; }

        public double FloorMm { get; private set; }

        /// <summary>Arm the hold, and say so. Refuses a second hold in the same run
        /// and a height that is not a finite number.</summary>
        public string Arm(int axis, double floorMachMm)
        {
            var inv = CultureInfo.InvariantCulture;
            // A second Arm does not replace the first hold, so Restore still returns the limit
            // found by the first.
            if (Armed)
                return "tune floor already armed on axis " + _axis
                    + " — one hold per run.";
            if (double.IsNaN(floorMachMm) || double.IsInfinity(floorMachMm))
                return "tune floor NOT set — the measured height is not a number.";

            _axis = axis;
            // NaN from the reader is treated as "no lower limit set"; the comparison below is then
            // skipped and the floor is always written.
            _priorLo = _readLo(axis);
            // Armed is set even when nothing is written, so a second hold is still refused for the
            // rest of the run.
            Armed = true;
            // FloorMm stays NaN unless this call actually changes the limit; callers can use that
            // to tell a written floor from a kept one.
            FloorMm = double.NaN;

            // The existing lower limit is already at or above this height: the
            // tighter bound stays, so there is nothing to write and nothing to
            // restore. Say so and write nothing.
            if (!double.IsNaN(_priorLo) && _priorLo >= floorMachMm)
            {
                Say("floor at " + floorMachMm.ToString("0.###", inv) + " mm is at or below the existing lower limit ("
                    + _priorLo.ToString("0.###", inv) + " mm) — the tighter bound stays; nothing to write.");
                return "the existing lower limit (" + _priorLo.ToString("0.###", inv)
                    + " mm) is already at or above this height — kept as-is.";
            }
            // The new value is pushed to the board straight away, before _wrote is set; if the
            // write or push throws, _wrote stays false and Restore writes nothing back.
            _writeLo(axis, floorMachMm);
            _push();
            _wrote = true;
            FloorMm = floorMachMm;
            Say("armed: lower soft limit " + (double.IsNaN(_priorLo) ? "(unset)" : _priorLo.ToString("0.###", inv))
                + " -> " + floorMachMm.ToString("0.###", inv) + " mm for the duration of the run.");
            return "TUNE FLOOR set at machine " + floorMachMm.ToString("0.###", inv)
                + " mm — the axis's real lower soft limit until the run ends.";
        }

        /// <summary>Put back the limit Arm found, exactly. Safe to call whenever the
        /// run ends, by whatever route, and safe to call more than once or when
        /// nothing was ever armed.</summary>
        public void Restore()
        {
            if (!Armed) return;
            // Only a hold that actually wrote a limit writes the prior one back, which may be NaN
            // when it was unset.
            if (_wrote)
            {
                _writeLo(_axis, _priorLo);
                _push();
                Say("restored: lower soft limit back to "
                    + (double.IsNaN(_priorLo) ? "(unset)" : _priorLo.ToString("0.###", CultureInfo.InvariantCulture)) + " mm.");
            }
            // Every field goes back to its unarmed value, so a later Arm in a new run starts
            // clean.
            _wrote = false;
            Armed = false;
            FloorMm = double.NaN;
            _axis = -1;
            _priorLo = double.NaN;
        }

        private void Say(string s) { if (_log != null) _log("tune floor: " + s); }
    }
}
