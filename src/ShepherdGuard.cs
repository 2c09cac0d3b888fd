using System;
using System.Globalization;
using System.Text;

namespace TorveFen
{
    // The Shepherd's guard: a tiny KFLOP program that runs at servo rate
    // underneath the Autopilot. Any host-process fault stops the host's
    // control loop, and the drives hold their last command: the machine keeps
    // moving with nobody driving it. This program watches the same axes every
    // servo cycle and kills every guarded axis on a fault: pair drop-out,
    // divergence past the limit (a binding gantry), an arena runaway, or a
    // silent host heartbeat while the dead-man is armed. It stamps a
    // proof-of-life marker at startup; the host verifies that stamp was
    // written BY THIS PROGRAM before it trusts the guard.
    //
    // The host kills the guard by its THREAD NUMBER, never by process index.
    public static class ShepherdGuard
    {
        // persist slots
        public const int PvStamp = 170;      // guard writes RunStamp, then the host compares
        public const int PvHostHb = 171;     // host writes a heartbeat counter
        public const int PvAlive = 172;      // guard writes its own loop counter (host-link ping)
        public const int PvFault = 173;      // first fault code; sticky until host clears it
        public const int PvMode = 174;       // guard modes armed by the host
        public const int PvCmd = 175;        // host commands into the loop: 1 = rebase, 2 = reset FE peaks
        public const int PvFePeakBase = 176; // guard writes per-slot peak following error here, slot i at base+i

        // modes (bits)
        public const int ModePair = 1;
        public const int ModeArena = 2;
        public const int ModeDeadman = 4;

        // fault codes: 1 = dead-man; 100+i = pair i divergence;
        // 200+i = pair i's enable mismatch; 300+i = arena breach on guarded slot i.
        public const int FaultDeadman = 1;
        public const int FaultDivergenceBase = 100;
        public const int FaultSplitBase = 200;
        public const int FaultArenaBase = 300;

        // output readback: the guard mirrors each guarded channel's output
        // into persist, so the host can watch the loops work. Slot i = guarded
        // slot i's output; following error slot i = MirrorFeBase + i.
        public const int MirrorOutputBase = 100;
        public const int MirrorFeBase = 104;
        public const int MirrorSlots = 4;

        public static string DecodeFault(int code, GuardPlan plan)
        {
            if (code == 0) return "";
            var inv = CultureInfo.InvariantCulture;
            if (code == FaultDeadman)
                return "GUARD: the app stopped feeding the dead-man heartbeat mid-motion — "
                     + "all commissioning axes were shut down on the board.";
            if (code >= FaultArenaBase)
            {
                int slot = code - FaultArenaBase;
                if (plan != null && slot < plan.Channels.Count)
                    return "GUARD: channel " + plan.Channels[slot] + " left the commissioning arena — "
                         + "all commissioning axes were shut down.";
            }
            if (code >= FaultSplitBase && code < FaultArenaBase)
            {
                int pi = code - FaultSplitBase;
                string who = plan != null && pi < plan.Pairs.Count
                    ? "channels " + plan.Pairs[pi].MasterCh + "/" + plan.Pairs[pi].SlaveCh : "a gantry pair";
                return "GUARD: one side of " + who + " dropped out (following-error trip is per-motor) — "
                     + "the other side was killed the same servo cycle before it could twist the gantry.";
            }
            if (code >= FaultDivergenceBase && code < FaultSplitBase)
            {
                int pi = code - FaultDivergenceBase;
                string who = plan != null && pi < plan.Pairs.Count
                    ? "channels " + plan.Pairs[pi].MasterCh + "/" + plan.Pairs[pi].SlaveCh : "a gantry pair";
                return "GUARD: the two sides of " + who + " moved apart past the divergence limit — "
                     + "both were killed. The pair is binding, one motor is weak, or the gearing sign is wrong.";
            }
            return "GUARD: fault " + code.ToString(inv) + " — all commissioning axes were shut down.";
        }

        public static bool IsDivergenceFault(int code)
        {
            return code >= FaultDivergenceBase && code < FaultSplitBase;
        }

        // The channel's own arena radius when the plan gives one, otherwise
        // the plan-wide radius.
        public static double ArenaRadiusOfSlot(GuardPlan plan, int i)
        {
            if (plan == null) return 0.0;
            if (plan.ArenaCountsPerChannel != null && i < plan.ArenaCountsPerChannel.Count
                && plan.ArenaCountsPerChannel[i] > 0.0)
                return plan.ArenaCountsPerChannel[i];
            return plan.ArenaCounts;
        }

        // ---- the K flop source, generated per plan -------------------------

        public static string BuildSource(GuardPlan plan)
        {
            if (plan == null || plan.Channels == null || plan.Channels.Count == 0) return null;
            if (plan.Channels.Count > 6 || plan.Pairs.Count > 3) return null; // caller refuses
            var inv = CultureInfo.InvariantCulture;
            StringBuilder sb = new StringBuilder();
            Action<string> w = s => sb.Append(s).Append("\r\n");
            Func<double, string> N = d => d.ToString("0.###", inv);

            w("#include \"KMotionDef.h\"");
            w("");
            w("// TorveFen SHEPHERD GUARD - generated, do not edit. Runs at servo");
            w("// rate underneath the Autopilot. Any fault kills EVERY guarded");
            w("// axis; the host reads the cause from persist and explains it.");
            w("// TCC67 style: literal constants, module-scope globals only.");
            w("#define GRD_STAMP persist.UserData[" + PvStamp + "]");
            w("#define GRD_HB persist.UserData[" + PvHostHb + "]");
            w("#define GRD_ALIVE persist.UserData[" + PvAlive + "]");
            w("#define GRD_FAULT persist.UserData[" + PvFault + "]");
            w("#define GRD_MODE persist.UserData[" + PvMode + "]");
            w("#define GRD_CMD persist.UserData[" + PvCmd + "]");
            w("");
            w("int lasthb = -1;");
            w("double lasthbt = 0.0;");
            w("int based = 0;");
            for (int p = 0; p < plan.Pairs.Count; p++)
            {
                w("double mb" + p + " = 0.0;   // pair " + p + " master base");
                w("double sb" + p + " = 0.0;   // pair " + p + " slave base");
            }
            for (int i = 0; i < plan.Channels.Count; i++)
                w("double ab" + i + " = 0.0;   // arena base ch" + plan.Channels[i]);
            for (int s = 0; s < plan.Channels.Count && s < MirrorSlots; s++)
                w("double pk" + s + " = 0.0;   // FE peak slot " + s);
            w("double dv = 0.0;");
            w("double fe = 0.0;");
            w("int alive = 0;");
            w("");
            w("void KillAll()");
            w("{");
            foreach (int ch in plan.Channels)
                w("    DisableAxis(" + ch + ");");
            w("}");
            w("");
            w("void Rebase()");
            w("{");
            for (int p = 0; p < plan.Pairs.Count; p++)
            {
                w("    mb" + p + " = chan[" + plan.Pairs[p].MasterCh + "].Position;");
                w("    sb" + p + " = chan[" + plan.Pairs[p].SlaveCh + "].Position;");
            }
            for (int i = 0; i < plan.Channels.Count; i++)
                w("    ab" + i + " = chan[" + plan.Channels[i] + "].Position;");
            w("    based = 1;");
            w("}");
            w("");
            w("main()");
            w("{");
            w("    GRD_FAULT = 0;");
            w("    GRD_CMD = 0;");
            if (plan.SpindleOnBit >= 0)
                w("    ClearBit(" + plan.SpindleOnBit + ");   // spindle OFF before anything enables");
            if (plan.SpindleDirBit >= 0)
                w("    ClearBit(" + plan.SpindleDirBit + ");");
            w("    Rebase();");
            w("    lasthbt = Time_sec();");
            w("    GRD_STAMP = " + plan.RunStamp + ";   // host verifies THIS program answered");
            w("    for (;;)");
            w("    {");
            w("        WaitNextTimeSlice();");
            w("        alive = alive + 1;");
            w("        GRD_ALIVE = alive;");
            if (plan.SpindleOnBit >= 0) w("        ClearBit(" + plan.SpindleOnBit + ");   // spindle held OFF all session");
            if (plan.SpindleDirBit >= 0) w("        ClearBit(" + plan.SpindleDirBit + ");");
            w("        if (GRD_CMD == 1) { Rebase(); GRD_CMD = 0; }");
            {
            StringBuilder pk = new StringBuilder("        if (GRD_CMD == 2) { ");
            for (int s = 0; s < plan.Channels.Count && s < MirrorSlots; s++) pk.Append("pk").Append(s).Append(" = 0.0; ");
            pk.Append("GRD_CMD = 0; }");
            w(pk.ToString());
            }
            w("        if (GRD_HB != lasthb) { lasthb = GRD_HB; lasthbt = Time_sec(); }");
            w("        if ((GRD_MODE & " + ModeDeadman + ") != 0 && Time_sec() - lasthbt > 1.5)");
            w("        {");
            w("            KillAll();");
            w("            if (GRD_FAULT == 0) GRD_FAULT = " + FaultDeadman + ";");
            w("        }");
            for (int p = 0; p < plan.Pairs.Count; p++)
            {
                GuardPair gp = plan.Pairs[p];
                w("        if ((GRD_MODE & " + ModePair + ") != 0)");
                w("        {");
                w("            if (chan[" + gp.MasterCh + "].Enable != chan[" + gp.SlaveCh + "].Enable)");
                w("            {");
                w("                KillAll();");
                w("                if (GRD_FAULT == 0) GRD_FAULT = " + (FaultSplitBase + p) + ";");
                w("            }");
                w("            dv = (chan[" + gp.SlaveCh + "].Position - sb" + p + ") - " + N(gp.SlaveGain) + " * (chan[" + gp.MasterCh + "].Position - mb" + p + ");");
                w("            if (dv < 0) dv = -dv;");
                w("            if (dv > " + N(gp.DivergenceLimitCounts) + ")");
                w("            {");
                w("                KillAll();");
                w("                if (GRD_FAULT == 0) GRD_FAULT = " + (FaultDivergenceBase + p) + ";");
                w("            }");
                w("        }");
            }
            for (int i = 0; i < plan.Channels.Count; i++)
            {
                double lim = ArenaRadiusOfSlot(plan, i);
                if (lim <= 0.0) continue;
                w("        if ((GRD_MODE & " + ModeArena + ") != 0)");
                w("        {");
                w("            dv = chan[" + plan.Channels[i] + "].Position - ab" + i + ";");
                w("            if (dv < 0) dv = -dv;");
                w("            if (dv > " + N(lim) + ")");
                w("            {");
                w("                KillAll();");
                w("                if (GRD_FAULT == 0) GRD_FAULT = " + (FaultArenaBase + i) + ";");
                w("            }");
                w("        }");
            }
            for (int i = 0; i < plan.Channels.Count && i < MirrorSlots; i++)
            {
                int ch = plan.Channels[i];
                w("        fe = chan[" + ch + "].Dest - chan[" + ch + "].Position;");
                w("        persist.UserData[" + (MirrorOutputBase + i) + "] = (int)chan[" + ch + "].Output;");
                w("        persist.UserData[" + (MirrorFeBase + i) + "] = (int)fe;");
                w("        if (fe < 0) fe = -fe;");
                w("        if (chan[" + ch + "].Enable && fe > pk" + i + ") pk" + i + " = fe;   // peak latches at death, coast is not FE");
                w("        persist.UserData[" + (PvFePeakBase + i) + "] = (int)pk" + i + ";");
            }
            w("    }");
            w("}");
            return sb.ToString();
        }

        // Pick a KFLOP thread that is free in the board's own eyes AND clear of
        // everything the host itself runs. Walks a small preference order.
        public static int PickThread(int preferred, int homeThread, int watchdogThread, int toolThread, int runningMask)
        {
            for (int attempt = 0; attempt <= 7; attempt++)
            {
                int t = attempt == 0 ? preferred : attempt;
                if (t < 1 || t > 7) continue;
                if (t == homeThread || t == watchdogThread || t == toolThread) continue;
                if (runningMask >= 0 && (runningMask & (1 << t)) != 0) continue; // something holds it
                return t;
            }
            return -1;
        }
    }
}
