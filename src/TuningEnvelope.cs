using System;
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// Tell the controller, channel by channel, how far a deliberate test is
    /// allowed to take it, and put back exactly what it was afterward.
    /// </summary>
    public sealed class TuningEnvelope
    {
        private readonly Func<int, string, double> _read;
        private readonly Func<int, string, double, bool> _write;
        private readonly Action<string> _log;
        /// <summary>
        /// Restore points in the order they were written, each as channel and (parameter name,
        /// value before the write); RestoreCore walks it backwards.
        /// </summary>
        private readonly List<KeyValuePair<int, KeyValuePair<string, double>>> _restore
            = new List<KeyValuePair<int, KeyValuePair<string, double>>>();
        private string _summary = "";

        public TuningEnvelope(Func<int, string, double> read,
            Func<int, string, double, bool> write, Action<string> log)
        { _read = read; _write = write; _log = log; }

        public bool Armed { get; private set; }
        public string Summary { get { return _summary; } }

        /// <summary>
        /// Tighten the following-error and output limits the controller enforces,
        /// per channel, for the duration of a test — and remember exactly what they
        /// were, so Restore puts them back. If any write fails, whatever was already
        /// written is put back and the envelope stays unarmed.
        /// </summary>
        public bool Arm(IList<int> channels, IList<double> vTopCountsPerSec)
        {
            // A second Arm while armed writes nothing and keeps the first restore record, so
            // Restore still returns the values found before the first Arm.
            if (Armed) return true;                              // already armed; restore once, on the way out
            _restore.Clear();
            var plans = new List<TestEnvelope.ChannelPlan>();
            if (channels != null)
                for (int i = 0; i < channels.Count; i++)
                {
                    int ch = channels[i];
                    // A channel with no matching speed entry plans with NaN; TestEnvelope.Plan
                    // decides what that means.
                    double vt = vTopCountsPerSec != null && i < vTopCountsPerSec.Count
                        ? vTopCountsPerSec[i] : double.NaN;
                    // All plans are built from reads before any write, so a failure while reading
                    // or planning leaves the controller untouched.
                    plans.Add(TestEnvelope.Plan(ch,
                        _read(ch, "MaxFollowingError"),
                        _read(ch, "MaxOutput"),
                        _read(ch, "P"), _read(ch, "FFVel"), vt, false));
                }

            foreach (var p in plans)
            {
                // Only limits the plan actually changes are written and recorded; an untouched
                // limit never gets a restore entry.
                if (p.TightensFe && !Apply(p.Ch, "MaxFollowingError", p.ProdFe, p.Fe))
                { RestoreCore(); return false; }
                if (p.ReducesOutput && !Apply(p.Ch, "MaxOutput", p.ProdMaxOutput, p.MaxOutput))
                { RestoreCore(); return false; }
            }
            // Armed is set only after every write has taken, so a partial arm never reports itself
            // as armed.
            Armed = true;
            _summary = TestEnvelope.Describe(plans);
            Say(_summary);
            return true;
        }

        // Note what was there only AFTER the write takes, so a failed write can
        // never leave a restore point that no longer names a real value.
        private bool Apply(int ch, string name, double was, double now)
        {
            if (!_write(ch, name, now))
            { Say("could not write " + name + ch + " — envelope NOT armed"); return false; }
            _restore.Add(new KeyValuePair<int, KeyValuePair<string, double>>(
                ch, new KeyValuePair<string, double>(name, was)));
            return true;
        }

        /// <summary>Put back, in reverse order, exactly what Arm found. Safe to call
        /// more than once and on the exit path: a no-op when nothing was armed.</summary>
        public void Restore()
        {
            // Runs when a record exists even if Armed is false, so entries left by a partial arm
            // still get written back.
            if (!Armed && _restore.Count == 0) return;
            RestoreCore();
            Say("test envelope restored — the machine's own kill thresholds and authority are back.");
        }

        /// <summary>Drop the record without writing anything back, for when the
        /// limits have already been rewritten by other means.</summary>
        public void Forget() { _restore.Clear(); Armed = false; }

        private void RestoreCore()
        {
            // Reverse order means that when one parameter was written twice, the oldest value is
            // written last and wins.
            for (int i = _restore.Count - 1; i >= 0; i--)
            {
                var r = _restore[i];
                // A failed write-back is only reported; the loop goes on with the other entries,
                // and the record is cleared anyway.
                if (!_write(r.Key, r.Value.Key, r.Value.Value))
                    Say("WARNING: could not restore " + r.Value.Key + r.Key
                        + " — run INIT to rewrite this channel's limits.");
            }
            _restore.Clear();
            Armed = false;
        }

        private void Say(string s) { if (_log != null) _log("tuning envelope: " + s); }
    }
}
