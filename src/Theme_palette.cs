/*
 * Defines the dark palette as static readonly colours parsed from hex strings with FromHex,
 * grouped into backgrounds and borders, text, amber accents and status colours. A second block
 * gives older names that alias those same values rather than defining new ones, apart from two
 * pause and stop backgrounds. All of these fields are set when the Theme type is first
 * initialised.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;

namespace TorveFen
{
    /// <summary>Central design tokens shared by the machine and the legacy widget source.</summary>
    public static partial class Theme
    {
        // ---- Operator-console palette (dark) --------------------------------

        public static readonly Color BgApp          = FromHex("0A0B0D");
        /// <summary>
        /// Background brightness rises in small steps from BgApp up to BgControlHover.
        /// </summary>
        public static readonly Color BgPanelDeep    = FromHex("0B0C0F");
        public static readonly Color BgPanel        = FromHex("0E0F12");
        public static readonly Color BgElement      = FromHex("121418");
        public static readonly Color BgControl      = FromHex("16181D");
        public static readonly Color BgControlHover = FromHex("1E2128");
        public static readonly Color Seam           = FromHex("1D2026");
        public static readonly Color BorderCol      = FromHex("2A2F38");
        public static readonly Color BorderCol2     = FromHex("23262C");
        public static readonly Color GridLine       = FromHex("111318");

        /// <summary>
        /// Text colours run from TextDro, the brightest, down through TextPrimary, GCodeText,
        /// TextSecondary, TextLabel and TextMutedC to TextFaint.
        /// </summary>
        public static readonly Color TextPrimary    = FromHex("E7EAF0");
        public static readonly Color TextDro        = FromHex("F2F4F8");
        public static readonly Color TextSecondary  = FromHex("AAB1BD");
        public static readonly Color TextLabel      = FromHex("8A919E");
        public static readonly Color TextMutedC     = FromHex("79818F");
        public static readonly Color TextFaint      = FromHex("4C5464");
        public static readonly Color GCodeText      = FromHex("C2C8D2");
        public static readonly Color GCodeComment   = FromHex("63B578");

        public static readonly Color Amber     = FromHex("FFB224");
        public static readonly Color AmberBright = FromHex("FFCB66");
        public static readonly Color AmberDeep = FromHex("E08A00");
        public static readonly Color AmberDim  = FromHex("8A6206");
        /// <summary>
        /// OnAmber and OnGreen below are near-black.
        /// </summary>
        public static readonly Color OnAmber   = FromHex("141414");

        public static readonly Color RunGreen   = FromHex("2CFF05");
        public static readonly Color RunGreenLight = FromHex("8AFF6E");
        public static readonly Color OnGreen    = FromHex("06120B");
        public static readonly Color Red        = FromHex("E5484D");
        public static readonly Color RedSoft    = FromHex("FF8589");
        public static readonly Color FeedCyan   = FromHex("3FD2FF");
        public static readonly Color RapidViolet= FromHex("B98CFF");

        // ---- Legacy names retained for non-machine consumers ---------------

        public static readonly Color Page        = BgApp;
        public static readonly Color Header      = BgPanelDeep;
        public static readonly Color Panel       = BgPanel;
        public static readonly Color PanelBorder = BorderCol;
        public static readonly Color Border2     = BorderCol2;
        public static readonly Color Green       = RunGreen;
        public static readonly Color Blue        = FeedCyan;
        public static readonly Color Text        = TextPrimary;
        public static readonly Color TextBody    = GCodeText;
        public static readonly Color TextMuted   = TextMutedC;
        public static readonly Color TextQuiet   = TextFaint;

        public static readonly Color ViewerBg    = BgPanelDeep;
        public static readonly Color EditorBg    = BgPanel;
        public static readonly Color MachineRowBg= BgPanelDeep;

        public static readonly Color StartBg  = RunGreen;
        public static readonly Color StartText = OnGreen;
        /// <summary>
        /// PauseBg and StopBg are the only colours in this group not taken from a field above.
        /// </summary>
        public static readonly Color PauseBg  = FromHex("2B2109");
        public static readonly Color PauseText= AmberBright;
        public static readonly Color StopBg   = FromHex("2B1214");
        public static readonly Color StopText = RedSoft;

        /// <summary>
        /// PathCut shares its value with Blue, and PathRapid uses RapidViolet.
        /// </summary>
        public static readonly Color PathCut   = FeedCyan;
        public static readonly Color PathRapid = RapidViolet;
    }
}
