namespace TorveFen
{
    /// <summary>Where a resume re-approaches to (work mm), and whether that is the exact point
    /// the head stopped at rather than the line's programmed start.</summary>
    public struct ResumeTgt
    {
        public bool UsedExactRest;
        public double X, Y, Z;
    }

    /// <summary>What happens to the "a run-from-line job path is on its way" flag.</summary>
    public enum JobPathEvent { Arm, Abort, Delivered }

    /// <summary>
    /// The run-from-line plan and its job each collect only part of the program's path. While the
    /// gate is armed the next path the controller delivers is that partial one: it is consumed and
    /// the viewer keeps the full program.
    /// </summary>
    public static class JobPathGate
    {
        /// <summary>The flag after <paramref name="e"/>: armed by Arm, cleared by an abort or by
        /// the one delivery it was waiting for.</summary>
        public static bool Next(bool armed, JobPathEvent e)
        {
            return e == JobPathEvent.Arm;
        }
    }
}
