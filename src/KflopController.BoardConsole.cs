using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using KMotion_dotNet;

namespace TorveFen
{
    /// <summary>
    /// IMotionController backed by the KFLOP via the KMotion .NET API.
    /// Board calls are serialized through _kmLock.
    /// </summary>
    public partial class KflopController : IMotionController
    {
        // Write the board-executable routine that homes `axes` - all of them, simultaneously - and
        // return its source. Pure string building, no board command.
        //
        // UNROLLED, EVERY AXIS - no arrays and no helper functions with arguments: TCC67 miscompiled
        // the array/helper version of this program. Literal constants, module globals and zero-arg
        // functions only.
        //
        // SETTLE BEFORE YOU READ. A jog STOP is asynchronous, so every stopped axis waits CheckDone()
        // for real before anything is zeroed/read.
        public static string BuildHomeSource(HelmSettings cfg, List<int> axes)
        {
            int n = axes.Count;
            int[] mch = new int[n], sch = new int[n], bit = new int[n], dir = new int[n];
            double[] seek = new double[n], slow = new double[n], bk = new double[n], pk = new double[n];
            double[] to = new double[n], cap = new double[n];
            for (int k = 0; k < n; k++)
            {
                int ax = axes[k];
                double cPerMm = cfg.CountsPerInch[ax] / HelmSettings.MmPerInch;
                mch[k] = cfg.AxisChannel[ax];
                sch[k] = cfg.HomeSlaveCh[ax];
                bit[k] = cfg.HomeBit[ax];
                dir[k] = cfg.HomeDir[ax] >= 0 ? 1 : -1;
                seek[k] = cfg.HomeFastFor(ax) * cPerMm;
                slow[k] = cfg.HomeSlowFor(ax) * cPerMm;
                bk[k] = cfg.HomeBackoffMm * cPerMm;
                pk[k] = cfg.HomeParkMm * cPerMm;
                to[k] = HomingApproachTimeoutSec * cPerMm;
                cap[k] = cfg.SeekCapMm(ax) * cPerMm;     // 0 = unlimited
            }
            double[] phaseTimeout = HomePhaseTimeouts(cfg, axes);
            string EOL = "\r\n";
            StringBuilder sb = new StringBuilder();
            // One literal culture, always: a float like 0.056 formats as ",056" under a comma
            // locale and would collide with the C argument separator.
            Func<double, string> f = delegate(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); };
            // Raw INPUT bit, resolved as (ReadBit(bit)==0) for switches active-low and
            // (ReadBit(bit)!=0) otherwise.
            Func<int, string> LT = delegate(int k) {
                return "(ReadBit(" + bit[k] + ") " + (cfg.HomeSwitchActiveLow ? "==" : "!=") + " 0)";
            };
            // True when the axis (or its slave) has lost its Enable.
            // Fault numbers base + axis*100 + n are left in persist[187].
            Func<int, string> NL = delegate(int k) { return "(!chan[" + mch[k] + "].Enable" + (sch[k] >= 0 ? " || !chan[" + sch[k] + "].Enable" : "") + ")"; };
            Action scanMask = delegate()
            {
                sb.Append("    gm = 0;" + EOL);
                for (int k = 0; k < n; k++)
                    sb.Append("    if" + LT(k) + " gm = gm | " + (1 << k) + ";" + EOL);
            };
            sb.Append("#include \"KMotionDef.h\"" + EOL);
            sb.Append("// TorveFen homing (auto-generated from Setup - do not edit)." + EOL);
            sb.Append("// Homes " + n + " axis(es) simultaneously; see KflopController.BuildHomeSource." + EOL);
            sb.Append("// UNROLLED ON PURPOSE: TCC67 miscompiled the array/helper version of this" + EOL);
            sb.Append("// program (reads its own failure dump contradicted). Only literal constants," + EOL);
            sb.Append("// module globals and zero-arg functions here - keep it that way." + EOL);
            sb.Append("// Each phase's timeout is sized from the slowest axis's worst-case travel" + EOL);
            sb.Append("// over that phase's speed (x1.5, floor 20 s, ceiling 600 s; 60 s where no" + EOL);
            sb.Append("// travel could be derived). A single fixed 60 s once failed a healthy" + EOL);
            sb.Append("// 3.5 m axis homing from its far end - a 30 mm/s seek needs ~117 s." + EOL);
            string[] phaseName = { "SEEKFAST", "BACKOFF", "SEEKSLOW", "PARK" };
            for (int ph = 0; ph < 4; ph++)
                sb.Append("#define TMO_" + phaseName[ph] + " " + phaseTimeout[ph].ToString("F1", CultureInfo.InvariantCulture) + EOL);
            // ---- module globals --------
            sb.Append(EOL + "int fault, alldone, anyv, didv, sawm;" + EOL);
            sb.Append("int gm, gprev, gstable, ghost;" + EOL);
            sb.Append("double tsec, dj, gt0;" + EOL);
            for (int k = 0; k < n; k++)
            {
                sb.Append("int fnd" + k + ", hit" + k + ", gone" + k + ", reen" + k + ", lm" + k + (sch[k] >= 0 ? ", ls" + k : "") + ";" + EOL);
                sb.Append("double dz" + k + ", rel" + k + ";" + EOL);
            }
            sb.Append(EOL);
            // ---- seekfast / seekslow: jog every axis TOWARD its sensor, 2-slice debounce ----
            // Every exit path stops all jogs and waits CheckDone() before returning, so the
            // caller can zero straight after.
            for (int ph = 0; ph < 2; ph++)
            {
                double[] spd = (ph == 0) ? seek : slow;
                string nm = (ph == 0) ? "seekfast" : "seekslow";
                sb.Append("// jog every axis TOWARD its sensor until it triggers (2-slice debounce)." + EOL);
                sb.Append("int " + nm + "()" + EOL + "{" + EOL + "    tsec = Time_sec();" + EOL);
                sb.Append("    sawm = 0;" + EOL);
                for (int k = 0; k < n; k++)
                    sb.Append("    fnd" + k + " = 0; hit" + k + " = 0; dz" + k + " = chan[" + mch[k] + "].Dest;"
                        + " Jog(" + mch[k] + ", " + f(dir[k] * spd[k]) + ");" + EOL);
                sb.Append("    for(;;){" + EOL + "        WaitNextTimeSlice();" + EOL + "        alldone = 1;" + EOL);
                for (int k = 0; k < n; k++)
                {
                    sb.Append("        if(!fnd" + k + "){" + EOL);
                    sb.Append("            if" + LT(k) + "{" + EOL);
                    sb.Append("                hit" + k + " = hit" + k + " + 1;" + EOL);
                    sb.Append("                if(hit" + k + " >= 2){ Jog(" + mch[k] + ", 0); fnd" + k + " = 1; sawm = sawm | " + (1 << k) + "; }" + EOL);
                    sb.Append("                else alldone = 0;" + EOL);
                    sb.Append("            } else {" + EOL);
                    sb.Append("                hit" + k + " = 0;" + EOL);
                    // A disabled axis faults the whole sequence, so every other axis stops too.
                    sb.Append("                if" + NL(k) + "{ fault = 1; persist.UserData[187] = " + (2001 + k * 100) + "; }" + EOL);
                    if (cap[k] > 0)
                    {
                        // An axis that does not reach its own switch within its travel cap faults,
                        // measured from where that phase's jog began.
                        sb.Append("                dj = chan[" + mch[k] + "].Dest - dz" + k + "; if(dj < 0) dj = -dj;" + EOL);
                        sb.Append("                if(dj > " + f(cap[k]) + "){ Jog(" + mch[k] + ", 0); fault = 1; persist.UserData[187] = " + (2002 + k * 100) + "; }" + EOL);
                    }
                    sb.Append("                alldone = 0;" + EOL);
                    sb.Append("            }" + EOL + "        }" + EOL);
                }
                string[] phToken = { "TMO_SEEKFAST", "TMO_SEEKSLOW" };
                sb.Append("        if(Time_sec() - tsec > " + phToken[ph] + "){ fault = 1; persist.UserData[187] = 2003; }" + EOL);
                sb.Append("        if(fault) break;" + EOL);
                sb.Append("        if(alldone) break;" + EOL);
                sb.Append("    }" + EOL);
                for (int k = 0; k < n; k++)
                    sb.Append("    Jog(" + mch[k] + ", 0);" + EOL);
                for (int k = 0; k < n; k++)
                    sb.Append("    while(!CheckDone(" + mch[k] + ")) WaitNextTimeSlice();   // settle before anything reads/zeroes positions" + EOL);
                sb.Append("    persist.UserData[195] = persist.UserData[195] | sawm;   // DIAG: switches seen" + EOL);
                sb.Append("    return fault;" + EOL + "}" + EOL + EOL);
            }
            // ---- backoffslow / parkfast: ONE continuous move per axis -------------------
            // backoffslow: slow move AWAY from the sensor: note the release edge, then keep going
            //   for HomeBackoffMm so the following seek starts off the switch.
            // parkfast: fast move away from the sensor: note the release edge, then keep going
            //   for HomeParkMm.
            // An axis that loses its Enable is re-enabled at its position up to twice, then faults.
            for (int ph = 0; ph < 2; ph++)
            {
                double[] spd = (ph == 0) ? slow : seek;
                double[] away = (ph == 0) ? bk : pk;
                int codeBase = (ph == 0) ? 1000 : 3000;
                double[] dist = new double[n];
                for (int k = 0; k < n; k++) dist[k] = away[k] + to[k];
                string nm = (ph == 0) ? "backoffslow" : "parkfast";
                sb.Append("// " + ((ph == 0) ? "back off: one continuous SLOW move off the sensor + the back-off distance."
                    : "park: one continuous FAST move off the sensor + the park distance.") + EOL);
                sb.Append("// Travel capped at 60 mm: a false at-sensor reading once drove an axis" + EOL);
                sb.Append("// through its real sensor zone into the hard stop - never again." + EOL);
                sb.Append("int " + nm + "()" + EOL + "{" + EOL + "    tsec = Time_sec();" + EOL);
                sb.Append("    WaitNextTimeSlice();" + EOL);
                for (int k = 0; k < n; k++)
                {
                    sb.Append("    dz" + k + " = chan[" + mch[k] + "].Dest;" + EOL);
                    sb.Append("    rel" + k + " = 0; gone" + k + " = 0; reen" + k + " = 0;" + EOL);
                    sb.Append("    if" + LT(k) + "{ fnd" + k + " = 0; Jog(" + mch[k] + ", " + f(-dir[k] * spd[k]) + "); } else fnd" + k + " = 1;" + EOL);
                }
                sb.Append("    for(;;){" + EOL + "        WaitNextTimeSlice();" + EOL + "        alldone = 1;" + EOL);
                for (int k = 0; k < n; k++)
                {
                    sb.Append("        if(!fnd" + k + "){" + EOL);
                    sb.Append("            alldone = 0;" + EOL);
                    sb.Append("            if" + NL(k) + "{" + EOL);
                    sb.Append("                if(reen" + k + " < 2){" + EOL);
                    sb.Append("                    reen" + k + " = reen" + k + " + 1;" + EOL);
                    sb.Append("                    EnableAxisDest(" + mch[k] + ", chan[" + mch[k] + "].Position);" + EOL);
                    if (sch[k] >= 0)
                        sb.Append("                    EnableAxisDest(" + sch[k] + ", chan[" + sch[k] + "].Position);" + EOL);
                    sb.Append("                    persist.UserData[196] = persist.UserData[196] | " + (1 << k) + ";   // DIAG: re-enabled on limit" + EOL);
                    sb.Append("                    Jog(" + mch[k] + ", " + f(-dir[k] * spd[k]) + ");" + EOL);
                    sb.Append("                } else { Jog(" + mch[k] + ", 0); fault = 1; persist.UserData[187] = " + (codeBase + k * 100 + 1) + "; }" + EOL);
                    sb.Append("            }" + EOL);
                    sb.Append("            else {" + EOL);
                    sb.Append("                dj = chan[" + mch[k] + "].Dest - dz" + k + "; if(dj < 0) dj = -dj;" + EOL);
                    sb.Append("                if(dj > " + f(dist[k]) + "){ Jog(" + mch[k] + ", 0); fault = 1; persist.UserData[187] = " + (codeBase + k * 100 + 2) + "; }" + EOL);
                    sb.Append("                else if(gone" + k + " == 0){" + EOL);
                    sb.Append("                    if(!" + LT(k) + ") { gone" + k + " = 1; rel" + k + " = chan[" + mch[k] + "].Dest; }   // release edge - keep moving" + EOL);
                    sb.Append("                } else {" + EOL);
                    sb.Append("                    dj = chan[" + mch[k] + "].Dest - rel" + k + "; if(dj < 0) dj = -dj;" + EOL);
                    sb.Append("                    if(dj >= " + f(away[k]) + "){ Jog(" + mch[k] + ", 0); fnd" + k + " = 1; }   // distance done" + EOL);
                    sb.Append("                }" + EOL);
                    sb.Append("            }" + EOL + "        }" + EOL);
                }
                string[] phasec = { "TMO_BACKOFF", "TMO_PARK" };
                sb.Append("        if(Time_sec() - tsec > " + phasec[ph] + "){ fault = 1; persist.UserData[187] = " + (codeBase + 3) + "; }" + EOL);
                sb.Append("        if(fault) break;" + EOL);
                sb.Append("        if(alldone) break;" + EOL);
                sb.Append("    }" + EOL);
                for (int kk = 0; kk < n; kk++)
                    sb.Append("    Jog(" + mch[kk] + ", 0);" + EOL);
                for (int kk = 0; kk < n; kk++)
                    sb.Append("    while(!CheckDone(" + mch[kk] + ")) WaitNextTimeSlice();   // let the decel finish" + EOL);
                sb.Append("    return fault;" + EOL + "}" + EOL + EOL);
            }
            // ---- main(): the whole approach ----
            // GATE ON THE INPUTS FIRST: nothing moves until the switch reads are stable for 200
            // slices and agree with the host's view; 2 s without that fails the gate.
            sb.Append("main()" + EOL + "{" + EOL + "    fault = 0;" + EOL);
            sb.Append("    persist.UserData[187] = 0;" + EOL);
            sb.Append("    // ENTRY GATE - move NOTHING until the local reads are stable AND match" + EOL);
            sb.Append("    // the host's independent view in persist[189] (-1 = host couldn't read)." + EOL);
            sb.Append("    ghost = persist.UserData[189];" + EOL);
            sb.Append("    gprev = -1; gstable = 0; gt0 = Time_sec();" + EOL);
            sb.Append("    for(;;){" + EOL + "        WaitNextTimeSlice();" + EOL + "        gm = 0;" + EOL);
            for (int k = 0; k < n; k++)
                sb.Append("        if" + LT(k) + " gm = gm | " + (1 << k) + ";" + EOL);
            sb.Append("        persist.UserData[188] = gm;   // live mirror for the host log" + EOL);
            sb.Append("        if(gm == gprev) gstable = gstable + 1; else { gstable = 0; gprev = gm; }" + EOL);
            sb.Append("        if(gstable >= 200 && (ghost < 0 || gm == ghost)) break;" + EOL);
            sb.Append("        if(Time_sec() - gt0 > 2.0){" + EOL);
            sb.Append("            persist.UserData[190] = 9;" + EOL);
            sb.Append("            persist.UserData[191] = (gm << 8) | (ghost & 0xFF);" + EOL);
            sb.Append("            persist.UserData[194] = KanalogPresent;" + EOL);
            for (int k = 0; k < 2 && k < n; k++)
                sb.Append("            persist.UserData[" + (196 + k) + "] = ReadBit(" + bit[k] + ");" + EOL);
            sb.Append("            printf(\"HelmHome: input gate FAILED\\n\");" + EOL + "            return;" + EOL + "        }" + EOL + "    }" + EOL);
            sb.Append("    persist.UserData[190] = 10; persist.UserData[191] = gm;" + EOL);
            // Limit-switch options are saved and switched off for the phases, and restored at the end.
            for (int k = 0; k < n; k++)
            {
                sb.Append("    lm" + k + " = chan[" + mch[k] + "].LimitSwitchOptions; chan[" + mch[k] + "].LimitSwitchOptions = 0;" + EOL);
                if (sch[k] >= 0) sb.Append("    ls" + k + " = chan[" + sch[k] + "].LimitSwitchOptions; chan[" + sch[k] + "].LimitSwitchOptions = 0;" + EOL);
            }
            sb.Append("    fault = seekfast();                  // 1) fast approach" + EOL);
            scanMask();
            sb.Append("    persist.UserData[190] = 12; persist.UserData[192] = gm;" + EOL);
            sb.Append("    if(!fault) fault = backoffslow();    // 2) ONE continuous slow back-off (release + margin)" + EOL);
            scanMask();
            sb.Append("    persist.UserData[190] = 13; persist.UserData[193] = gm;" + EOL);
            sb.Append("    if(!fault) fault = seekslow();       // 3) slow repeatable approach = the home" + EOL);
            sb.Append("    persist.UserData[190] = 14;" + EOL);
            sb.Append("    if(!fault){                          // 3b) zero AT the sensor reference edge, so the" + EOL);
            for (int k = 0; k < n; k++)
            {
                sb.Append("        Zero(" + mch[k] + ");            //     DRO reads 0 here and then SHOWS the park travel" + EOL);
                if (sch[k] >= 0) sb.Append("        Zero(" + sch[k] + ");" + EOL);
            }
            sb.Append("    }" + EOL);
            sb.Append("    if(!fault) fault = parkfast();       // 4) ONE continuous fast park (release + park distance)" + EOL);
            // Zero only on success; on a fault every axis is stopped instead.
            sb.Append("    if(!fault){" + EOL);
            sb.Append("        persist.UserData[190] = 15;" + EOL);
            for (int k = 0; k < n; k++)
            {
                sb.Append("        Zero(" + mch[k] + ");" + EOL);
                if (sch[k] >= 0) sb.Append("        Zero(" + sch[k] + ");" + EOL);
            }
            sb.Append("        persist.UserData[190] = 16;" + EOL + "    } else {" + EOL);
            for (int k = 0; k < n; k++)
                sb.Append("        Jog(" + mch[k] + ", 0);" + EOL);
            sb.Append("    }" + EOL);
            for (int k = 0; k < n; k++)
            {
                sb.Append("    chan[" + mch[k] + "].LimitSwitchOptions = lm" + k + ";" + EOL);
                if (sch[k] >= 0) sb.Append("    chan[" + sch[k] + "].LimitSwitchOptions = ls" + k + ";" + EOL);
            }
            // progress is in persist[190], the fault code in persist[187]
            sb.Append("    if(fault) printf(\"HelmHome: FAILED cause=%d\\n\", persist.UserData[187]);" + EOL);
            sb.Append("    else printf(\"HelmHome: complete\\n\");" + EOL + "}" + EOL);
            return sb.ToString();
        }

        /// <summary>
        /// The timeout the routine writes for ONE phase: that phase's travel over its speed, x1.5,
        /// clamped to 20..600 s. A phase with no derivable travel or speed keeps
        /// <see cref="HomingApproachTimeoutSec"/>.
        /// </summary>
        public static double HomePhaseTimeoutSec(double travelMm, double speedMmSec)
        {
            const double Floor = 20, Ceil = 600;   // s; above the ceiling one bad axis would hold the UI for ten minutes
            if (!(travelMm > 0) || !(speedMmSec > 0)) return HomingApproachTimeoutSec;
            double t = travelMm / speedMmSec * 1.5;
            if (t < Floor) t = Floor;
            if (t > Ceil) t = Ceil;
            return t;
        }

        /// <summary>
        /// Phase timeouts (seek fast, back off, seek slow, park) for the generated routine: for each
        /// phase the worst over all homed axes.
        /// </summary>
        public static double[] HomePhaseTimeouts(HelmSettings cfg, List<int> axes)
        {
            double seekFast = 0, backoff = 0, seekSlow = 0, park = 0;
            for (int k = 0; k < axes.Count; k++)
            {
                int ax = axes[k];
                double fast = cfg.HomeFastFor(ax);
                double slowRate = cfg.HomeSlowFor(ax);
                seekFast = Math.Max(seekFast, HomePhaseTimeoutSec(cfg.SeekCapMm(ax), fast));
                backoff = Math.Max(backoff, HomePhaseTimeoutSec(cfg.HomeBackoffMm + HomingApproachTimeoutSec, slowRate));
                seekSlow = Math.Max(seekSlow, HomePhaseTimeoutSec(cfg.HomeBackoffMm + HomingApproachTimeoutSec, slowRate));
                park = Math.Max(park, HomePhaseTimeoutSec(cfg.HomeParkMm + HomingApproachTimeoutSec, fast));
            }
            return new[] { seekFast, backoff, seekSlow, park };
        }

        private static string ArrI(string name, int[] v)
        {
            string[] items = new string[v.Length];
            for (int k = 0; k < v.Length; k++)
                items[k] = v[k].ToString(CultureInfo.InvariantCulture);
            return "int    " + name + "[N] = { " + string.Join(", ", items) + " };";
        }

        private static string ArrD(string name, double[] v)
        {
            string[] items = new string[v.Length];
            for (int k = 0; k < v.Length; k++)
                items[k] = v[k].ToString("F1", CultureInfo.InvariantCulture);
            return "double " + name + "[N] = { " + string.Join(", ", items) + " };";
        }

        private int  ReadPersistInt(int idx)
        {
            try { lock (_kmLock) { int v; string r = _km.WriteLineReadLine("GetPersistDec " + idx.ToString()).Trim(); return int.TryParse(r, out v) ? v : -1; } }
            catch { return -1; }
        }
        // Bit mask of the board's active program threads (-1 = couldn't read).
        private int ReadThreadActiveMask()
        {
            try { lock (_kmLock) { if (_km.WaitToken(100) != KMOTION_TOKEN.KMOTION_LOCKED) return -1;
                 try { return _km.GetStatus(false).ThreadActive; }
                 finally { try { _km.ReleaseToken(); } catch { } } } } catch { return -1; }
        }

        // A relative C program name is taken from the configured C programs folder.
        private string ResolveCProgram(string file)
        {
            file = (file ?? "").Trim();
            if (Path.IsPathRooted(file)) return file;
            return Path.Combine(Cfg.CProgramsDir, file);
        }

        public string ConsoleQuery(string cmd)
        {
            return WriteRead(cmd);
        }

        // Reads a servo parameter such as "P" for channel ch; NaN if it can't be read.
        public double ReadServoParam(int ch, string name)
        {
            if (ch < 0 || string.IsNullOrEmpty(name)) return double.NaN;
            string r = WriteRead(name + ch.ToString());
            double v;
            if (r == null || !double.TryParse(r.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return double.NaN;
            return v;
        }

        // Writes a servo parameter and confirms it by reading it back.
        public bool WriteServoParam(int ch, string name, double value)
        {
            if (ch < 0 || string.IsNullOrEmpty(name) || double.IsNaN(value)) return false;
            if (!CmdOkBounded(name + ch.ToString() + "=" + value.ToString("R", CultureInfo.InvariantCulture), 400))
                return false;
            double back = ReadServoParam(ch, name);
            if (double.IsNaN(back)) return false;
            return Math.Abs(back - value) <= Math.Max(1e-06, Math.Abs(value) * 0.0001);
        }

        public bool ShepherdBusy
        {
            get { return _shepherdBusy; }
            set { _shepherdBusy = value; }
        }

        public bool ShepherdCmd(string cmd)
        {
            return CmdOk(cmd);
        }

        public string ShepherdQuery(string cmd)
        {
            return WriteRead(cmd);
        }

        public int ShepherdPersist(int idx)
        {
            return ReadPersistInt(idx);
        }

        public int ShepherdThreadMask()
        {
            return ReadThreadActiveMask();
        }

        public string ShepherdPrecheck(string cPath)
        {
            return PreCompileCProgram(cPath);
        }

        public bool ShepherdRunC(string path, int thread)
        {
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { thread });
                    _km.ExecuteProgram(thread, path, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                StartupLog.Write("shepherd: run C failed: " + ex.Message);
                return false;
            }
        }

        public void ShepherdKillThread(int thread)
        {
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { thread });
                }
            }
            catch { }
        }

        // Sends one console command and collects up to lineCount reply lines within timeoutMs.
        // Returns null if the board could not be reached.
        public List<string> ShepherdCapture(string cmd, int lineCount, int timeoutMs)
        {
            List<string> lines = new List<string>(Math.Max(4, lineCount));
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(2000) != KMOTION_TOKEN.KMOTION_LOCKED) return null;
                    try
                    {
                        _km.WriteLine(cmd);
                        Stopwatch sw = Stopwatch.StartNew();
                        string line = "";
                        while (lines.Count < lineCount && sw.ElapsedMilliseconds < timeoutMs)
                        {
                            int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                            if (left <= 0) break;
                            if (_km.ReadLineTimeout(ref line, Math.Min(300, left)))
                                lines.Add(line);
                        }
                    }
                    finally { try { _km.ReleaseToken(); } catch { } }
                }
            }
            catch (Exception ex)
            {
                StartupLog.Write("shepherd: capture failed: " + ex.Message);
                return null;
            }
            return lines;
        }

        public bool ProbeActive
        {
            get { return _probeActive; }
        }

        // Axes that have a channel and a home switch bit.
        public List<int> ProbeAxes()
        {
            List<int> axes = new List<int>();
            for (int ax = 0; ax < 6; ax++)
                if (Cfg.AxisChannel[ax] >= 0 && Cfg.HomeBit[ax] >= 0)
                    axes.Add(ax);
            return axes;
        }

        // Starts the switch probe program on the home thread. Returns "" on success, else the reason.
        public string StartSwitchProbe()
        {
            if (_probeActive) return "";
            if (IsExecuting) return "A program or homing routine is running.";
            if (!Ready || _km == null) return "Not connected to the board yet.";
            List<int> axes = ProbeAxes();
            if (axes.Count == 0) return "No axis has a home SWITCH BIT set (HOMING tab).";
            QuietWakeForMotion("switch probe");
            string path = Path.Combine(Cfg.DataDir, "HelmProbe.c");
            try
            {
                File.WriteAllText(path, BuildProbeSource(axes));
            }
            catch (Exception ex)
            {
                return "Could not write the probe program: " + Describe(ex);
            }
            string err = PreCompileCProgram(path);
            if (err != null) return "Probe program compile failed: " + err;
            _probePre = _probePost = _probeSettle = _probeSettled = -1;
            _probeOneShotDone = false;
            _probeAxes = axes;
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                    _km.ExecuteProgram(Cfg.HomeThread, path, true);
                }
            }
            catch (Exception ex)
            {
                return "Could not start the probe: " + Describe(ex);
            }
            _stepChain.InvalidateAll();
            _probeActive = true;
            StartupLog.Write("probe: started on thread " + Cfg.HomeThread.ToString() + " axes=" + axes.Count.ToString());
            return "";
        }

        public void StopSwitchProbe()
        {
            if (!_probeActive) return;
            _probeActive = false;
            try
            {
                lock (_kmLock)
                {
                    _km.KillProgramThreads(new int[] { Cfg.HomeThread });
                }
            }
            catch { }
            StartupLog.Write("probe: stopped");
        }

        public SwitchProbeData ReadSwitchProbe()
        {
            SwitchProbeData d = new SwitchProbeData();
            List<int> axes = _probeAxes;
            d.Axis = axes.ToArray();
            d.Bit = new int[axes.Count];
            d.Flicker = new int[axes.Count];
            for (int k = 0; k < axes.Count; k++)
                d.Bit[k] = Cfg.HomeBit[axes[k]];
            if (!_probeActive || !Ready) return d;
            d.LiveMask = ReadPersistInt(ProbeLive);
            d.Heartbeat = ReadPersistInt(ProbeHb);
            for (int k = 0; k < axes.Count; k++)
                d.Flicker[k] = ReadPersistInt(ProbeFlick + k);
            // The settle results are written once by the probe program; read them until they appear.
            if (!_probeOneShotDone)
            {
                _probePre = ReadPersistInt(ProbePre);
                _probePost = ReadPersistInt(ProbePost);
                _probeSettle = ReadPersistInt(ProbeSettle);
                _probeSettled = ReadPersistInt(ProbeSettled);
                if (_probeSettle >= 0) _probeOneShotDone = true;
            }
            d.PreMask = _probePre;
            d.PostMask = _probePost;
            d.Settle = _probeSettle;
            d.SettledMask = _probeSettled;
            try
            {
                lock (_kmLock)
                {
                    if (_km.WaitToken(50) == KMOTION_TOKEN.KMOTION_LOCKED)
                    {
                        KM_MainStatus st;
                        try { st = _km.GetStatus(false); }
                        finally { try { _km.ReleaseToken(); } catch { } }
                        d.HostMask = 0;
                        for (int k = 0; k < axes.Count; k++)
                        {
                            int b = d.Bit[k];
                            if (b >= 128 && b <= 143 && ((st.KanalogBitsStateInputs >> (b - 128)) & 1) != 0)
                                d.HostMask |= 1 << k;
                        }
                        double x = 0, y = 0, z = 0, a = 0, bb = 0, c = 0;
                        _gi.ReadCurInterpreterPosition(ref x, ref y, ref z, ref a, ref bb, ref c);
                        d.Pos[0] = x;
                        d.Pos[1] = y;
                        d.Pos[2] = z;
                        d.Pos[3] = a;
                        d.Pos[4] = bb;
                        d.Pos[5] = c;
                        d.Ok = true;
                    }
                }
            }
            catch { }
            return d;
        }
    }
}
