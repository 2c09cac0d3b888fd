using System;

namespace TorveFen
{
    // A deterministic model of the KFLOP servo channels: PID -> plant, so the
    // health and tuning verbs can "run" without hardware. The model has
    // documented limitations and is not the truth.
    public sealed class ServoSim
    {
        public const double Dt = 0.00009;            // servo period, seconds

        public bool SpindleOn;
        public double CouplingKs;
        public double CouplingCs;
        public double WorstRackingCounts;

        public readonly Axis[] Ch = new Axis[8];

        public int CoupleA = -1;
        public int CoupleB = -1;

        public ServoSim()
        {
            // Each channel gets its own fixed seed, so encoder noise repeats run to run and
            // differs between channels.
            for (int i = 0; i < Ch.Length; i++)
                Ch[i] = new Axis { Rng = new Random(9127 + i * 31) };
        }

        public void EnableAxis(int ch)
        {
            var a = Ch[ch];
            // Dest starts at the measured position so enabling causes no step; loop history is
            // cleared so stale integral or filter state cannot kick.
            a.DestV = a.MeasuredPos();
            a.LastDest = a.DestV; a.LastDestForFf = a.DestV; a.LastVCmdForFf = 0;
            a.IntegState = 0; a.LastErr = 0; a.Iir1 = 0; a.Iir2 = 0;
            a.FeTripped = false;
            a.Enabled = true;
        }

        public void DisableAxis(int ch)
        {
            Ch[ch].Enabled = false;
            Ch[ch].Output = 0;
        }

        // One servo period, in this order: master transmission, PID incl.
        // FE trip + MaxErr clamp + deadband gain + FF + IIR, plant with
        // stiction, drive accel clamp.
        public void Tick()
        {
            // 1. Gantry transmissions from the masters' previous-tick dests:
            //    slave dest follows the master's dest change times the gain.
            for (int i = 0; i < Ch.Length; i++)
            {
                var a = Ch[i];
                if (a.MasterAxis >= 0 && a.MasterAxis < Ch.Length && a.MasterAxis != i)
                {
                    var m = Ch[a.MasterAxis];
                    // The slave follows the master's dest change from the previous tick, so step 1
                    // must run before LastDest is refreshed below.
                    a.DestV += a.SlaveGain * (m.DestV - m.LastDest);
                }
            }
            // All LastDest values are refreshed only after every slave has read its master's, so
            // the result does not depend on channel order.
            for (int i = 0; i < Ch.Length; i++) Ch[i].LastDest = Ch[i].DestV;

            for (int ci = 0; ci < Ch.Length; ci++)
            {
                var a = Ch[ci];
                double output = 0;

                if (a.Enabled)
                {
                    // Error uses the noisy, rounded encoder reading, so the loop sees quantization
                    // and noise while the plant state stays exact.
                    double error = a.DestV - a.MeasuredPos();

                    if (Math.Abs(error) > a.MaxFollowingError)
                    {
                        // A following-error trip disables the axis and zeroes
                        // its output; the plant still runs on.
                        a.Enabled = false;
                        a.FeTripped = true;
                        a.Output = 0;
                    }
                    else
                    {
                        // The clamped error feeds only the integrator; the proportional and
                        // derivative terms use the raw error, so MaxErr bounds wind-up speed, not
                        // stiffness.
                        double err = Math.Max(-a.MaxErr, Math.Min(a.MaxErr, error));
                        // Within DeadBandRange the proportional error is scaled by DeadBandGain;
                        // e.g. range 2, gain 0.5 turns an error of 1.6 into 0.8, while 2.4 passes
                        // unchanged.
                        double deadErr = Math.Abs(error) <= a.DeadBandRange ? error * a.DeadBandGain : error;

                        a.IntegState += err * a.I;
                        if (a.IntegState > a.MaxI) a.IntegState = a.MaxI;
                        if (a.IntegState < -a.MaxI) a.IntegState = -a.MaxI;
                        double diff = a.D * (error - a.LastErr);
                        a.LastErr = error;

                        // Velocity and acceleration come from dest differences over Dt; a 1-count
                        // dest change in one tick reads as about 11111 counts/s.
                        double vCmd = (a.DestV - a.LastDestForFf) / Dt;
                        double ff = a.FFVel * vCmd + a.FFAccel * ((vCmd - a.LastVCmdForFf) / Dt);
                        a.LastDestForFf = a.DestV; a.LastVCmdForFf = vCmd;

                        double o = a.P * deadErr + a.IntegState + diff + ff;
                        if (a.Iir != null && a.Iir.Length == 5)
                        {
                            // Direct form II: x holds the internal state; a1 and a2 feed back the
                            // stored states, b0..b2 form the output.
                            double x = o + a.Iir[0] * a.Iir1 + a.Iir[1] * a.Iir2;
                            o = a.Iir[2] * x + a.Iir[3] * a.Iir1 + a.Iir[4] * a.Iir2;
                            a.Iir2 = a.Iir1; a.Iir1 = x;
                        }
                        if (o > a.MaxOutput) o = a.MaxOutput;
                        if (o < -a.MaxOutput) o = -a.MaxOutput;
                        a.Output = o;

                        double v = o * a.OutputGain + a.OutputOffset + a.DriveOffsetDac;
                        output = a.Kt * v;
                    }
                }

                // Gantry coupling: paired motors pull each other, so
                // mechanical racking develops. The elastic force is
                // antisymmetric: each channel is pulled toward its partner.
                if (ci == CoupleA && CoupleB >= 0)
                    output -= CouplingKs * (a.TrueX - Ch[CoupleB].TrueX)
                            + CouplingCs * (a.TrueV - Ch[CoupleB].TrueV);
                else if (ci == CoupleB && CoupleA >= 0)
                    output -= CouplingKs * (a.TrueX - Ch[CoupleA].TrueX)
                            + CouplingCs * (a.TrueV - Ch[CoupleA].TrueV);

                // Load side: an elastic joint between motor and load inertia.
                if (a.LoadJ > 0)
                {
                    double ls = a.LoadK * (a.TrueX - a.LoadX) + a.LoadC * (a.TrueV - a.LoadV);
                    output -= ls;
                    double lacc = ls / a.LoadJ;
                    a.LoadV += lacc * Dt;
                    a.LoadX += a.LoadV * Dt;
                }

                output -= a.B * a.TrueV;
                // Stiction holds a near-stationary axis (below 1 count/s) while net torque stays
                // under the plateau.
                if (Math.Abs(a.TrueV) < 1.0 && Math.Abs(output) < a.Stiction) output = 0;

                // Drive-current limit: beyond the acceleration ceiling the
                // drive allows a bounded burst, then clamps the acceleration;
                // DriveVelLimit caps the speed.
                double acc = output / a.J;
                // The burst counter runs only while enabled; a disabled axis coasts with no
                // acceleration or velocity clamp.
                if (a.Enabled && a.DriveAccelLimit > 0 && Math.Abs(acc) > a.DriveAccelLimit)
                {
                    a.AccOverTicks++;
                    // With the default 1111 ticks at 90 microseconds, the burst lasts about 0.1 s
                    // before the clamp engages.
                    if (a.AccOverTicks > a.DriveAccelBurstTicks)
                        acc = Math.Sign(acc) * a.DriveAccelLimit;
                }
                else a.AccOverTicks = 0;
                a.TrueV += acc * Dt;
                if (a.Enabled && a.DriveVelLimit > 0 && Math.Abs(a.TrueV) > a.DriveVelLimit)
                    a.TrueV = Math.Sign(a.TrueV) * a.DriveVelLimit;
                a.TrueX += a.TrueV * Dt;
                if (a.TrueX < a.MinX) a.MinX = a.TrueX;
                if (a.TrueX > a.MaxX) a.MaxX = a.TrueX;
            }
            // Track the worst racking for gantry probes - each loop's own
            // encoder reads clean while the pair racks; only this sees it.
            if (CoupleA >= 0 && CoupleB >= 0)
            {
                double rr = Math.Abs(Ch[CoupleA].TrueX - Ch[CoupleB].TrueX);
                if (rr > WorstRackingCounts) WorstRackingCounts = rr;
            }
        }

        public sealed class Axis
        {
            // User-tunable parameters.
            public double P = 0, I = 0, D = 0, FFVel = 0, FFAccel = 0;
            public double MaxErr = 200.0, MaxI = 0, MaxOutput = 200;
            public double DeadBandGain = 1.0, DeadBandRange = 0.0;
            public double InputGain0 = 1.0, OutputGain = 1.0, OutputOffset = 0.0;
            public double Vel = 4000, Accel = 40000, Jerk = 4.0e6;
            public double J = 4e-6, B = 0.004, Kt = 50;
            public double Stiction = 0;         // Coulomb plateau, counts-torque
            public double DriveOffsetDac = 0;   // calibrated amp offset
            // Drive-current limit: a bounded burst above DriveAccelLimit, then
            // the acceleration is clamped. DriveAccelLimit = 0 disables it.
            public double DriveAccelLimit = 0;
            public double DriveVelLimit = 0;
            public int DriveAccelBurstTicks = 1111;
            internal int AccOverTicks;          // dt ticks the limit has held
            // Gantry model: a master axis drives its slave with its
            // previous-tick transmission times SlaveGain. MasterAxis = -1
            // means independent.
            public int MasterAxis = -1;
            public double SlaveGain = 1.0;
            // Load side: LoadJ = 0 disables (motor == load).
            public double LoadJ;
            public double LoadK, LoadC;         // elastic joint, toward the motor
            public double LoadX, LoadV;
            public int InputMode = 1, OutputMode = 5;
            public double EncSign = 1, EncNoise = 0.6;

            // FE trip threshold (counts). The default 1.0e9 effectively never
            // trips; tests/probes that want an FE trip set this below their
            // injected error.
            public double MaxFollowingError = 1.0e9;

            // Loop state.
            internal double IntegState, LastErr, LastDest, LastDestForFf, LastVCmdForFf;
            internal double Iir1, Iir2;
            // Filter coefficients (a1, a2, b0, b1, b2).
            public double[] Iir;                // null = pass-through

            public double TrueX, MinX, MaxX, TrueV, DestV, Output;
            public bool Enabled, FeTripped;
            internal Random Rng;

            public double MeasuredPos()
            {
                // Noise is uniform in plus or minus EncNoise before rounding; with the default 0.6
                // a still axis can read one count either side.
                double raw = TrueX * EncSign + (Rng != null ? (Rng.NextDouble() * 2 - 1) * EncNoise : 0);
                return Math.Round(raw) * InputGain0;
            }
        }
    }
}
