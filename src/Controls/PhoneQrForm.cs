using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorveFen.Controls
{
    /// <summary>CONNECT A PHONE: the pendant page's address as a large QR to scan, and as text to
    /// type (only the text when the address is too long for a QR).</summary>
    public sealed class PhoneQrForm : PanelDialog
    {
        public PhoneQrForm(Form owner, string url) : base(owner, 420, 540)
        {
            Lbl("CONNECT A PHONE", 24, 16, 372, 26, 14, Theme.TextPrimary, 700);
            Lbl("same network · read-only status, nothing on the phone moves the machine", 24, 44, 372, 36, 10.5f, Theme.TextMutedC);
            Bitmap qr = QrCode.Render(url, S(320));
            if (qr != null)
            {
                var pic = new PictureBox { Image = qr, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White,
                    Bounds = new Rectangle(S(50), S(88), S(320), S(320)) };
                Controls.Add(pic);
                FormClosed += (s, e) => qr.Dispose();
            }
            // Without a QR the address takes its room. No letter spacing: a label wraps a long word
            // by its plain width, and a spaced line would lose characters to an ellipsis.
            Lbl(url, 24, qr != null ? 416 : 88, 372, qr != null ? 60 : 320, 13, Theme.Amber, 600, HAlign.Center, true).SpacingEm = 0;
            Btn(HelmButton.Grey("CLOSE"), 420 - 24 - 120, 480, 120, 40, 11, Close);
        }
    }
}
