using System;
using System.Globalization;
using System.Windows.Forms;
using TorveFen.Controls;

namespace TorveFen
{
    /// <summary>
    /// Measures one tool on the fixed tool setter: the operator inserts the tool, then Z goes to
    /// safe height, XY to the setter, Z down to the search start, a probe move down to contact, and
    /// Z back to safe height. The length is the contact height in the machine frame (inches, the
    /// tool table's unit) — valid for this insertion only. Run blocks: call it off the UI thread.
    /// </summary>
    public sealed class ToolProbeSequence
    {
        readonly IMotionController _m;
        readonly HelmSettings _cfg;
        readonly ManualToolAcquire _acquire;

        public ToolProbeSequence(IMotionController m, HelmSettings cfg, ManualToolAcquire acquire)
        {
            _m = m; _cfg = cfg; _acquire = acquire;
        }

        /// <summary>Why the sequence cannot start now, or null when it can.</summary>
        public string Preflight(MachineSnapshot s)
        {
            if (!s.Connected) return "No board is connected.";
            if (s.EStopPressed) return "The EMERGENCY STOP is pressed — release it and run INIT first.";
            if (_m.IsExecuting) return "The machine is busy — wait until it is idle.";
            if (!_m.ProbeConfigured || !_cfg.ToolProbeSet)
                return "Set the probe input bit and the tool-probe position on SETTINGS → PROBE · LIMITS first (and mark POSITION SET on).";
            for (int a = 0; a < 3; a++)
                if (_cfg.AxisChannel[a] >= 0 && !s.En[a])
                    return HelmSettings.AxisNames[a] + " axis is disabled — run INIT first.";
            // The setter position is in machine coordinates: it means nothing before homing.
            if (_m.HomingSupported)
                for (int a = 0; a < 3; a++)
                    if (_cfg.AxisChannel[a] >= 0 && _cfg.AxisHomeConfigured(a) && !s.Homed[a])
                        return "Home the machine first — the tool-probe position is in machine coordinates.";
            return null;
        }

        /// <summary>Run the sequence for <paramref name="tool"/>. Null = measured (lengthIn set);
        /// otherwise the reason, starting "Cancelled" when the operator or the caller stopped it.</summary>
        public string Run(ToolRow tool, Action<string> status, Func<bool> cancel, out double lengthIn)
        {
            lengthIn = 0;
            CultureInfo ci = CultureInfo.InvariantCulture;
            status("TOOL PROBE · insert T" + tool.Slot + "…");
            if (!_acquire.Acquire(tool.Slot)) return "Cancelled — the tool was not confirmed in the spindle.";
            _m.ProbeSequenceActive = true;
            try
            {
                string err;
                status("TOOL PROBE · Z to safe height");
                if ((err = Move(2, _cfg.SafeZMachineMm, cancel)) != null) return err;
                status("TOOL PROBE · to the setter X" + _cfg.ToolProbeXMm.ToString("0.##", ci) + " Y" + _cfg.ToolProbeYMm.ToString("0.##", ci));
                if ((err = Move(0, _cfg.ToolProbeXMm, cancel)) != null) return err;
                if ((err = Move(1, _cfg.ToolProbeYMm, cancel)) != null) return err;
                if ((err = Move(2, _cfg.ToolProbeStartZMm, cancel)) != null) return err;
                status("TOOL PROBE · probing T" + tool.Slot);
                double contactMach, contactWork;
                err = _m.ProbeZDownAndWait(_cfg.ProbeMaxDistMm, _cfg.ProbeFeedMmMin, out contactMach, out contactWork, cancel);
                if (cancel()) return "Cancelled — the probe was stopped.";
                if (!string.IsNullOrEmpty(err)) return err;
                lengthIn = contactMach / Units.MmPerInch;
                status("TOOL PROBE · T" + tool.Slot + " contact at machine Z" + contactMach.ToString("0.###", ci) + " — back to safe height");
                return Move(2, _cfg.SafeZMachineMm, cancel);
            }
            finally { _m.ProbeSequenceActive = false; }
        }

        // One axis to a machine position at its jog speed; null when it got there.
        string Move(int axis, double machineMm, Func<bool> cancel)
        {
            if (cancel()) return "Cancelled — stopped before the " + HelmSettings.AxisNames[axis] + " move.";
            string r = _m.MachineMoveAndWait(axis, machineMm, _cfg.JogSpeed[axis] * Units.MmPerInch, cancel);
            if (string.IsNullOrEmpty(r)) return null;
            return cancel() ? "Cancelled — " + r : HelmSettings.AxisNames[axis] + " move: " + r;
        }
    }

    /// <summary>The "put the tool in" prompt, asked from the probe worker on the owner's UI thread;
    /// the worker waits for the answer.</summary>
    public sealed class ManualToolAcquire
    {
        readonly Form _owner;

        public ManualToolAcquire(Form owner) { _owner = owner; }

        /// <summary>True once the operator confirms the tool is in the spindle.</summary>
        public bool Acquire(int slot)
        {
            if (_owner.IsDisposed) return false;
            return (bool)_owner.Invoke(new Func<bool>(() => HelmDialog.Confirm(_owner, "TORVEFEN — TOOL PROBE",
                "Insert T" + slot,
                "Put T" + slot + " in the spindle and tighten the collet. Keep hands clear — the machine moves to the tool setter when you press READY.",
                "READY", HelmDialog.Tone.Warn)));
        }
    }
}
