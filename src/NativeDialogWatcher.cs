using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace TorveFen
{
    /// <summary>
    /// The KMotion libraries run in this process and report some faults with their own modal
    /// message box, which blocks the controller until someone answers it — and it may sit behind
    /// the full-screen window. Scan finds such a dialog among this process's windows and reports
    /// it once; a motion-buffer underflow is answered CANCEL straight away (the safe way out).
    /// Windows only: elsewhere there are no such dialogs and Scan does nothing.
    /// </summary>
    public static class NativeDialogWatcher
    {
        const uint WM_GETTEXT = 0x000D, BM_CLICK = 0x00F5;
        const int IDCANCEL = 2;
        delegate bool EnumProc(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc cb, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] static extern IntPtr GetDlgItem(IntPtr dlg, int id);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr w, StringBuilder l);

        // Dialogs already reported, so one open dialog raises one alarm, not one per scan.
        static readonly HashSet<IntPtr> _seen = new HashSet<IntPtr>();

        /// <summary>Report each newly found KMotion dialog as (title, body, autoCancelled).</summary>
        public static void Scan(Action<string, string, bool> report)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            uint me = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            var found = new List<IntPtr>();
            EnumWindows((h, l) =>
            {
                uint pid;
                GetWindowThreadProcessId(h, out pid);
                if (pid == me && IsWindowVisible(h) && ClassOf(h) == "#32770") found.Add(h);
                return true;
            }, IntPtr.Zero);
            var open = new HashSet<IntPtr>(found);
            _seen.IntersectWith(open);   // forget dialogs that have closed
            foreach (IntPtr h in found)
            {
                string title = TextOf(h);
                if (_seen.Contains(h) || title.IndexOf("KMotion", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var body = new StringBuilder();
                EnumChildWindows(h, (c, l) =>
                {
                    if (ClassOf(c) == "Static") { string t = TextOf(c); if (t.Length > 0) body.Append(body.Length > 0 ? " " : "").Append(t); }
                    return true;
                }, IntPtr.Zero);
                string text = body.ToString();
                bool cancel = text.IndexOf("underflow", StringComparison.OrdinalIgnoreCase) >= 0;
                IntPtr btn = cancel ? GetDlgItem(h, IDCANCEL) : IntPtr.Zero;
                if (btn != IntPtr.Zero) SendMessage(btn, BM_CLICK, IntPtr.Zero, null);
                else _seen.Add(h);
                report(title, text, btn != IntPtr.Zero);
            }
        }

        static string ClassOf(IntPtr h) { var sb = new StringBuilder(64); GetClassName(h, sb, sb.Capacity); return sb.ToString(); }

        static string TextOf(IntPtr h)
        {
            var sb = new StringBuilder(1024);
            SendMessage(h, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
            return sb.ToString();
        }
    }
}
