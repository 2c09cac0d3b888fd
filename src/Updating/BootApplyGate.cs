using System;

namespace TorveFen.Updating
{
    /// <summary>
    /// THE BOOT-APPLY GATE as a PURE function — every condition injected, so each one can be
    /// flipped and the verdict checked.
    ///
    /// Ordering matters: the cheap facts decide first and the callbacks answer last. The
    /// callbacks are lazy funcs on purpose: the file reads and the re-hash do NOT run until
    /// the decision actually needs them.
    /// </summary>
    public static class BootApplyGate
    {
        /// Only this long after boot counts as the boot moment.
        public const int BootWindowMs = 120000;

        /// Auto-apply is capped at two attempts.
        public const int MaxAttempts = 2;

        /// <summary>
        /// Decide whether the update is applied at THIS logon.
        /// Callback exceptions are not caught here; the caller must turn them into false.
        /// </summary>
        public static BootApplyVerdict Decide(
            bool updateAvailable,
            bool applyBusyOrClosing,
            int msSinceBoot,
            bool machineIdle,
            bool executing,
            bool operatorWorking,
            Func<int> priorAttempts,
            Func<bool> installerVerified)
        {
            // The checks run cheapest first. priorAttempts and installerVerified run only when
            // every earlier condition passed.
            if (!updateAvailable || applyBusyOrClosing) return BootApplyVerdict.NothingToApply;
            // The moment test — read from the CLOCK, not from an in-memory counter.
            if (msSinceBoot > BootWindowMs) return BootApplyVerdict.OutsideBootWindow;
            if (!machineIdle || executing) return BootApplyVerdict.MachineNotIdle;
            // An operator control stream already connected means someone is at the machine.
            if (operatorWorking) return BootApplyVerdict.OperatorWorking;
            // This callback is skipped entirely for any busy, late or non-idle boot.
            if (priorAttempts() >= BootApplyGate.MaxAttempts) return BootApplyVerdict.AttemptCapReached;
            // Last: everything above refuses WITHOUT touching the installer. Only an idle,
            // in-window candidate pays the re-hash, and a failed check holds the gate shut.
            if (!installerVerified()) return BootApplyVerdict.InstallerNotVerified;
            return BootApplyVerdict.Apply;
        }
    }
}
