using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>
    /// Touch for the operator screen. On Windows 8+ a finger arrives as WM_POINTER messages, and
    /// the system only turns them into mouse clicks after its press-and-hold delay (a held finger
    /// never shows in Control.MouseButtons either). EnableTree makes every control of a tree turn
    /// a contact into an immediate left-button down/move/up and remembers which control a finger
    /// is down on, for the jog dead-man check. Under Mono/X11 touch already arrives as plain
    /// mouse events and there are no pointer messages, so nothing is hooked there.
    /// </summary>
    public static class TouchInput
    {
        const int WM_POINTERUPDATE = 0x0245, WM_POINTERDOWN = 0x0246, WM_POINTERUP = 0x0247, WM_POINTERCAPTURECHANGED = 0x024C;
        const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, MK_LBUTTON = 1;

        static readonly HashSet<Control> _hooked = new HashSet<Control>();
        static readonly HashSet<Control> _contact = new HashSet<Control>();

        /// <summary>Hooks root and every child, including children added later.</summary>
        public static void EnableTree(Control root)
        {
            if (root == null || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            Hook(root);
        }

        /// <summary>True while a finger (not the mouse) is down on c.</summary>
        public static bool HasActiveContact(Control c) => c != null && _contact.Contains(c);

        static void Hook(Control c)
        {
            if (_hooked.Add(c))
            {
                if (c.IsHandleCreated) new Contact(c);
                // A recreated handle needs a fresh hook; the old one lets go at WM_NCDESTROY.
                c.HandleCreated += (s, e) => new Contact((Control)s);
                c.ControlAdded += (s, e) => Hook(e.Control);
                c.Disposed += (s, e) => { _hooked.Remove((Control)s); _contact.Remove((Control)s); };
            }
            foreach (Control k in c.Controls) Hook(k);
        }

        sealed class Contact : NativeWindow
        {
            readonly Control _c;
            public Contact(Control c) { _c = c; AssignHandle(c.Handle); }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    // Handling the pointer message ourselves (not passing it on) stops the
                    // system's own delayed mouse promotion for this contact.
                    case WM_POINTERDOWN:
                        _contact.Add(_c);
                        Forward(ref m, WM_LBUTTONDOWN, MK_LBUTTON);
                        return;
                    case WM_POINTERUPDATE:
                        if (_contact.Contains(_c)) { Forward(ref m, WM_MOUSEMOVE, MK_LBUTTON); return; }
                        break;
                    case WM_POINTERUP:
                        _contact.Remove(_c);
                        Forward(ref m, WM_LBUTTONUP, 0);
                        return;
                    case WM_POINTERCAPTURECHANGED:
                        _contact.Remove(_c);
                        break;
                }
                base.WndProc(ref m);
            }

            /// <summary>Hands the control the mouse message for the contact's screen point.</summary>
            void Forward(ref Message m, int msg, int keys)
            {
                long lp = m.LParam.ToInt64();
                Point p = _c.PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                var mm = Message.Create(m.HWnd, msg, (IntPtr)keys, (IntPtr)(((p.Y & 0xFFFF) << 16) | (p.X & 0xFFFF)));
                base.WndProc(ref mm);
                m.Result = IntPtr.Zero;
            }
        }
    }
}
