using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TorveFen.Updating
{
    /// <summary>
    /// SELF-CONTAINED APPLIER.
    ///
    /// HelmSetup.exe is a self-extracting single file: the app payload rides inside it as a
    /// manifest resource ("HelmSetup.payload.zip"). A plain unzip finds nothing (the payload
    /// is not an end-of-file zip), hence Stage().
    ///
    /// Stage() unpacks the payload WITHOUT touching any hardware; Apply() swaps files in
    /// place and compensates on failure.
    /// </summary>
    public static class SelfApply
    {
        /// <summary>
        /// Unpack the embedded app payload (manifest resource HelmSetup.payload.zip) into an
        /// EMPTY staging dir. Entries that would land outside the staging dir are refused.
        /// Throws on any malformed step; the caller logs it.
        /// </summary>
        public static void Stage(string installerExe, string stageDir)
        {
            // Any previous staging is wiped, so files from an earlier payload cannot leak into
            // this apply.
            if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
            Directory.CreateDirectory(stageDir);
            // The trailing backslash stops a sibling folder such as "stage2" from passing the
            // prefix test for "stage".
            string fullStage = Path.GetFullPath(stageDir).TrimEnd('\\') + "\\";
            byte[] blob = File.ReadAllBytes(installerExe); // load from the bytes, not the file (the file stays unlocked)
            Assembly asm = Assembly.Load(blob);
            using (Stream rs = asm.GetManifestResourceStream("HelmSetup.payload.zip"))
            {
                if (rs == null) throw new Exception("the downloaded installer carries no app payload (installer format changed?)");
                using (var z = new System.IO.Compression.ZipArchive(rs, System.IO.Compression.ZipArchiveMode.Read))
                {
                    foreach (var e in z.Entries)
                    {
                        if (string.IsNullOrEmpty(e.Name)) continue; // directory record
                        // GetFullPath resolves ".." before the prefix check, so a "../x" entry is
                        // caught.
                        string dest = Path.GetFullPath(Path.Combine(stageDir, e.FullName.Replace('/', '\\')));
                        if (!dest.StartsWith(fullStage, StringComparison.OrdinalIgnoreCase))
                            throw new Exception("payload entry escapes the staging folder: " + e.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream es = e.Open())
                        using (FileStream fs = File.Create(dest))
                            es.CopyTo(fs);
                    }
                }
            }
            if (!File.Exists(Path.Combine(stageDir, "TorveFen.exe")))
                throw new Exception("the payload holds no TorveFen.exe — refusing to apply it");
        }

        /// <summary>
        /// Swap the staged payload over the live install — just file moves. Each live file
        /// goes to .prev; if an old .prev can't be deleted, a unique .prev-&lt;guid&gt; name
        /// is used instead. TorveFen.ini and Data\* are not payload, so they never enter this list.
        /// </summary>
        public static void Apply(string stageDir, string targetDir, Action<string> log)
        {
            if (log == null) log = delegate { };
            targetDir = targetDir.TrimEnd('\\');

            // Enumerate the payload, skipping the operator's config and machine state.
            var files = new List<string>();
            string fullStage = Path.GetFullPath(stageDir).TrimEnd('\\') + "\\";
            foreach (string f in Directory.GetFiles(stageDir, "*", SearchOption.AllDirectories))
            {
                // The relative path matches the Path.GetFullPath form stageDir had in the
                // enumeration.
                string rel = Path.GetFullPath(f).Substring(fullStage.Length);
                if (rel.Equals("TorveFen.ini", StringComparison.OrdinalIgnoreCase)) continue; // operator config: not payload
                if (rel.StartsWith("Data\\", StringComparison.OrdinalIgnoreCase)) continue;     // machine state: not payload
                files.Add(rel);
            }
            // The comparison is case-sensitive, so a payload holding "torvefen.exe" is refused.
            if (!files.Contains("TorveFen.exe")) throw new Exception("not an app payload (no TorveFen.exe) — refusing to apply");

            // Phase A: move every live file that will be replaced to its .prev slot.
            var prevMoved = new List<KeyValuePair<string, string>>(); // (liveSrc, prevDst) for compensation
            try
            {
                foreach (string rel in files)
                {
                    string live = Path.Combine(targetDir, rel);
                    if (!File.Exists(live)) continue;
                    // All live files are moved aside before any new file lands, so a failure in
                    // phase B can restore the originals.
                    string prev = live + ".prev";
                    TryDelete(prev);
                    // A locked old .prev gets a unique suffix instead of blocking the move.
                    if (File.Exists(prev)) prev = live + ".prev-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    File.Move(live, prev);
                    prevMoved.Add(new KeyValuePair<string, string>(live, prev));
                }
                // Phase B: move every payload file into the now-clear targets.
                foreach (string rel in files)
                {
                    string src = Path.Combine(stageDir, rel);
                    string dst = Path.Combine(targetDir, rel);
                    string dstDir = Path.GetDirectoryName(dst);
                    Directory.CreateDirectory(dstDir);
                    File.Move(src, dst);
                    log("update: applied " + rel);
                }
            }
            catch
            {
                // Compensate: restore any .prev we moved that didn't get replaced.
                foreach (var kv in prevMoved)
                {
                    // Only slots left empty are restored. Files already placed by phase B stay in
                    // place.
                    try { if (!File.Exists(kv.Key) && File.Exists(kv.Value)) File.Move(kv.Value, kv.Key); } catch { }
                }
                throw;
            }

            // Seeds: first-install-only (never replace the operator's config or machine state).
            CopyIfMissing(Path.Combine(stageDir, "TorveFen.ini"), Path.Combine(targetDir, "TorveFen.ini"));
            string stageData = Path.Combine(stageDir, "Data");
            if (Directory.Exists(stageData))
            {
                string dataDir = Path.Combine(targetDir, "Data");
                Directory.CreateDirectory(dataDir);
                foreach (string src in Directory.GetFiles(stageData))
                    CopyIfMissing(src, Path.Combine(dataDir, Path.GetFileName(src)));
            }

            // Drop prevs after success. The exe and DLL are exempt because a running
            // process can keep the old module mapped; leave their prev in place.
            foreach (var kv in prevMoved)
            {
                string name = Path.GetFileName(kv.Key);
                // These two .prev files survive because the running process may still map them.
                // TidyPrevStrays keeps them too.
                if (name.Equals("TorveFen.exe", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("KMotion_dotNet.dll", StringComparison.OrdinalIgnoreCase))
                    continue;
                TryDelete(kv.Value);
            }
        }

        /// <summary>
        /// Best-effort: delete stray .prev-* files and every .prev except the exe's and the
        /// DLL's under the install tree. Never throws.
        /// </summary>
        public static void TidyPrevStrays(string targetDir)
        {
            try
            {
                // The .prev-<guid> leftovers from locked slots are always deleted.
                foreach (string f in Directory.GetFiles(targetDir, "*.prev-*", SearchOption.AllDirectories))
                    TryDelete(f);
                foreach (string f in Directory.GetFiles(targetDir, "*.prev", SearchOption.AllDirectories))
                {
                    string name = Path.GetFileName(f);
                    if (name.Equals("TorveFen.exe.prev", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("KMotion_dotNet.dll.prev", StringComparison.OrdinalIgnoreCase))
                        continue;
                    TryDelete(f);
                }
            }
            catch { /* an in-use file refused delete; left for a later pass */ }
        }

        private static void CopyIfMissing(string src, string dst)
        {
            // Seed defaults only when the operator file doesn't exist — never overwrite a
            // machine's own state.
            try { if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst); } catch { }
        }

        private static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    }
}
