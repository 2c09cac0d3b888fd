namespace TorveFen.Updating
{
    /// <summary>What BootApplyGate.Decide says about applying a staged update at this start.</summary>
    public enum BootApplyVerdict
    {
        NothingToApply, OutsideBootWindow, MachineNotIdle, OperatorWorking,
        AttemptCapReached, InstallerNotVerified, Apply
    }
}
