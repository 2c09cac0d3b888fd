namespace TorveFen
{
    /// <summary>
    /// The seam between the Shepherd and a machine: the board (KflopShepherdRig) or the servo
    /// model (SimShepherdRig). Positions, errors and limits are in counts; a reading the rig
    /// cannot take is NaN, a capture it cannot make is null.
    /// </summary>
    public interface IShepherdRig
    {
        bool Connected { get; }
        double ServoDtSec { get; }

        double ReadParam(int ch, string name);
        bool WriteParam(int ch, string name, double value);
        bool WriteIir(int ch, int section, double a1, double a2, double b0, double b1, double b2);

        bool EnableAxis(int ch);
        void DisableAxis(int ch);
        bool IsEnabled(int ch);
        double Position(int ch);

        ServoCapture StepCapture(int ch, double counts, int samples);
        ServoCapture MoveCapture(int ch, double counts, int samples);
        ServoCapture RestCapture(int ch, int samples);
        double[] RestFeSeries(int ch, double seconds);
        double RestOutputMean(int ch, double seconds);
        void FePeakReset();
        double FePeakOf(int ch);
        bool MoveRelWait(int ch, double counts, double timeoutSec, out bool faulted);

        bool AmpsEnable(out string what);
        void AmpsCycle();
        void StopAll();

        int SpindleOnBit { get; }
        int SpindleDirBit { get; }
        bool SpindleForceOff();

        bool GuardStart(GuardPlan plan);
        bool GuardAlive();
        int GuardFault();
        void GuardFaultClear();
        void GuardHeartbeat();
        void GuardMode(int modeBits);
        void GuardRebase();
        void GuardStop();

        void ReadWitness(out bool connected, out int enableMask, out long inputBits);
        int EStopBit { get; }
        bool SaveEStopBit(int bit, bool activeLow);
        void Log(string line);
    }
}
