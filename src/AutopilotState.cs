namespace TorveFen
{
    /// <summary>
    /// Where an Autopilot run stands. Running is first so a fresh engine reads as running until
    /// it ends; the screen and the stage rail colour by the three end states.
    /// </summary>
    public enum AutopilotState
    {
        Running,
        WaitingOnOperator,
        Done,
        Failed,
        Aborted
    }
}
