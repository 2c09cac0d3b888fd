using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TorveFen.Controls;
using Xunit;

namespace TorveFen.Tests
{
    /// <summary>
    /// The phone pendant's address as the main window shows it. (MainFormTests follows the status and
    /// the rail's QR with the program on the simulated board.)
    /// </summary>
    public class PendantTests
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        [Fact]
        public void PhoneQr_TooLongAddressShowsAsText()
        {
            // The window as built, not shown: it only owns the dialog.
            var f = new MainForm(new HelmSettings(), new NullController(), true, "no board");
            try
            {
                string longUrl = "http://" + new string('m', 70) + ".workshop.lan:8780/";
                using (var d = new PhoneQrForm(f, longUrl))
                {
                    Assert.Empty(d.Controls.OfType<PictureBox>());
                    Assert.Contains(d.Controls.OfType<HelmButton>(), b => b.Text == longUrl);
                }
            }
            finally
            {
                typeof(MainForm).GetField("_closing", Any).SetValue(f, true);   // ends its poll threads
                f.Dispose();
            }
        }
    }
}
