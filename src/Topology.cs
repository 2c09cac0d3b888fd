using System;
using System.Globalization;

namespace TorveFen
{
    /// <summary>
    /// What a channel is actually wired to, read from the controller's own
    /// InputMode / OutputMode configuration, and what a step response shows about
    /// its feedback and loop character — before anything in the Shepherd tunes it.
    ///
    /// Only an analog servo with encoder or resolver feedback is supported. Every
    /// other arrangement gets a refusal written to be shown on the screen and in
    /// the report, rather than a default guess.
    /// </summary>
    public static class Topology
    {
        // KMotion channel InputMode / OutputMode values.
        public const int NoInputMode = 0;
        public const int EncoderMode = 1;
        public const int AdcMode = 2;
        public const int ResolverMode = 3;
        public const int UserInputMode = 4;

        public const int NoOutputMode = 0;
        public const int MicrostepMode = 1;
        public const int DcServoMode = 2;
        public const int Brushless3PhMode = 3;
        public const int Brushless4PhMode = 4;
        public const int DacServoMode = 5;
        public const int StepDirMode = 6;
        public const int ClStepDirMode = 7;
        public const int ClMicrostepMode = 8;

        public enum Kind
        {
            Unknown,
            AnalogServo,        // DAC or PWM command with encoder feedback — the loop this module understands
            OpenLoopStepper,    // step/dir or microstep, no position input configured
            ClosedLoopStepper,  // step/dir or microstep with a position input, or a closed-loop output mode
            Commutated,         // brushless 3/4-phase — the board owns the motor
            NoOutput,           // OutputMode 0 — nothing drives this channel at all
        }

        /// <summary>The plain read from the controller's two config numbers.</summary>
        public static Kind Classify(double inputMode, double outputMode)
        {
            // An unreadable mode is classed Unknown, which is refused, rather than guessed at.
            if (double.IsNaN(inputMode) || double.IsNaN(outputMode)) return Kind.Unknown;
            // Only the low four bits choose the mode; higher bits in either value do not affect
            // the class.
            int im = ((int)inputMode) & 0x0F;
            int om = ((int)outputMode) & 0x0F;
            if (om == NoOutputMode) return Kind.NoOutput;
            if (om == Brushless3PhMode || om == Brushless4PhMode) return Kind.Commutated;
            // Steppers are split only by whether any position input is set, whatever kind it is.
            if (om == MicrostepMode || om == StepDirMode)
                return im == NoInputMode ? Kind.OpenLoopStepper : Kind.ClosedLoopStepper;
            if (om == ClStepDirMode || om == ClMicrostepMode)
                return Kind.ClosedLoopStepper;
            // A servo output with ADC or user input is still Unknown, so it gets a refusal instead
            // of tuning.
            if (om == DacServoMode || om == DcServoMode)
            {
                if (im == EncoderMode || im == ResolverMode) return Kind.AnalogServo;
                // Only an encoder or resolver counts as loop feedback here.
                return Kind.Unknown;
            }
            return Kind.Unknown;
        }

        public static string Name(Kind k)
        {
            switch (k)
            {
                case Kind.AnalogServo:       return "servo drive on an analog command, with encoder feedback";
                case Kind.OpenLoopStepper:   return "open-loop stepper (step/direction, no feedback)";
                case Kind.ClosedLoopStepper: return "closed-loop stepper (step/direction with an encoder)";
                case Kind.Commutated:        return "brushless motor commutated by the controller itself";
                case Kind.NoOutput:          return "no motor output configured";
                default:                     return "unrecognised drive arrangement";
            }
        }

        /// <summary>Does the Shepherd have anything valid to say about this channel?</summary>
        public static bool Supported(Kind k) { return k == Kind.AnalogServo; }

        /// <summary>The reason, written to be shown where a reader will actually see
        /// it — the screen and the report, not only the log. Empty for a channel the
        /// Shepherd supports.</summary>
        public static string RefusalCard(Kind k)
        {
            switch (k)
            {
                case Kind.OpenLoopStepper:
                    return "This axis is an OPEN-LOOP STEPPER: the controller sends steps and nothing comes back. "
                         + "There is no servo loop here — no P, no D, no following error — so there is nothing for "
                         + "the Shepherd to measure or tune, and any number it printed would be invented. What "
                         + "actually matters on a stepper is speed and acceleration low enough that it never loses "
                         + "steps, plus current and microstepping set at the drive. Set those, then prove them by "
                         + "cutting the same part twice and measuring it.";
                case Kind.ClosedLoopStepper:
                    return "This axis is a CLOSED-LOOP STEPPER. The Shepherd deliberately does not tune these "
                         + "yet: a step/direction channel with an encoder behaves like neither a stepper nor an "
                         + "analog servo at the limit, and the failure it hides — steps lost faster than the "
                         + "loop can recover — is exactly the one an untested procedure would provoke. Tune it "
                         + "from the drive's own software for now.";
                case Kind.Commutated:
                    return "This channel's motor is COMMUTATED BY THE CONTROLLER (brushless 3- or 4-phase). "
                         + "Commissioning one starts with phase finding, and getting that wrong at speed is "
                         + "violent. The Shepherd will not touch it; use KMotion's own brushless setup.";
                case Kind.NoOutput:
                    return "This channel has NO MOTOR OUTPUT configured (OutputMode 0) — it drives nothing. "
                         + "Check the axis-to-channel mapping in Setup before commissioning anything.";
                case Kind.Unknown:
                    return "The controller did not report a drive arrangement this software recognises for this "
                         + "channel (InputMode/OutputMode). Rather than guess at what is on the other end of the "
                         + "wires, the Shepherd stops here.";
                default:
                    return "";
            }
        }

        public enum Feedback { Unknown, Live, Phantom }

        /// <summary>
        /// Feedback from what came back through a step — independent of what the
        /// controller was configured to believe. Position that mirrors the command
        /// to within half a count through a real step is not outstanding tracking:
        /// it is what you get when nothing was measuring at all.
        /// </summary>
        public static Feedback Witness(ServoCapture cap)
        {
            // Fewer than 20 samples gives no verdict either way.
            if (cap == null || cap.Length < 20) return Feedback.Unknown;
            double maxDev = 0;     // largest |command - position| anywhere in the record
            double maxMove = 0;    // largest change of the command — did there ever BE a step?
            double c0 = cap.Cmd[0];
            for (int i = 0; i < cap.Length; i++)
            {
                double d = Math.Abs(cap.Cmd[i] - cap.Pos[i]);
                if (d > maxDev) maxDev = d;
                // Movement is taken as distance from the first command, so a step of 1 count or
                // more counts as motion even if the command later comes back.
                double m = Math.Abs(cap.Cmd[i] - c0);
                if (m > maxMove) maxMove = m;
            }
            if (maxMove < 1) return Feedback.Unknown;    // nothing moved: no witness either way
            // Example: a 1000-count step where position never differs from command by 0.5 count or
            // more anywhere is Phantom; a 0.5-count gap at any sample makes it Live.
            return maxDev < 0.5 ? Feedback.Phantom : Feedback.Live;
        }

        public enum Character
        {
            Unknown,
            // P alone settles the loop: the drive takes a speed command.
            VelocityLike,
            // P alone rings or keeps oscillating: the drive takes a torque
            // command, and damping matters.
            TorqueLike,
        }

        /// <summary>
        /// Decide the loop's character from how a P-only step response rings.
        /// A stalled or diverged step says nothing, and a step taken with
        /// derivative gain in it no longer shows what the loop itself is.
        /// </summary>
        public static Character CharacterFromPOnlyStep(StepMetrics m, double dGain)
        {
            // Any D gain above zero makes the result Unknown, so characterise only from a step
            // taken with D at zero.
            if (m == null || m.Stalled || m.Diverged) return Character.Unknown;
            // Derivative action already in the step: not a P-only response.
            if (dGain > 0) return Character.Unknown;
            // Sustained ringing, or large overshoot that reverses at least twice
            // and decays slowly: torque-like. Small overshoot with at most one
            // reversal: velocity-like. Anything in between stays undecided.
            if (m.SustainedOsc) return Character.TorqueLike;
            // Example: 30% overshoot with 2 reversals and decay ratio 0.6 is TorqueLike; 15%
            // overshoot is neither rule and stays Unknown.
            if (m.OvershootPct >= 25.0 && m.Alternations >= 2 && m.DecayRatio >= 0.5)
                return Character.TorqueLike;
            if (m.OvershootPct <= 10.0 && m.Alternations <= 1)
                return Character.VelocityLike;
            return Character.Unknown;
        }

        /// <summary>
        /// Tell the identified character to the target set. A torque-like loop
        /// gets its overshoot target halved, never below 4%. Identity for
        /// VelocityLike/Unknown: those targets are left untouched.
        /// </summary>
        public static void AdaptTargets(AutopilotMath.GainTargets t, Character c)
        {
            if (t == null || c != Character.TorqueLike) return;
            // Example: a 20% target becomes 10%; a 6% target becomes 4%, not 3%.
            t.OvershootPct = Math.Max(4.0, t.OvershootPct / 2.0);
        }

        /// <summary>
        /// The contradiction, named: a channel whose configured feedback disagrees
        /// with what its measured response shows. Returns the explanation to raise,
        /// or null.
        /// </summary>
        public static string Contradiction(Kind configured, Feedback witness, Character character)
        {
            if (witness == Feedback.Phantom)
            {
                // Phantom feedback is raised only for channels configured with feedback; other
                // kinds are refused elsewhere.
                if (configured == Kind.AnalogServo || configured == Kind.ClosedLoopStepper)
                    return "STOP — this channel is configured for encoder feedback, but through a commanded "
                         + "step the measured position matched the command EXACTLY. Real mechanics never do "
                         + "that: it is what you see when the encoder is not being read at all (not plugged in, "
                         + "wrong input channel, or a broken cable). Everything the Shepherd would measure from "
                         + "here — gains, feed-forward, following error — would be arithmetic on the "
                         + "controller's own command. Fix the feedback first.";
            }
            if (witness == Feedback.Live && configured == Kind.OpenLoopStepper)
                return "STOP — this channel is configured as an open-loop stepper (no position input), yet "
                     + "the measured position lags the command like a real feedback device. The controller's "
                     + "configuration and the machine disagree about what is wired here, and tuning either "
                     + "story would be guesswork. Check InputMode/OutputMode for this channel.";
            // Unknown witness or any other combination raises nothing.
            return null;
        }

        public static string Describe(int ch, Kind k, Feedback w, Character c,
                                      double inputMode, double outputMode)
        {
            var inv = CultureInfo.InvariantCulture;
            // Modes are shown as the raw integer, before the low-four-bit mask Classify uses.
            string cfg = (double.IsNaN(inputMode) || double.IsNaN(outputMode))
                ? "modes unreadable"
                : "InputMode " + ((int)inputMode).ToString(inv) + " / OutputMode " + ((int)outputMode).ToString(inv);
            string fb = w == Feedback.Phantom ? "NO REAL FEEDBACK (position mirrors the command)"
                      : w == Feedback.Live    ? "feedback proven live"
                      : "feedback not yet proven";
            string ch_ = c == Character.TorqueLike ? "responds like a drive taking a torque command (P alone rings — damping matters here)"
                       : c == Character.VelocityLike ? "responds like a drive taking a speed command (P alone settles it)"
                       : "loop character not yet decided";
            return "channel " + ch.ToString(inv) + ": " + Name(k) + " — " + cfg
                 + "; " + fb + "; " + ch_ + ".";
        }
    }
}
