using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TorveFen.Controls;
using TorveFen.Licensing;
using TorveFen.Support;
using TorveFen.Updating;

namespace TorveFen
{
    /// <summary>
    /// The main window's licence gate and update pipeline: entitlements re-evaluated in the
    /// background (fail-closed), the minute check through UpdateService (news, report endpoint
    /// and the outbox retry ride along), quiet staging of a verified installer, the chip, and
    /// the apply at the next start through BootApplyGate + SelfApply.
    /// </summary>
    public partial class MainForm
    {
        // ---- licence ----
        private DateTime _licNextRefresh;
        private volatile bool _engraveEntitled, _shepherdEntitled;
        private int _licBusy;
        private string _licWhy;

        // ---- updates ----
        private DateTime _updateNextCheck;          // MinValue: the first idle tick checks
        private UpdateInfo _updateInfo;             // latest check result (UI thread), null until one ran
        private volatile bool _updateBusy;          // staging or applying
        private int _updateCheckBusy;
        private UpdateService _updateSvc;           // one instance: LastVerified + log de-duplication
        private volatile string _updateOutcome;     // its last outcome line: offline / rejected (why) / up to date …
        private UpdateInfo _offeredFor;             // the check result a download was last tried for
        private string _stagedVersion, _stagedPath, _stagedSha; // verified installer on disk (Data\update.staged)
        private bool _stagedLoaded, _bootApplyDone, _prevTidied;
        private BootApplyVerdict _lastBootVerdict = BootApplyVerdict.NothingToApply;
        private static readonly DateTime _procStart = ProcessStart();

        private static DateTime ProcessStart()
        {
            try { return Process.GetCurrentProcess().StartTime; } catch { return DateTime.Now; }
        }

        private bool EngraveEntitled() { return _engraveEntitled; }
        private bool ShepherdEntitled() { return _shepherdEntitled; }

        /// <summary>Re-evaluate the licence off the UI thread; the board serial is the anchor,
        /// so with no KFLOP/Kogna serial nothing is entitled. Never throws.</summary>
        private void RefreshLicenseAsync()
        {
            if (Interlocked.Exchange(ref _licBusy, 1) == 1) return;
            KflopController k = _m as KflopController;
            string serial = k != null ? k.KognaLicenseSerial : null;
            string dataDir = _cfg.DataDir;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    string why;
                    var f = LicenseManager.Entitlements(dataDir, serial, LicenseManager.EmbeddedPublicKey, out why);
                    SetEntitlements(f.Contains("engrave"), f.Contains("shepherd"));
                    if (why != _licWhy) { _licWhy = why; StartupLog.Write("licence: " + why); }
                }
                catch { SetEntitlements(false, false); }
                finally { Interlocked.Exchange(ref _licBusy, 0); }
            });
        }

        /// <summary>Take the gate's answer. The rail was built before the first refresh, so a
        /// change brings its ENGRAVE and SHEPHERD items (as BuildControls makes them) in line.</summary>
        private void SetEntitlements(bool engrave, bool shepherd)
        {
            if (engrave == _engraveEntitled && shepherd == _shepherdEntitled) return;
            _engraveEntitled = engrave;
            _shepherdEntitled = shepherd;
            SafeInvoke(() =>
            {
                int i = _rail.Items.FindIndex(it => it.Label == "ENGRAVE");
                _rail.Items[i] = EngraveEntitled() ? new NavItem("ENGRAVE", Glyph.Engrave, true)
                    : new NavItem("ENGRAVE", Glyph.Engrave, false) { Soon = true };
                _rail.Items.RemoveAll(it => it.Label == "SHEPHERD");
                if (ShepherdEntitled())
                    _rail.Items.Insert(_rail.Items.FindIndex(it => it.Label == "VISION") + 1, new NavItem("SHEPHERD", Glyph.Shepherd, true));
                _rail.Invalidate();
            });
        }

        /// <summary>Nothing is moving, no operator flow holds the machine, no update work runs.
        /// A connected board is not required.</summary>
        private bool MachineIdleForUpdate()
        {
            return !_m.IsExecuting && !_snap.HomingActive && !AnyVel(_btnVel) && !AnyVel(_stickVel)
                && _axisTuneForm == null && !_probeFlowBusy && !_rflWaiting && !_resumeNeedsReapproach
                && !_liftBusy && !_ackBusy && !(_banner != null && _banner.Visible)
                && !(_shepherdScreen != null && _shepherdScreen.HoldsMachine) && !_updateBusy;
        }

        /// <summary>One background pass: check, then the support channel (news + report
        /// endpoint) and the outbox retry down the same tube.</summary>
        private void CheckUpdateAsync()
        {
            if (Interlocked.Exchange(ref _updateCheckBusy, 1) == 1) return;
            string dataDir = _cfg.DataDir, exeDir = _cfg.ExeDir, iniEndpoint = _cfg.SupportReportEndpoint;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (!_prevTidied) { _prevTidied = true; SelfApply.TidyPrevStrays(exeDir); }
                    if (_updateSvc == null)
                        _updateSvc = new UpdateService(UpdateService.ResolveManifestUrl(dataDir), LicenseManager.EmbeddedPublicKey,
                                                       UpdateHttp.GetText, UpdateHttp.Download, l => { _updateOutcome = l; StartupLog.Write(l); });
                    UpdateInfo info = _updateSvc.Check(UpdateService.RollbackFloor(dataDir));
                    SupportChannel.Sync(dataDir, _updateSvc.LastVerified, UpdateHttp.GetText, LicenseManager.EmbeddedPublicKey, StartupLog.Write);
                    // Queued reports retry here; only deliveries are logged (a down endpoint would
                    // otherwise add a line a minute).
                    string ep = SupportChannel.ResolveReportEndpoint(dataDir, iniEndpoint);
                    if (ep.Length > 0 && ReportOutbox.PendingCount(dataDir) > 0)
                    {
                        int n = ReportOutbox.TrySendPending(dataDir, ep, ReportOutbox.Post, null);
                        if (n > 0) StartupLog.Write("support: " + n + " queued report(s) delivered");
                    }
                    SafeInvoke(() => _updateInfo = info);
                }
                catch (Exception ex) { StartupLog.Write("update: check failed (" + ex.Message + ")"); }
                finally { Interlocked.Exchange(ref _updateCheckBusy, 0); }
            });
        }

        private string StagedFile { get { return Path.Combine(_cfg.DataDir, "update.staged"); } }

        /// Data\update.staged = version, path, sha256 of the installer DownloadVerified accepted.
        private void LoadStaged()
        {
            if (_stagedLoaded) return;
            _stagedLoaded = true;
            try
            {
                string[] l = File.Exists(StagedFile) ? File.ReadAllLines(StagedFile) : new string[0];
                if (l.Length >= 3) { _stagedVersion = l[0].Trim(); _stagedPath = l[1].Trim(); _stagedSha = l[2].Trim(); }
            }
            catch { }
        }

        /// A staged installer counts only while it is newer than this build and still on disk.
        private bool StagedReady()
        {
            LoadStaged();
            return AppVersion.IsNewerThanCurrent(_stagedVersion) && File.Exists(_stagedPath ?? "");
        }

        private bool StagedMatches(UpdateInfo info)
        {
            return info != null && StagedReady() && _stagedVersion == info.Version
                && string.Equals(_stagedSha, info.Sha256, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Stage quietly: download + hash-check the offered installer in the
        /// background, once per check result. Only the chip tells of it.</summary>
        private void MaybeOfferUpdate()
        {
            UpdateInfo info = _updateInfo;
            UpdateService svc = _updateSvc;
            if (info == null || !info.Available || svc == null || _updateBusy
                || ReferenceEquals(info, _offeredFor) || StagedMatches(info)) return;
            _offeredFor = info;
            _updateBusy = true;
            string dest = Path.Combine(_cfg.DataDir, "updates"), staged = StagedFile;
            ThreadPool.QueueUserWorkItem(delegate
            {
                string path = null;
                try
                {
                    string err;
                    path = svc.DownloadVerified(info, dest, out err);
                    if (path != null) File.WriteAllLines(staged, new[] { info.Version, path, info.Sha256 });
                }
                catch (Exception ex) { StartupLog.Write("update: staging failed (" + ex.Message + ")"); path = null; }
                SafeInvoke(() =>
                {
                    if (path != null) { _stagedVersion = info.Version; _stagedPath = path; _stagedSha = info.Sha256; _stagedLoaded = true; }
                    _updateBusy = false;
                });
            });
        }

        /// <summary>Apply a staged, re-verified installer at this start when BootApplyGate says
        /// so; at most one try per run, at most BootApplyGate.MaxAttempts per version.</summary>
        private void MaybeApplyUpdateAtBoot(UpdateInfo info)
        {
            if (_bootApplyDone) return;
            int msSinceStart = (int)Math.Min(int.MaxValue, (DateTime.Now - _procStart).TotalMilliseconds);
            BootApplyVerdict v = BootApplyGate.Decide(info != null && info.Available && StagedMatches(info),
                _updateBusy || _closing, msSinceStart, MachineIdleForUpdate(), _m.IsExecuting,
                false, // no pendant control stream exists yet, so no operator is working through one
                () => { try { return ReadAttempts(info.Version); } catch { return int.MaxValue; } },
                () => { try { return UpdateService.VerifyLocal(_stagedPath, info.Sha256); } catch { return false; } });
            if (v != _lastBootVerdict)
            {
                _lastBootVerdict = v;
                if (v != BootApplyVerdict.NothingToApply) StartupLog.Write("update: apply at start — " + v);
            }
            if (v != BootApplyVerdict.Apply) return;
            _bootApplyDone = true;
            _updateBusy = true;
            string version = info.Version, installer = _stagedPath, dataDir = _cfg.DataDir, exeDir = _cfg.ExeDir;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Counted before the try, so an apply that kills the process still counts.
                    File.WriteAllText(AttemptsFile(dataDir), version + " " + (ReadAttempts(version) + 1));
                    string stage = Path.Combine(dataDir, "update-stage");
                    SelfApply.Stage(installer, stage);
                    SelfApply.Apply(stage, exeDir, StartupLog.Write);
                    StartupLog.Write("update: " + version + " applied — restarting");
                    SafeInvoke(RestartApp);
                }
                catch (Exception ex)
                {
                    StartupLog.Write("update: apply failed (" + ex.Message + ") — the machine is unaffected");
                    SafeInvoke(() => _updateBusy = false);
                }
            });
        }

        private static string AttemptsFile(string dataDir) { return Path.Combine(dataDir, "update.attempts"); }

        /// Data\update.attempts = "version count"; another version's count does not carry over.
        private int ReadAttempts(string version)
        {
            string p = AttemptsFile(_cfg.DataDir);
            if (!File.Exists(p)) return 0;
            string[] f = File.ReadAllText(p).Trim().Split(' ');
            int n;
            return f.Length == 2 && f[0] == version && int.TryParse(f[1], out n) ? n : 0;
        }

        private void RefreshUpdateChip()
        {
            bool show = !_updateBusy && StagedReady();
            if (_updateChip.Visible != show) _updateChip.Visible = show;
        }

        /// <summary>The chip / rail band: confirm, then restart so the gate applies the staged
        /// update at the next start.</summary>
        private void OnUpdateChipClick()
        {
            if (!StagedReady()) return;
            if (_m.IsExecuting)
            {
                HelmDialog.Alert(this, "TORVEFEN — UPDATE", "A program is running",
                    "The update installs at the next start. Restart once the program has finished.", HelmDialog.Tone.Warn);
                return;
            }
            string notes = _updateInfo != null && _updateInfo.Version == _stagedVersion ? _updateInfo.Notes : "";
            if (!HelmDialog.Confirm(this, "TORVEFEN — UPDATE", "Restart to install " + _stagedVersion + "?",
                    (string.IsNullOrEmpty(notes) ? "" : notes + "\n\n")
                    + "TorveFen closes, starts again and installs the update as it starts. No axis moves.",
                    "RESTART", HelmDialog.Tone.Warn))
                return;
            StartupLog.Write("update: restart requested to apply " + _stagedVersion);
            RestartApp();
        }

        /// Close (the normal teardown, without the exit prompt) and start this exe again once the
        /// process exits, so the new instance never races the old one for the board.
        private void RestartApp()
        {
            string exe = Application.ExecutablePath;
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }); } catch { }
            };
            _closing = true;
            Close();
        }

        /// The SUPPORT screen's update line (pass as its updateLine callback).
        private string UpdateStatusLine()
        {
            if (_updateBusy) return "working on an update…";
            if (StagedReady()) return "version " + _stagedVersion + " is ready — it installs at the next start.";
            return _updateInfo == null ? "" : _updateInfo.Available ? "version " + _updateInfo.Version + " found — staging it quietly."
                : _updateOutcome.Substring("update: ".Length) + ".";
        }
    }
}
