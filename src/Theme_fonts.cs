/*
 * Loads the bundled font files once from an assets folder into a private collection, also
 * registers each with GDI for this process, then resolves families by their declared names.
 * BarlowPx and OswaldPx pick a family by weight, fall back to the base family or to a system
 * sans-serif, and clamp the size to MinTextPx in pixel units. The colour helpers parse hex, apply
 * alpha and blend two colours. SetAssetsDir only matters if it is called before the first font
 * request, because loading runs once.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace TorveFen
{
    /// <summary>Bundled Barlow/Oswald text helpers for the shared theme.</summary>
    public static partial class Theme
    {
        // ---- Bundled fonts --------------------------------------------------

        private static string _assetsDirOverride;
        private const uint FR_PRIVATE = 0x10; // WinAPI: private font visible to this process only

        /// <summary>
        /// Files missing from the assets folder are skipped, so any subset of these may end up
        /// loaded.
        /// </summary>
        private static readonly string[] FontFiles = new string[] {
            "Barlow-Regular.ttf", "Barlow-Medium.ttf", "Barlow-SemiBold.ttf", "Barlow-Bold.ttf",
            "Oswald-Regular.ttf", "Oswald-Medium.ttf", "Oswald-SemiBold.ttf", "Oswald-Bold.ttf" };

        /// <summary>
        /// Families stay null when their file is missing or fails to load; the Px methods treat
        /// null as the cue to fall back.
        /// </summary>
        private static PrivateFontCollection _fonts;
        private static bool _loaded;
        private static FontFamily _barlow, _barlowMedium, _barlowSemi;
        private static FontFamily _oswald, _oswaldMedium, _oswaldSemi;

        /// <summary>Lowest allowed typed/UI pixel size. Interactive text targets
        /// must be pixel-sized and must end at or above this floor.</summary>
        public const float MinTextPx = 9f;

        /// <summary>
        /// Adds a font file to the GDI font table; EnsureFonts ignores both its return value and
        /// any exception.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(string lpszFilename, uint fl, IntPtr pdv);

        /// <summary>
        /// Expects at least six hex digits with no leading '#'; e.g. "FFB224" gives R=255, G=178,
        /// B=36. Shorter strings throw from Substring, and characters past the sixth are ignored.
        /// </summary>
        public static Color FromHex(string rrggbb)
        {
            return Color.FromArgb(Convert.ToInt32(rrggbb.Substring(0, 2), 16),
                                  Convert.ToInt32(rrggbb.Substring(2, 2), 16),
                                  Convert.ToInt32(rrggbb.Substring(4, 2), 16));
        }
        /// <summary>
        /// Turns a 0..1 fraction into 0..255 with rounding and clamping; e.g. a=0.5 gives 127.5+0.5
        /// = 128, and a=1.2 clamps to 255.
        /// </summary>
        public static Color Alpha(Color c, double a) { return Color.FromArgb(Math.Max(0, Math.Min(255, (int)(a * 255 + 0.5))), c); }

        /// <summary>
        /// Linear blend from bg toward c by a, producing an opaque colour; e.g. bg R=10, c R=255,
        /// a=0.25: 10+245*0.25+0.5 = 71.75, which becomes 71.
        /// </summary>
        public static Color Over(Color bg, Color c, double a)
        {
            return Color.FromArgb(Clamp8(bg.R + (c.R - bg.R) * a + 0.5),
                                  Clamp8(bg.G + (c.G - bg.G) * a + 0.5),
                                  Clamp8(bg.B + (c.B - bg.B) * a + 0.5));
        }
        /// <summary>
        /// Truncates after the caller has already added 0.5, so values round half up; results
        /// pushed out of range by an a outside 0..1 are clamped.
        /// </summary>
        private static int Clamp8(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)v); }

        public static void SetAssetsDir(string dir) { _assetsDirOverride = dir; }
        public static string AssetsDir
        {
            get
            {
                if (!string.IsNullOrEmpty(_assetsDirOverride)) return _assetsDirOverride;
                // Without an override, fonts come from an Assets folder next to the executable.
                return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "Assets");
            }
        }

        private static void EnsureFonts()
        {
            if (_loaded) return;
            // The flag is set before loading, so a failed load is never retried and later calls
            // use whatever families were resolved.
            _loaded = true;
            try
            {
                _fonts = new PrivateFontCollection();
                foreach (string f in FontFiles)
                {
                    string p = Path.Combine(AssetsDir, f);
                    if (!File.Exists(p)) continue;
                    // Each file is tried on its own, so one bad file does not stop the rest from
                    // loading.
                    try { _fonts.AddFontFile(p); } catch { }
                    try { AddFontResourceEx(p, FR_PRIVATE, IntPtr.Zero); } catch { }
                }
                // Resolve families by the internal family names the TTFs declare.
                foreach (FontFamily ff in _fonts.Families)
                {
                    // Names not listed here are ignored; weight 700 is produced by Bold style on
                    // the base family rather than by a separate family.
                    switch (ff.Name)
                    {
                        case "Barlow": _barlow = ff; break;
                        case "Barlow Medium": _barlowMedium = ff; break;
                        case "Barlow SemiBold": _barlowSemi = ff; break;
                        case "Oswald": _oswald = ff; break;
                        case "Oswald Medium": _oswaldMedium = ff; break;
                        case "Oswald SemiBold": _oswaldSemi = ff; break;
                    }
                }
            }
            catch { /* fall back to the default UI font family */ }
        }

        private static FontFamily Fallback()
        {
            try { return new FontFamily("Segoe UI"); }
            catch { return FontFamily.GenericSansSerif; }
        }

        /// <summary>Barlow pixel-sized font (UI text). Weight 400/500/600/700.</summary>
        public static Font BarlowPx(float px, int weight = 400)
        {
            EnsureFonts();
            FontFamily fam; FontStyle style = FontStyle.Regular;
            switch (weight)
            {
                // Medium and SemiBold fall back to the base family at regular style when their own
                // family is missing.
                case 500: fam = _barlowMedium ?? _barlow; break;
                case 600: fam = _barlowSemi ?? _barlow; break;
                case 700: fam = _barlow; style = FontStyle.Bold; break;
                default: fam = _barlow; break;
            }
            // The system fallback applies only when even the base family is missing; weights 600
            // and above then become Bold, while 500 stays Regular.
            if (fam == null) { fam = Fallback(); if (weight >= 600) style = FontStyle.Bold; }
            // The size is raised to the floor, e.g. px=7 yields a 9-pixel font.
            return new Font(fam, Math.Max(MinTextPx, px), style, GraphicsUnit.Pixel);
        }

        /// <summary>Oswald pixel-sized font (DRO, status). Weight 400/500/600/700.</summary>
        public static Font OswaldPx(float px, int weight = 400, bool italic = false)
        {
            EnsureFonts();
            FontFamily fam; FontStyle style = italic ? FontStyle.Italic : FontStyle.Regular;
            switch (weight)
            {
                case 500: fam = _oswaldMedium ?? _oswald; break;
                case 600: fam = _oswaldSemi ?? _oswald; break;
                // Using |= keeps Italic when it was requested.
                case 700: fam = _oswald; style |= FontStyle.Bold; break;
                default: fam = _oswald; break;
            }
            if (fam == null) { fam = Fallback(); if (weight >= 600) style |= FontStyle.Bold; }
            // Private collections may not carry italic faces; fall back gracefully.
            if (italic && fam != null && !fam.IsStyleAvailable(style)) style &= ~FontStyle.Italic;
            return new Font(fam, Math.Max(MinTextPx, px), style, GraphicsUnit.Pixel);
        }

        /// <summary>Back-compat alias: legacy widget code still calls SairaPx. Maps to Barlow
        /// so the same pixel maths is preserved.</summary>
        public static Font SairaPx(float px, FontStyle style = FontStyle.Regular)
        {
            // Bold maps to weight 700 and every other style to 500, so a default Regular call gets
            // Medium rather than 400.
            return BarlowPx(px, (style & FontStyle.Bold) != 0 ? 700 : 500);
        }
    }
}
