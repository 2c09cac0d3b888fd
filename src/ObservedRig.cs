/*
 * Wraps another IShepherdRig and forwards every call to it unchanged, adding notifications on only
 * four of them. The three capture methods pass the inner rig's result through Seen, which builds a
 * label, reads the channel's MaxFollowingError from the inner rig and hands both to the capture
 * callback. WriteParam notifies only after the inner rig accepts the write. The three fields are
 * set once in the constructor, and the callbacks run on whichever thread calls the rig.
 */
using System;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// Passes every call to the real rig and lets the screen watch: each capture goes to
    /// onCapture (label "step|move|rest chN …", the capture, the channel's kill) and each accepted
    /// parameter write to onWrite, for the chart, the run strip and the parameter ledger.
    /// </summary>
    public sealed class ObservedRig : IShepherdRig
    {
        private readonly IShepherdRig _inner;
        private readonly Action<string, ServoCapture, double> _onCapture;
        private readonly Action<int, string, double> _onWrite;

        /// <summary>
        /// Either callback may be null; both are checked before each use, so a null one just turns
        /// off that notification.
        /// </summary>
        public ObservedRig(IShepherdRig inner, Action<string, ServoCapture, double> onCapture, Action<int, string, double> onWrite)
        {
            _inner = inner;
            _onCapture = onCapture;
            _onWrite = onWrite;
        }

        /// <summary>
        /// Returns the capture unchanged; a null capture raises no callback and skips the
        /// MaxFollowingError read. For example, kind "step", ch 2 and what "+500 cts" give the
        /// label "step ch2 +500 cts".
        /// </summary>
        private ServoCapture Seen(string kind, int ch, string what, ServoCapture cap)
        {
            if (cap != null && _onCapture != null)
                _onCapture(kind + " ch" + ch + " " + what, cap, _inner.ReadParam(ch, "MaxFollowingError"));
            return cap;
        }

        /// <summary>
        /// The sign comes from the unrounded value and is shown explicitly for zero and positive
        /// counts, so 499.6 gives "+500 cts" and -12.4 gives "-12 cts".
        /// </summary>
        private static string Cts(double counts)
        {
            return (counts >= 0 ? "+" : "") + Math.Round(counts).ToString("0", CultureInfo.InvariantCulture) + " cts";
        }

        public ServoCapture StepCapture(int ch, double counts, int samples) { return Seen("step", ch, Cts(counts), _inner.StepCapture(ch, counts, samples)); }
        public ServoCapture MoveCapture(int ch, double counts, int samples) { return Seen("move", ch, Cts(counts), _inner.MoveCapture(ch, counts, samples)); }
        /// <summary>
        /// A rest capture has no distance, so its label carries the sample count instead, e.g.
        /// "rest ch0 200 samples".
        /// </summary>
        public ServoCapture RestCapture(int ch, int samples) { return Seen("rest", ch, samples + " samples", _inner.RestCapture(ch, samples)); }

        /// <summary>
        /// A rejected write returns false with no callback, so the ledger lists only writes the
        /// inner rig reported as accepted.
        /// </summary>
        public bool WriteParam(int ch, string name, double value)
        {
            var ok = _inner.WriteParam(ch, name, value);
            if (ok && _onWrite != null)
                _onWrite(ch, name, value);
            return ok;
        }

        /// <summary>
        /// Every member from here on forwards with no notification, including WriteIir, so IIR
        /// section writes never reach the write callback.
        /// </summary>
        public bool Connected { get { return _inner.Connected; } }
        public double ServoDtSec { get { return _inner.ServoDtSec; } }
        public double ReadParam(int ch, string name) { return _inner.ReadParam(ch, name); }
        public bool WriteIir(int ch, int section, double a1, double a2, double b0, double b1, double b2) { return _inner.WriteIir(ch, section, a1, a2, b0, b1, b2); }
        public bool EnableAxis(int ch) { return _inner.EnableAxis(ch); }
        public void DisableAxis(int ch) { _inner.DisableAxis(ch); }
        public bool IsEnabled(int ch) { return _inner.IsEnabled(ch); }
        public double Position(int ch) { return _inner.Position(ch); }
        public double[] RestFeSeries(int ch, double seconds) { return _inner.RestFeSeries(ch, seconds); }
        public double RestOutputMean(int ch, double seconds) { return _inner.RestOutputMean(ch, seconds); }
        public void FePeakReset() { _inner.FePeakReset(); }
        public double FePeakOf(int ch) { return _inner.FePeakOf(ch); }
        public bool MoveRelWait(int ch, double counts, double timeoutSec, out bool faulted) { return _inner.MoveRelWait(ch, counts, timeoutSec, out faulted); }
        public bool AmpsEnable(out string what) { return _inner.AmpsEnable(out what); }
        public void AmpsCycle() { _inner.AmpsCycle(); }
        public void StopAll() { _inner.StopAll(); }
        public int SpindleOnBit { get { return _inner.SpindleOnBit; } }
        public int SpindleDirBit { get { return _inner.SpindleDirBit; } }
        public bool SpindleForceOff() { return _inner.SpindleForceOff(); }
        public bool GuardStart(GuardPlan plan) { return _inner.GuardStart(plan); }
        public bool GuardAlive() { return _inner.GuardAlive(); }
        public int GuardFault() { return _inner.GuardFault(); }
        public void GuardFaultClear() { _inner.GuardFaultClear(); }
        public void GuardHeartbeat() { _inner.GuardHeartbeat(); }
        public void GuardMode(int modeBits) { _inner.GuardMode(modeBits); }
        public void GuardRebase() { _inner.GuardRebase(); }
        public void GuardStop() { _inner.GuardStop(); }
        public void ReadWitness(out bool connected, out int enableMask, out long inputBits) { _inner.ReadWitness(out connected, out enableMask, out inputBits); }
        public int EStopBit { get { return _inner.EStopBit; } }
        public bool SaveEStopBit(int bit, bool activeLow) { return _inner.SaveEStopBit(bit, activeLow); }
        public void Log(string line) { _inner.Log(line); }
    }
}
