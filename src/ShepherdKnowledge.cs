/*
 * Maps each short knowledge key carried by the journal to a headed paragraph of explanation, so a
 * screen can show what a journaled step meant. The table is built once, when the class is first
 * touched, and nothing here adds to it or removes from it afterwards. Get is the only way in. It
 * returns the stored Entry for an exact key, or null when the key is null or not in the table, so
 * every caller needs a path for a step with no explanation.
 */
using System.Collections.Generic;

namespace TorveFen
{
    /// <summary>
    /// What EXPLAIN THE LAST STEP shows: one short explanation per knowledge key the Autopilot,
    /// its gain decisions and the wiggle watch write into the journal.
    /// </summary>
    public static class ShepherdKnowledge
    {
        /// <summary>
        /// One explanation: a short upper-case heading and a paragraph of plain text. Get returns
        /// the instance held in the table, and its fields are public and writable. A change made
        /// through one reference is therefore what every later Get for that key returns.
        /// </summary>
        public sealed class Entry
        {
            /// <summary>
            /// Title is the heading and Body the paragraph shown under it. Both are set once by E
            /// while the table is built, and every entry in the table has a non-null value for
            /// each.
            /// </summary>
            public string Title, Body;
        }

        /// <summary>
        /// Keys are matched with the dictionary's default comparer, which is ordinal and
        /// case-sensitive: "d-gain" finds its entry and "D-Gain" finds nothing. A key written into
        /// the journal must match its row here character for character, as the "wiggle" key passed
        /// by ShepherdWiggleWatch does. Rows are in alphabetical key order only for reading, and
        /// lookup does not depend on it. The collection initializer calls Add, so a repeated key
        /// throws while this static field is initialised. Every later use of the class then fails
        /// with a TypeInitializationException, which means each new key must be unique.
        /// </summary>
        private static readonly Dictionary<string, Entry> Table = new Dictionary<string, Entry>
        {
            { "arena", E("THE ARENA",
                "Every test move stays inside a window around where the axis started. The board-side guard knows the window too and kills the axes the moment one leaves it. Before homing and soft limits the window is a slice of the stated travel; once the frame is referenced it is the room to the nearer soft limit, less a margin.") },
            { "capture", E("A CAPTURE",
                "The board records command, position and output every servo cycle (90 microseconds) while the axis makes a step or a move. Each decision in the journal is read off such a recording — nothing is judged by ear or by eye.") },
            { "d-gain", E("D — THE DAMPER",
                "Derivative gain pushes against speed, so it calms the ringing that P causes. The Shepherd adds D when a step rings and keeps it under a ceiling relative to P, because beyond it D only amplifies encoder noise into a buzz.") },
            { "deadband", E("DEAD BAND",
                "Inside DeadBandRange counts of error the loop uses DeadBandGain instead of P. With gain 0 the servo stops chasing encoder dither at rest, which is what hums. The range is set from the measured dither; a small in-band gain stays only if it damps a ringing return without bringing the hum back.") },
            { "diverge", E("RUNAWAY",
                "The error grew instead of shrinking: the feedback sign is wrong, or the gains are past what the loop can hold. A runaway under the probe settings dies within milliseconds on a tight kill; the Shepherd flips the encoder sign once or falls back to the last stable gains.") },
            { "estop", E("THE E-STOP DRILL",
                "Before anything moves, the operator presses the E-STOP and the Shepherd watches for it to bite. An emergency stop that has not been proven this session does not count. Then the drives must answer a tiny test move before tuning starts.") },
            { "fe-kill", E("FOLLOWING-ERROR KILL",
                "MaxFollowingError is the error at which the board disables the axis instantly. During tuning it is kept tight so a mistake costs a hair of motion; a trip is evidence, and the ladder brackets around it instead of pushing through.") },
            { "ffaccel", E("FFACCEL",
                "Acceleration feed-forward adds output in proportion to the commanded ramp. It is written only when two ramps at different rates agree on the same law — a guessed value shakes the machine at every speed change.") },
            { "ffvel", E("FFVEL",
                "Velocity feed-forward cancels drag before any error builds. The Shepherd measures the drag at several positions and speeds and writes FFVel only when the runs agree, rather than nudging it toward a target step by step.") },
            { "gain-move", E("JUDGED BY MOVES",
                "Gains are judged by a profiled move like the ones jobs make: P climbs while the peak following error keeps falling. When raises stop paying the ladder settles at the knee; when a move can no longer grade the gains it continues on steps, a bounded number of raises at most.") },
            { "gantry", E("GANTRY PAIR",
                "Two motors drive one beam. They enable together or not at all, the guard compares both encoders every servo cycle and kills both if they split, and the slave's load is watched: a slave straining against its master stops every climb.") },
            { "gantry-probe", E("ONE MOTOR AT A TIME",
                "From scratch, each motor of a pair is probed alone, de-slaved, with half a millimetre of motion — enough to prove its sign and direction without racking the beam. Only then is the slave geared back to its master.") },
            { "guard", E("THE BOARD-SIDE GUARD",
                "A small program on the controller's own thread watches the commissioning axes at servo rate: pair split, divergence, arena, spindle held off, and a dead-man heartbeat from this PC. If the PC hangs, the guard still stops the machine.") },
            { "hum", E("REST HUM",
                "A servo at standstill chases encoder dither, and a velocity drive turns that into sound. Fixes in order: the drive's own standstill gain set and auto-offset, then a dead band, then a low-pass filter, and QUIET IDLE, which rests the axes after idle.") },
            { "lp-filter", E("LOW-PASS FILTER",
                "A ring above 120 Hz at rest gets a second-order low-pass below it. Filters cost phase, so stability is proven again with the filter in; if rest gets worse, the filter is removed — a fix that costs more than it buys never stays.") },
            { "maxerr", E("SHIPPED KILL AND MAXERR",
                "The shipped MaxFollowingError comes from measurement: the worst healthy peak with margin, the cold-start jog, never tighter than what the machine already ran. MaxErr sits 1.1x above it so the axis can always out-pull its own trip.") },
            { "maxoutput", E("OUTPUT AUTHORITY",
                "MaxOutput caps what the servo may command. Probes start with barely enough to creep; the ladder doubles authority when the axis stalls or saturates, up to a fixed cap.") },
            { "motor", E("MOTOR CEILING",
                "No speed is proven above 85% of what the motor can turn at its rated RPM (MOTOR FACTS in Setup): torque thins near rated speed, and no measurement can certify a speed the motor cannot reach.") },
            { "offset", E("OUTPUT BIAS",
                "A servo holding a steady output at rest is fighting something: a drive whose 0 V is not standstill, or gravity. OutputOffset trims it; the drive's own analog auto-offset is the permanent fix.") },
            { "osc-onset", E("WHERE RINGING STARTS",
                "Every loop has a stiffness above which a kick rings and will not die. The witness kicks the settled gains with a step and walks P down until the ring dies; a ring that keeps its frequency whatever P does lives in the drive or the structure, not this loop.") },
            { "p-gain", E("P — THE MUSCLE",
                "Proportional gain sets how hard the loop pulls toward the command. Higher holds position stiffer and tracks better, until it rings. The ladder raises P step by step and stops where the evidence stops.") },
            { "rollback", E("ROLLBACK",
                "Every parameter the Autopilot may touch is saved before the first write. A failed axis or an abort restores the entry values and parks the axes disabled; nothing is permanent until APPLY.") },
            { "slave-sign", E("DIRECTION",
                "The operator confirms which way the axis moved. A wrong direction is corrected by flipping the encoder and the output together, which keeps the loop's feedback negative while reversing the machine's direction.") },
            { "spindle", E("SPINDLE OFF",
                "The spindle is switched off before anything enables and the guard holds its bits off every servo cycle for the whole session. Without wired spindle bits, only the operator's word protects against it.") },
            { "stage-a", E("STAGE A",
                "The axis moves and holds on conservative, measured values. Identification — feed-forward, ramps and speeds — needs a referenced frame: home the machine and set soft limits (stage B), then run the Autopilot again.") },
            { "stage-c", E("STAGE C",
                "Homed with soft limits set, the axis is centred in its travel and identified: drag, ramp and speed are measured by growing swings, each judged at a third of the kill budget, until a bracket closes on the honest ceiling.") },
            { "stall", E("STALL",
                "The command moved and the axis did not: brake, drive enable, a jam, or too little authority. Authority is doubled up to the cap before the Shepherd calls it.") },
            { "topology", E("WHAT IS WIRED",
                "Only an analog servo drive with encoder feedback is tuned. The controller's InputMode and OutputMode are read first, and a step proves the feedback is real; a configuration the machine contradicts is refused rather than guessed at.") },
            { "wiggle", E("WIGGLE WATCH",
                "Nothing is commanded. While you flex cables and tap connectors, the held axes are sampled continuously: an error spike, a position jump, an axis dropping out or a pair splitting is logged with the second it happened — wiggle, read the journal, find the wire.") },
        };

        /// <summary>The entry for a journal key, or null for none.</summary>
        public static Entry Get(string key)
        {
            Entry e;
            // The null test comes first because Dictionary.TryGetValue throws
            // ArgumentNullException for a null key. With it, a journal line that carries no key
            // yields null, just like one with an unknown key. Example: Get("stall") returns the
            // STALL entry, while Get("Stall") and Get(null) both return null.
            return key != null && Table.TryGetValue(key, out e) ? e : null;
        }

        /// <summary>
        /// Shorthand that keeps each table row to one initializer line. Each call builds a fresh
        /// Entry, so no two keys share an instance, and a change to one entry's fields cannot show
        /// up under another key.
        /// </summary>
        private static Entry E(string title, string body)
        {
            return new Entry { Title = title, Body = body };
        }
    }
}
