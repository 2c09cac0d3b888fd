/*
 * Drives an engraving panel: the user loads text, SVG or DXF artwork or a picture, picks a
 * tool-table bit or types the numbers, previews, then sends G-code to the workspace. Artwork flows
 * through MakeParams into EngraveCam.Generate; pictures go through MakePicParams, a PhotoCarve
 * heightmap and PhotoCarve.Generate, and both results are parsed back into the toolpath viewer. A
 * non-null _picLuma puts the form in picture mode, and SyncMode shows only the fields that mode
 * uses. Every edit clears the stored preview, so sending needs a fresh preview. Sending writes
 * temp files, registers them with the fixture library when one is present and passes one path to
 * the load callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using TorveFen.Engrave;
using TorveFen.GCode;

namespace TorveFen.Controls
{
    /// <summary>
    /// Borderless form laid over the host's content area. Every layout coordinate below is in
    /// logical units at a 900-pixel-tall reference and goes through S to become pixels.
    /// </summary>
    public sealed class EngraveForm : Form
    {
        /// <summary>
        /// The invariant culture keeps '.' as the decimal point in labels whatever the system
        /// locale, matching how Num parses input.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Layout scale: content height divided by 900, never below 0.6. It multiplies both
        /// positions (through S) and font sizes.
        /// </summary>
        private readonly float _ux;
        private readonly HelmSettings _cfg;
        private readonly FixtureLibrary _lib;
        /// <summary>
        /// Read at send time, so the fixture that is active then receives the program. Values below
        /// 1 are raised to 1.
        /// </summary>
        private readonly Func<int> _activeFixture;
        /// <summary>
        /// Receives the final G-code path: the library copy when the library accepted the file,
        /// otherwise the temp file.
        /// </summary>
        private readonly Action<string> _loadFile;
        private readonly ToolMeta _meta;

        /// <summary>
        /// Current vector source. It is null in picture mode and before anything is loaded.
        /// </summary>
        private Artwork _art;
        /// <summary>
        /// Together with _previewValid this gates DoSend for artwork. Both are set only by a
        /// successful DoPreview and cleared by InvalidatePreview on any edit.
        /// </summary>
        private EngraveCam.Result _lastGen;
        private bool _previewValid;

        /// <summary>
        /// Grayscale height source with values from 0 (black) to 1 (white), stored bottom row
        /// first. Its being non-null is what makes IsPicture true.
        /// </summary>
        private float[] _picLuma;
        private int _picW;
        private int _picH;
        private string _picName;
        /// <summary>
        /// Colour copy, at most 512 px on each side, stored as packed R, G, B bytes. Only the AI
        /// depth style uses it.
        /// </summary>
        private byte[] _picRgb;
        private int _picRgbW;
        private int _picRgbH;
        /// <summary>
        /// Last successful picture result. DoSendPicture writes this result and does not generate
        /// again.
        /// </summary>
        private PhotoCarve.Result _lastPic;
        /// <summary>
        /// Flipped by the CROSS button and copied into PhotoCarve.Params.CrossPass.
        /// </summary>
        private bool _picCross;
        private string _lastFontFamily;
        /// <summary>
        /// -1 means MANUAL. Any other value is the tool-table slot whose row is highlighted in the
        /// bit popup.
        /// </summary>
        private int _bitSlot = -1;

        private HelmButton _lblArtName;
        private HelmButton _lblArtStats;
        private HelmButton _btnBit;
        private HelmButton _lblStats;
        private HelmButton _lblError;
        private SegmentedToggle _modeSeg;
        private SegmentedToggle _sideSeg;
        private SegmentedToggle _smoothSeg;
        private SegmentedToggle _detailSeg;
        private SegmentedToggle _styleSeg;
        /// <summary>
        /// Text-mode and picture-mode fields share screen positions (for example _diaBox and
        /// _vangBox both sit at 20,466). SyncMode makes only one control of each overlapping pair
        /// visible.
        /// </summary>
        private DarkTextBox _depthBox;
        private DarkTextBox _stepBox;
        private DarkTextBox _feedBox;
        private DarkTextBox _plungeBox;
        private DarkTextBox _safeBox;
        private DarkTextBox _thickBox;
        private DarkTextBox _diaBox;
        private DarkTextBox _stepoverBox;
        private DarkTextBox _vangBox;
        private DarkTextBox _vmaxBox;
        private HelmButton _lblDia;
        private HelmButton _lblStepover;
        private HelmButton _lblVang;
        private HelmButton _lblVmax;
        private HelmButton _lblDepth;
        private HelmButton _lblStep;
        private HelmButton _lblSide;
        private DarkTextBox _picWidthBox;
        private DarkTextBox _picDepthBox;
        private DarkTextBox _picBallBox;
        private DarkTextBox _picStepBox;
        private DarkTextBox _picRoughDiaBox;
        private DarkTextBox _picRoughStepBox;
        private HelmButton _lblPicWidth;
        private HelmButton _lblPicDepth;
        private HelmButton _lblPicBall;
        private HelmButton _lblPicStep;
        private HelmButton _lblPicRoughDia;
        private HelmButton _lblPicRoughStep;
        private HelmButton _lblPicOpts;
        private HelmButton _lblSmooth;
        private HelmButton _lblDetail;
        private HelmButton _btnCross;
        private HelmButton _lblMode;
        /// <summary>
        /// _viewer and _reliefPanel occupy the same bounds. ShowRelief, ClearRelief and SyncMode
        /// switch which of the two is visible.
        /// </summary>
        private ToolpathControl _viewer;
        private HelmButton _btnPreview;
        private HelmButton _btnSend;
        private BufferedPanel _reliefPanel;
        private Bitmap _reliefBmp;
        private HelmButton _btnRelief;
        private HelmButton _btnPath;

        /// <summary>
        /// Order matters here. Bounds is set before BuildUi because BuildUi reads ClientSize to
        /// anchor the bottom buttons and size the viewer. Touch input is enabled after BuildUi so
        /// it reaches every child. SyncMode runs last to hide the fields that the initial
        /// centerline mode does not use.
        /// </summary>
        public EngraveForm(Form owner, HelmSettings cfg, FixtureLibrary lib, Func<int> activeFixture,
            Action<string> loadFile, Rectangle contentScreenBounds)
        {
            _cfg = cfg;
            _lib = lib;
            _activeFixture = activeFixture;
            _loadFile = loadFile;
            // Example: a 1800 px tall content area gives _ux = 2.0, and a 450 px area gives 0.5,
            // which is raised to 0.6.
            _ux = Math.Max(0.6f, contentScreenBounds.Height / 900f);
            _meta = new ToolMeta(cfg.DataDir);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Theme.BgPanel;
            Bounds = contentScreenBounds;
            BuildUi();
            TouchInput.EnableTree(this);
            SyncMode();
        }

        /// <summary>
        /// Converts a logical coordinate to pixels, rounding to the nearest value with ties to
        /// even. With _ux = 1.5, S(20) = 30, and S(75) = 112.5 rounds to 112.
        /// </summary>
        private int S(double v)
        {
            return (int)Math.Round(v * _ux);
        }

        /// <summary>
        /// Formats with at most one decimal and no trailing zero, e.g. 2.0 → "2" and 12.34 →
        /// "12.3".
        /// </summary>
        private static string F1(double v)
        {
            return v.ToString("0.#", Inv);
        }

        /// <summary>
        /// Same as F1 but with up to two decimals, e.g. 0.5 → "0.5" and 1.234 → "1.23".
        /// </summary>
        private static string F2(double v)
        {
            return v.ToString("0.##", Inv);
        }

        /// <summary>
        /// Creates a non-interactive caption at logical coordinates, adds it to parent and returns
        /// it. The normal and hover text colours are equal, so it never highlights. px is scaled by
        /// _ux just like the bounds.
        /// </summary>
        private HelmButton Lbl(Control parent, string text, double x, double y, double w, double h, float px,
            Color col, int weight = 400, float sp = 0.5f, HAlign align = HAlign.Left)
        {
            var lbl = new HelmButton
            {
                Text = text,
                IsLabel = true,
                Align = align,
                Weight = weight,
                SpacingEm = sp,
                TextPx = px * _ux,
                Ux = _ux,
                TextN = col,
                TextH = col,
                BackN = Color.Empty,
                BackColor = Theme.BgPanel,
                BorderPx = 0,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Creates a clickable button in one of three looks chosen by tone. "green" gives a solid
        /// run colour with no border. "amber" gives amber text over a faint amber tint that
        /// strengthens on hover. Any other string gives the neutral control colours.
        /// </summary>
        private HelmButton Btn(Control parent, string text, double x, double y, double w, double h, float px, string tone)
        {
            Color back, hover, fore, border;
            switch (tone)
            {
                case "green":
                    back = Theme.RunGreen;
                    hover = Theme.RunGreen;
                    fore = Color.FromArgb(10, 26, 8);
                    border = Color.Empty;
                    break;
                case "amber":
                    back = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12);
                    hover = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20);
                    fore = Theme.Amber;
                    border = Theme.Over(Theme.BgPanel, Theme.Amber, 0.40);
                    break;
                default:
                    back = Theme.BgControl;
                    hover = Theme.BgControlHover;
                    fore = Theme.TextSecondary;
                    border = Theme.BorderCol2;
                    break;
            }
            var b = new HelmButton
            {
                Text = text,
                Weight = 700,
                SpacingEm = 1f,
                TextPx = px * _ux,
                Ux = _ux,
                BackColor = Theme.BgPanel,
                BackN = back,
                BackH = hover,
                TextN = fore,
                TextH = tone == "grey" ? Theme.TextPrimary : fore,
                BorderN = border,
                BorderH = border,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Builds a labelled numeric input: a caption at (x, y) and a 96×28 box 20 units below it,
        /// both added to the form. Every keystroke clears the stored preview, which forces a new
        /// PREVIEW before SEND after any change. The caption is returned through cap so SyncMode
        /// can hide it together with its box.
        /// </summary>
        private DarkTextBox Field(string label, double x, double y, string init, out HelmButton cap)
        {
            cap = Lbl(this, label, x, y, 150d, 18d, 9.5f, Theme.TextLabel, 700, 1.2f);
            var box = new DarkTextBox { Ux = _ux, TextAlign = HorizontalAlignment.Right };
            box.SetFontPx(12.5f * _ux);
            box.Bounds = new Rectangle(S(x), S(y + 20d), S(96d), S(28d));
            box.Text = init;
            box.TextChanged += (s, e) => InvalidatePreview();
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// Builds a segmented selector but does not add it to Controls. Callers add it after wiring
        /// ItemClicked.
        /// </summary>
        private SegmentedToggle Seg(string[] items, int selected, double x, double y, double w, double h)
        {
            return new SegmentedToggle
            {
                Items = items,
                SelectedIndex = selected,
                TextPx = 8.5f * _ux,
                Weight = 700,
                Ux = _ux,
                TrackColor = Theme.BgControl,
                Bounds = new Rectangle(S(x), S(y), S(w), S(h))
            };
        }

        /// <summary>
        /// Lays out the left column of source, bit, mode and parameter controls, the status text
        /// and action buttons at the bottom, and the viewer with its view buttons on the right.
        /// Several picture and text controls are created at the same coordinates and rely on
        /// SyncMode to show one set.
        /// </summary>
        private void BuildUi()
        {
            Lbl(this, "ENGRAVE", 20d, 16d, 124d, 26d, 14f, Theme.TextPrimary, 700, 2f);
            Lbl(this, "text, artwork or picture → pick bit → carve — generates and loads only, CYCLE START stays on Control",
                150d, 21d, 700d, 20d, 8.5f, Theme.TextMutedC);

            // Source picker: TEXT / SVG / DXF / PICTURE.
            Lbl(this, "SOURCE", 20d, 56d, 120d, 18d, 9.5f, Theme.TextLabel, 700, 1.5f);
            Btn(this, "TEXT…", 20d, 78d, 76d, 32d, 9.5f, "amber")
                .Click += (s, e) => DoText();
            Btn(this, "SVG…", 102d, 78d, 74d, 32d, 9.5f, "amber")
                .Click += (s, e) => DoLoad(true);
            Btn(this, "DXF…", 182d, 78d, 74d, 32d, 9.5f, "amber")
                .Click += (s, e) => DoLoad(false);
            Btn(this, "PICTURE…", 262d, 78d, 98d, 32d, 9.5f, "amber")
                .Click += (s, e) => DoLoadPicture();

            _lblArtName = Lbl(this, "no source loaded", 20d, 116d, 340d, 18d, 9.5f, Theme.TextSecondary, 600);
            _lblArtStats = Lbl(this, "", 20d, 136d, 340d, 18d, 8.5f, Theme.TextMutedC);

            Lbl(this, "BIT", 20d, 166d, 120d, 18d, 9.5f, Theme.TextLabel, 700, 1.5f);
            _btnBit = Btn(this, "MANUAL — type the numbers", 20d, 188d, 320d, 32d, 9.5f, "grey");
            _btnBit.Click += (s, e) => PickBit();

            _lblMode = Lbl(this, "MODE", 20d, 232d, 120d, 18d, 9.5f, Theme.TextLabel, 700, 1.5f);
            _modeSeg = Seg(new[] { "CENTERLINE", "OUTLINE", "FILL", "V-CARVE" }, 0, 20d, 254d, 340d, 32d);
            // Changing the mode re-runs SyncMode, because each mode needs a different set of
            // fields.
            _modeSeg.ItemClicked += i =>
            {
                SyncMode();
                InvalidatePreview();
            };
            Controls.Add(_modeSeg);

            // cap receives the captions of feed, plunge, safe Z and stock thickness. SyncMode
            // never hides those, so no field keeps their captions.
            HelmButton cap;
            _depthBox = Field("DEPTH mm", 20d, 298d, "0.5", out _lblDepth);
            _stepBox = Field("STEPDOWN mm", 196d, 298d, "0.5", out _lblStep);
            _feedBox = Field("FEED mm/min", 20d, 354d, "800", out cap);
            _plungeBox = Field("PLUNGE mm/min", 196d, 354d, "300", out cap);
            _safeBox = Field("SAFE Z mm", 20d, 410d, "5", out cap);
            // Stock thickness starts from the configured quick-stock value instead of a fixed
            // default.
            _thickBox = Field("STOCK THICK mm", 196d, 410d, F1(_cfg.QuickStockThickMm), out cap);
            _diaBox = Field("TOOL Ø mm", 20d, 466d, "3", out _lblDia);
            _stepoverBox = Field("STEPOVER %", 196d, 466d, "45", out _lblStepover);
            // The V-bit boxes reuse the tool-diameter and stepover positions. SyncMode never shows
            // both sets at once, and in V-carve mode it moves the stepover box down to row 522 to
            // make room.
            _vangBox = Field("V-BIT ANGLE °", 20d, 466d, "60", out _lblVang);
            _vmaxBox = Field("V MAX DEPTH mm", 196d, 466d, "3", out _lblVmax);

            _lblSide = Lbl(this, "OUTLINE SIDE", 20d, 522d, 120d, 18d, 9.5f, Theme.TextLabel, 700, 1.2f);
            _sideSeg = Seg(new[] { "OUTSIDE", "INSIDE", "ON-LINE" }, 0, 20d, 544d, 280d, 30d);
            _sideSeg.ItemClicked += i => InvalidatePreview();
            Controls.Add(_sideSeg);

            // Picture (relief) options.
            _lblPicOpts = Lbl(this, "STYLE", 20d, 232d, 120d, 18d, 9.5f, Theme.TextLabel, 700, 1.5f);
            // Style starts at index 2 (POP) and switches to 4 (AI) when DepthNet reports its pack
            // present in the data folder. DoPreviewPicture treats index 4 as the AI path.
            _styleSeg = Seg(new[] { "PHOTO", "NEG", "POP", "COIN", "AI" }, 2, 20d, 254d, 176d, 32d);
            _styleSeg.ItemClicked += i => InvalidatePreview();
            if (DepthNet.PackPresent(_cfg.DataDir))
            {
                _styleSeg.SelectedIndex = 4;
            }
            Controls.Add(_styleSeg);

            _btnCross = Btn(this, "CROSS", 300d, 542d, 60d, 28d, 8f, "grey");
            // Flips the cross-pass flag, restyles the button through ToggleTone, and clears the
            // preview because the cross pass changes the generated G-code.
            _btnCross.Click += (s, e) =>
            {
                _picCross = !_picCross;
                ToggleTone(_btnCross, _picCross, "CROSS");
                _btnCross.Text = "CROSS";
                _btnCross.Invalidate();
                InvalidatePreview();
            };

            _lblSmooth = Lbl(this, "SMOOTH", 204d, 232d, 72d, 18d, 9.5f, Theme.TextLabel, 700, 1.2f);
            _smoothSeg = Seg(new[] { "0", "1", "2", "3" }, 1, 204d, 254d, 72d, 32d);
            _smoothSeg.ItemClicked += i => InvalidatePreview();
            Controls.Add(_smoothSeg);

            _lblDetail = Lbl(this, "DETAIL", 282d, 232d, 78d, 18d, 9.5f, Theme.TextLabel, 700, 1.2f);
            _detailSeg = Seg(new[] { "0", "1", "2", "3" }, 1, 282d, 254d, 78d, 32d);
            _detailSeg.ItemClicked += i => InvalidatePreview();
            Controls.Add(_detailSeg);

            // Picture fields overlay the text-mode rows. Width and max depth share row 298, ball
            // and stepover share row 466, and the roughing pair takes row 522, where the
            // outline-side selector sits in text mode.
            _picWidthBox = Field("CARVE WIDTH mm", 20d, 298d, "200", out _lblPicWidth);
            _picDepthBox = Field("MAX DEPTH mm", 196d, 298d, "4", out _lblPicDepth);
            _picBallBox = Field("BALL Ø mm", 20d, 466d, "3", out _lblPicBall);
            _picStepBox = Field("STEPOVER mm", 196d, 466d, "0.8", out _lblPicStep);
            // DoSendPicture chooses between one and two programs from whether the result carries
            // rough G-code, not from this box directly. An unparsable entry falls back to 0 in
            // MakePicParams.
            _picRoughDiaBox = Field("ROUGH Ø (0=skip)", 20d, 522d, "6", out _lblPicRoughDia);
            _picRoughStepBox = Field("ROUGH STEP mm", 196d, 522d, "1.5", out _lblPicRoughStep);

            // Shows red errors and, through ShowHint, amber hints. DoPreview resets the label to
            // red before each run.
            _lblError = Lbl(this, "", 20d, 592d, 350d, 54d, 9f, Theme.RedSoft, 600);

            // Converts the pixel client height back to logical units so bottom-anchored controls
            // can use the same S scaling. Example: 1800 px at _ux 2.0 gives 900, which puts
            // PREVIEW at logical y 768.
            double bottom = ClientSize.Height / (double)_ux;
            _btnPreview = Btn(this, "PREVIEW TOOLPATH", 20d, bottom - 132d, 200d, 40d, 10.5f, "amber");
            _btnPreview.Click += (s, e) => DoPreview();
            _btnSend = Btn(this, "SEND TO WORKSPACE", 20d, bottom - 84d, 200d, 40d, 10.5f, "green");
            _btnSend.Click += (s, e) => DoSend();
            Lbl(this, "Preview before generating", 232d, bottom - 74d, 200d, 18d, 8.5f, Theme.TextMutedC);
            _lblStats = Lbl(this, "", 20d, bottom - 180d, 350d, 40d, 8.5f, Theme.TextSecondary);

            // The viewer fills everything right of logical x = 380. It leaves a 16-unit right
            // margin and 56 units at the top for the row of view buttons.
            _viewer = new ToolpathControl
            {
                Bounds = new Rectangle(S(380d), S(56d), ClientSize.Width - S(396d), ClientSize.Height - S(72d))
            };
            Controls.Add(_viewer);
            _reliefPanel = new BufferedPanel
            {
                Bounds = _viewer.Bounds,
                BackColor = Color.FromArgb(10, 12, 16),
                Visible = false
            };
            Controls.Add(_reliefPanel);

            string[] views = { "ISO", "TOP", "FRONT", "SIDE", "FIT" };
            // vx is where the five view buttons start. It is chosen so the row plus the PERSP
            // button ends 20 units from the right edge (vx + 300 + 56). RELIEF and PATH sit to its
            // left.
            double vx = ClientSize.Width / (double)_ux - 16d - 360d;

            // Factory for latching buttons, which turn amber when Latched. Unlike Btn it does not
            // add the button to Controls, so each caller does that.
            Func<string, double, double, HelmButton> latchBtn = (text, x, w) => new HelmButton
            {
                Text = text,
                Weight = 700,
                SpacingEm = 1f,
                TextPx = 9f * _ux,
                Ux = _ux,
                BackN = Theme.BgControl,
                BackH = Theme.BgControlHover,
                TextN = Theme.TextMutedC,
                TextH = Theme.TextSecondary,
                LatchBack = Theme.Over(Theme.BgPanel, Theme.Amber, 0.14),
                LatchText = Theme.Amber,
                LatchBorder = Theme.Over(Theme.BgPanel, Theme.Amber, 0.55),
                BackColor = Theme.BgPanel,
                Bounds = new Rectangle(S(x), S(12d), S(w), S(30d))
            };

            _btnRelief = latchBtn("RELIEF", vx - 134d, 66d);
            _btnRelief.Visible = false;
            _btnRelief.Click += (s, e) => ShowRelief(true);
            Controls.Add(_btnRelief);

            _btnPath = latchBtn("PATH", vx - 64d, 58d);
            _btnPath.Visible = false;
            _btnPath.Click += (s, e) => ShowRelief(false);
            Controls.Add(_btnPath);

            for (int i = 0; i < views.Length; i++)
            {
                // Copies the loop index so each click handler keeps its own view number instead of
                // the final value of i.
                int vidx = i;
                Btn(this, views[i], vx + i * 60, 12d, 56d, 30d, 9f, "grey").Click += (s, e) =>
                {
                    // Each view button first notes on the viewer that the view was chosen by the
                    // user, then applies the view. Index 4 (FIT) falls to the default branch.
                    _viewer.NoteUserView();
                    switch (vidx)
                    {
                        case 0: _viewer.ViewIso(); break;
                        case 1: _viewer.ViewTop(); break;
                        case 2: _viewer.ViewFront(); break;
                        case 3: _viewer.ViewSide(); break;
                        default: _viewer.Fit(); break;
                    }
                };
            }

            // PERSP is a plain toggle: its latched state is copied straight into the viewer's
            // Perspective flag.
            HelmButton perspBtn = latchBtn("PERSP", vx + 300d, 56d);
            perspBtn.Click += (s, e) =>
            {
                perspBtn.Latched = !perspBtn.Latched;
                _viewer.Perspective = perspBtn.Latched;
            };
            Controls.Add(perspBtn);
        }

        /// <summary>
        /// Picture mode depends on _picLuma alone. Loading text or artwork clears it, and loading a
        /// picture sets it.
        /// </summary>
        private bool IsPicture
        {
            get { return _picLuma != null; }
        }

        /// <summary>
        /// Shows only the controls the current source and mode use. CENTERLINE shows depth and
        /// stepdown. OUTLINE adds tool diameter and side. FILL shows depth, stepdown, diameter and
        /// stepover. V-CARVE hides depth and stepdown and shows V angle, V max depth and a moved
        /// stepover box. Picture mode hides the mode selector and every text field and shows the
        /// picture fields, style, smooth, detail, CROSS and the relief/path buttons.
        /// </summary>
        private void SyncMode()
        {
            bool pic = IsPicture;
            string mode = Mode;
            bool flatStock = !pic && mode == "VCARVE";
            bool roughened = !pic && mode == "FILL";
            bool outline = !pic && mode == "OUTLINE";

            _modeSeg.Visible = _lblMode.Visible = !pic;
            _vangBox.Visible = _lblVang.Visible = flatStock;
            _vmaxBox.Visible = _lblVmax.Visible = flatStock;
            _diaBox.Visible = _lblDia.Visible = (!pic && (roughened || outline));
            _stepoverBox.Visible = _lblStepover.Visible = (roughened || flatStock);
            // V-carve puts the V angle and V max depth boxes on row 466, so stepover moves to row
            // 522. Any other mode puts it back beside the tool diameter.
            if (flatStock)
            {
                _lblStepover.Bounds = new Rectangle(S(20d), S(522d), S(150d), S(18d));
                _stepoverBox.Bounds = new Rectangle(S(20d), S(542d), S(96d), S(28d));
            }
            else
            {
                _lblStepover.Bounds = new Rectangle(S(196d), S(466d), S(150d), S(18d));
                _stepoverBox.Bounds = new Rectangle(S(196d), S(486d), S(96d), S(28d));
            }
            _depthBox.Visible = _lblDepth.Visible = (!pic && !flatStock);
            _stepBox.Visible = _lblStep.Visible = (!pic && !flatStock);
            _sideSeg.Visible = _lblSide.Visible = outline;

            _lblPicOpts.Visible = _styleSeg.Visible = _btnCross.Visible = pic;
            // Leaving picture mode also brings the path viewer back, since the relief panel may
            // still be showing from the last picture preview.
            if (_btnRelief != null)
            {
                _btnRelief.Visible = _btnPath.Visible = pic;
                if (!pic && _reliefPanel != null)
                {
                    _reliefPanel.Visible = false;
                    _viewer.Visible = true;
                }
            }
            _lblSmooth.Visible = _smoothSeg.Visible = pic;
            _lblDetail.Visible = _detailSeg.Visible = pic;
            _picWidthBox.Visible = _lblPicWidth.Visible = pic;
            _picDepthBox.Visible = _lblPicDepth.Visible = pic;
            _picBallBox.Visible = _lblPicBall.Visible = pic;
            _picStepBox.Visible = _lblPicStep.Visible = pic;
            _picRoughDiaBox.Visible = _lblPicRoughDia.Visible = pic;
            _picRoughStepBox.Visible = _lblPicRoughStep.Visible = pic;
        }

        /// <summary>
        /// Sets a button's text to prefix plus ": ON" or ": OFF" and restyles it. On uses the same
        /// amber look as Btn's amber tone, and off uses the neutral grey look.
        /// </summary>
        private void ToggleTone(HelmButton b, bool on, string prefix)
        {
            b.Text = prefix + (on ? ": ON" : ": OFF");
            if (on)
            {
                b.BackN = Theme.Over(Theme.BgPanel, Theme.Amber, 0.12);
                b.BackH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.20);
                b.TextN = b.TextH = Theme.Amber;
                b.BorderN = b.BorderH = Theme.Over(Theme.BgPanel, Theme.Amber, 0.40);
            }
            else
            {
                b.BackN = Theme.BgControl;
                b.BackH = Theme.BgControlHover;
                b.TextN = Theme.TextSecondary;
                b.TextH = Theme.TextPrimary;
                b.BorderN = b.BorderH = Theme.BorderCol2;
            }
            b.Invalidate();
        }

        /// <summary>
        /// Maps the mode selector to the strings EngraveCam receives and DoSend compares. Index 3
        /// yields "VCARVE" without the hyphen shown on the selector, and any other index, including
        /// -1, yields "CENTERLINE".
        /// </summary>
        private string Mode
        {
            get
            {
                switch (_modeSeg.SelectedIndex)
                {
                    case 1: return "OUTLINE";
                    case 2: return "FILL";
                    case 3: return "VCARVE";
                    default: return "CENTERLINE";
                }
            }
        }

        /// <summary>
        /// Asks for an SVG or DXF file and hands it to LoadArtworkFile. Cancelling leaves the
        /// current source untouched.
        /// </summary>
        private void DoLoad(bool svg)
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = svg
                    ? "SVG artwork (*.svg)|*.svg"
                    : "DXF artwork (*.dxf)|*.dxf",
                Title = svg ? "Load SVG artwork" : "Load DXF artwork"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                LoadArtworkFile(dlg.FileName);
            }
        }

        /// <summary>
        /// A path ending in .svg in any case goes to SvgImport, and anything else is parsed as DXF.
        /// On an import error an alert is shown and the previous source stays loaded. On success
        /// picture mode is cleared, the labels show size, region and stroke counts plus any skipped
        /// note from the importer, and the preview is invalidated.
        /// </summary>
        public void LoadArtworkFile(string path)
        {
            string skipped = null;
            if (path.EndsWith(".svg", System.StringComparison.OrdinalIgnoreCase))
            {
                var r = SvgImport.Load(path);
                if (r.Error != null)
                {
                    HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                        "SVG import failed", r.Error, HelmDialog.Tone.Warn);
                    return;
                }
                _art = r.Art;
                skipped = r.Skipped;
            }
            else
            {
                // Each DXF loop becomes a closed ArtPath, and the artwork takes the file's base
                // name.
                QuickParts.DxfResult r = QuickParts.ParseDxf(path, 5d);
                if (r.Error != null)
                {
                    HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                        "DXF import failed", r.Error, HelmDialog.Tone.Warn);
                    return;
                }
                _art = new Artwork { Name = Path.GetFileNameWithoutExtension(path) };
                foreach (var loop in r.Part.Loops)
                {
                    var ap = new ArtPath { Closed = true };
                    ap.Points.AddRange(loop.Points);
                    if (ap.Points.Count > 1)
                    {
                        // Drop the duplicated closing point.
                        QuickParts.Pt f = ap.Points[0];
                        QuickParts.Pt l = ap.Points[ap.Points.Count - 1];
                        // The 1e-9 tolerance removes only an exact repeat. A square stored as five
                        // points, with the fifth equal to the first, keeps four points, and Closed
                        // = true supplies the closing edge.
                        if (Math.Abs(f.X - l.X) < 1e-9 && Math.Abs(f.Y - l.Y) < 1e-9)
                        {
                            ap.Points.RemoveAt(ap.Points.Count - 1);
                        }
                    }
                    _art.Paths.Add(ap);
                }
                _art.Normalize();
                skipped = r.Skipped;
            }
            // Clearing _picLuma leaves picture mode. The colour copy in _picRgb is not read
            // outside picture mode.
            _picLuma = null;
            _lastPic = null;
            SetSourceLabels(_art.Name + " · " + F1(_art.Width) + " × " + F1(_art.Height) + " mm",
                _art.ClosedCount + " region(s) + " + _art.OpenCount + " stroke(s)"
                + (skipped != null ? " · " + skipped : ""));
            SyncMode();
            InvalidatePreview();
        }

        private void SetSourceLabels(string a, string b)
        {
            _lblArtName.Text = a;
            _lblArtName.Invalidate();
            _lblArtStats.Text = b;
            _lblArtStats.Invalidate();
        }

        /// <summary>
        /// Opens the text dialog with the last used font family. On OK the returned artwork
        /// replaces any source, and the chosen family is remembered for the next call.
        /// </summary>
        private void DoText()
        {
            using (var dlg = new TextArtDialog(_ux, _lastFontFamily))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                _lastFontFamily = dlg.ChosenFamily;
                _picLuma = null;
                _lastPic = null;
                _art = dlg.Result;
                // Only the default CENTERLINE mode is switched to V-CARVE. A mode the user already
                // picked is kept.
                if (_modeSeg.SelectedIndex == 0)
                {
                    _modeSeg.SelectedIndex = 3; // V-CARVE — the natural text mode
                }
                SetSourceLabels(_art.Name + " · " + F1(_art.Width) + " × " + F1(_art.Height) + " mm",
                    _art.ClosedCount + " region(s) + " + _art.OpenCount + " stroke(s)");
                SyncMode();
                InvalidatePreview();
            }
        }

        private void DoLoadPicture()
        {
            using (var dlg = new OpenFileDialog
            {
                Filter = "Pictures (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
                Title = "Load picture for relief carving"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                LoadPictureFile(dlg.FileName);
            }
        }

        /// <summary>
        /// Decodes the picture once into a grayscale height source and a small colour copy, then
        /// switches to picture mode. State is assigned only after both extractions succeed, so a
        /// failed load shows an alert and leaves the previous source as it was. The image is
        /// disposed before any state changes.
        /// </summary>
        public void LoadPictureFile(string path)
        {
            try
            {
                float[] luma;
                int lw, lh;
                byte[] rgb;
                int rw, rh;
                using (Image img = Image.FromFile(path))
                {
                    ExtractLuma(img, out luma, out lw, out lh);
                    ExtractRgbSmall(img, out rgb, out rw, out rh);
                }
                _picLuma = luma;
                _picW = lw;
                _picH = lh;
                _picRgb = rgb;
                _picRgbW = rw;
                _picRgbH = rh;
                _picName = Path.GetFileNameWithoutExtension(path);
                // Clearing _art and _lastGen means an earlier artwork preview can no longer be
                // sent. ClearRelief drops the relief image of any earlier picture.
                _art = null;
                _lastGen = null;
                ClearRelief();
                SetSourceLabels(_picName + " · " + lw + " × " + lh + " px",
                    "PICTURE (relief) — POP/COIN raise the subject from the background tone");
                SyncMode();
                InvalidatePreview();
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                    "Picture load failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        // Full-colour copy (≤512 px each side) for the AI style, alpha
        // composited over white, matching ExtractLuma's treatment.
        private static void ExtractRgbSmall(Image src, out byte[] rgb, out int w, out int h)
        {
            // Caps the width first, then the height, keeping the aspect ratio with a floor of 8
            // px. Example: 2000×1000 becomes 512×256, and 600×3000 first becomes 512×2560 and then
            // 102×512.
            w = src.Width;
            h = src.Height;
            if (w > 512)
            {
                h = Math.Max(8, (int)Math.Round(h * 512d / w));
                w = 512;
            }
            if (h > 512)
            {
                w = Math.Max(8, (int)Math.Round(w * 512d / h));
                h = 512;
            }
            // Redraws the source into a 32-bit ARGB bitmap at the target size, so every row has a
            // known byte layout whatever the file's own pixel format.
            using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, w, h));
                }
                var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    rgb = new byte[w * h * 3];
                    // Each row is copied whole, stride included, into a managed buffer. GDI+
                    // stores 32bppArgb pixels as B, G, R, A bytes, so p+2 is red and p is blue.
                    byte[] row = new byte[data.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            data.Scan0 + y * data.Stride, row, 0, data.Stride);
                        for (int x = 0; x < w; x++)
                        {
                            int p = x * 4;
                            int o = (y * w + x) * 3;
                            // Composites over white. A fully transparent pixel (alpha 0) becomes
                            // 255,255,255, and an opaque pixel keeps its colour. Output is packed
                            // as R, G, B.
                            double a = row[p + 3] / 255d;
                            rgb[o] = (byte)Math.Round(row[p + 2] * a + 255 * (1 - a));
                            rgb[o + 1] = (byte)Math.Round(row[p + 1] * a + 255 * (1 - a));
                            rgb[o + 2] = (byte)Math.Round(row[p] * a + 255 * (1 - a));
                        }
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }
        }

        // Grayscale copy of the picture (≤3000 px wide), alpha
        // composited over white.
        private static void ExtractLuma(Image src, out float[] luma, out int w, out int h)
        {
            // Only the width is capped, at 3000 px, keeping the aspect ratio with a floor of 8 px
            // in height. A tall, narrow picture keeps its full height.
            w = src.Width;
            h = src.Height;
            if (w > 3000)
            {
                h = Math.Max(8, (int)Math.Round(h * 3000d / w));
                w = 3000;
            }
            using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, w, h));
                }
                var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                try
                {
                    luma = new float[w * h];
                    byte[] row = new byte[data.Stride];
                    for (int y = 0; y < h; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            data.Scan0 + y * data.Stride, row, 0, data.Stride);
                        int dy = (h - 1 - y) * w;     // top image row → highest Y
                        for (int x = 0; x < w; x++)
                        {
                            int p = x * 4;
                            double a = row[p + 3] / 255d;
                            // Weights are 0.299 for R, 0.587 for G and 0.114 for B, with the bytes
                            // in B, G, R, A order. Before alpha this gives 0 for black and 1 for
                            // white.
                            double lum = (0.114 * row[p] + 0.587 * row[p + 1] + 0.299 * row[p + 2]) / 255d;
                            // Transparent pixels read as 1, the same white the colour copy uses,
                            // so both copies agree on transparent areas.
                            luma[dy + x] = (float)(lum * a + 1.0 * (1 - a));
                        }
                    }
                }
                finally
                {
                    bmp.UnlockBits(data);
                }
            }
        }

        // Popup list of MANUAL / the tools in Tool.tbl.
        private void PickBit()
        {
            // The tool table is reloaded from disk each time the popup opens, so changes to the
            // file show up the next time the popup is opened.
            List<ToolRow> tools = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"));
            // The height allows one 40-unit row per tool plus room for the MANUAL row. An empty
            // table still gets 64 + 40 = 104 units.
            var pop = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                ShowInTaskbar = false,
                BackColor = Theme.BgPanelDeep,
                ClientSize = new Size(S(360d), S(64 + Math.Max(1, tools.Count) * 40))
            };
            // Placed just under the BIT button in screen coordinates. Losing activation closes the
            // popup, so clicking elsewhere dismisses it without a choice.
            pop.Location = PointToScreen(new Point(_btnBit.Left, _btnBit.Bottom + 4));
            pop.Paint += (s, pe) =>
            {
                using (var pen = new Pen(Theme.BorderCol2))
                {
                    pe.Graphics.DrawRectangle(pen, 0, 0, pop.ClientSize.Width - 1, pop.ClientSize.Height - 1);
                }
            };
            pop.Deactivate += (s, e) => pop.Close();
            int y = S(8d);
            // Adds one row per call and advances y by 40 units. The row whose slot equals _bitSlot
            // is drawn amber, and a click applies that slot and closes the popup.
            Action<string, int> add = (label, slot) =>
            {
                var b = new HelmButton
                {
                    Text = label,
                    Align = HAlign.Left,
                    Weight = 600,
                    SpacingEm = 0.5f,
                    TextPx = 9.5f * _ux,
                    Ux = _ux,
                    BackColor = Theme.BgPanelDeep,
                    BackN = Color.Empty,
                    BackH = Theme.BgControlHover,
                    TextN = slot == _bitSlot ? Theme.Amber : Theme.TextSecondary,
                    TextH = Theme.TextPrimary,
                    BorderPx = 0,
                    Bounds = new Rectangle(S(8d), y, pop.ClientSize.Width - S(16d), S(36d))
                };
                b.Click += (s, e) => { ApplyBit(slot); pop.Close(); };
                pop.Controls.Add(b);
                y += S(40d);
            };
            add("MANUAL — type the numbers below", -1);
            foreach (ToolRow r in tools)
            {
                ToolMeta.Entry m = _meta.Get(r.Slot);
                string kind = m == null ? "flat" : m.Type;
                // Tools without a meta entry are labelled FLAT. The angle is added only for V
                // entries with a positive angle, the table diameter is multiplied by
                // Units.MmPerInch before display, and the comment is appended only when non-empty.
                string label = "T" + r.Id + " · " + kind.ToUpperInvariant()
                    + (m != null && m.IsV && m.VAngleDeg > 0 ? " " + F1(m.VAngleDeg) + "°" : "")
                    + " · Ø" + F2(r.Diameter * Units.MmPerInch) + " mm"
                    + (r.Comment.Length > 0 ? " · " + r.Comment : "");
                add(label, r.Slot);
            }
            TouchInput.EnableTree(pop);
            pop.Show(this);
        }

        /// <summary>
        /// Applies a popup choice. -1 restores the MANUAL caption and leaves every field as typed.
        /// For a slot the table is reloaded, and if the slot is gone only _bitSlot changes.
        /// Otherwise the caption is rebuilt like the popup row without the comment, and the
        /// diameter box is filled. V angle, feed and stepdown are overwritten only when the meta
        /// entry gives a positive value, so manual entries stay for tools that lack them.
        /// </summary>
        private void ApplyBit(int slot)
        {
            _bitSlot = slot;
            if (slot < 0)
            {
                _btnBit.Text = "MANUAL — type the numbers";
                _btnBit.Invalidate();
                return;
            }
            ToolRow r = ToolTableFile.Load(Path.Combine(_cfg.DataDir, "Tool.tbl"))
                .Find(x => x.Slot == slot);
            ToolMeta.Entry m = _meta.Get(slot);
            if (r == null)
            {
                return;
            }
            string kind = m == null ? "flat" : m.Type;
            _btnBit.Text = "T" + r.Id + " · " + kind.ToUpperInvariant()
                + (m != null && m.IsV && m.VAngleDeg > 0 ? " " + F1(m.VAngleDeg) + "°" : "")
                + " · Ø" + F2(r.Diameter * Units.MmPerInch) + " mm";
            _btnBit.Invalidate();
            _diaBox.Text = F2(r.Diameter * Units.MmPerInch);
            if (m != null && m.IsV && m.VAngleDeg > 0)
            {
                _vangBox.Text = F1(m.VAngleDeg);
            }
            if (m != null && m.DefaultFeedMmMin > 0)
            {
                _feedBox.Text = F1(m.DefaultFeedMmMin);
            }
            if (m != null && m.DefaultDocMm > 0)
            {
                _stepBox.Text = F2(m.DefaultDocMm);
            }
            // Box edits above already clear the preview through TextChanged. This call also covers
            // a choice that leaves every box text unchanged.
            InvalidatePreview();
        }

        /// <summary>
        /// Called on every parameter, mode, style or source change. It clears the artwork result
        /// and the flag but leaves _lastPic, which DoSendPicture checks together with
        /// _previewValid.
        /// </summary>
        private void InvalidatePreview()
        {
            _previewValid = false;
            _lastGen = null;
        }

        /// <summary>
        /// Switches the right pane between the relief bitmap and the toolpath viewer. Asking for
        /// the relief when no bitmap has been built falls back to the path view, and the latch
        /// states follow whichever pane is shown.
        /// </summary>
        private void ShowRelief(bool relief)
        {
            bool show = relief && _reliefBmp != null;
            _btnRelief.Latched = show;
            _btnPath.Latched = !show;
            _reliefPanel.Visible = show;
            _viewer.Visible = !show;
            _btnRelief.Invalidate();
            _btnPath.Invalidate();
        }

        /// <summary>
        /// Drops the relief bitmap and resets the right pane to the path view with PATH latched.
        /// The null checks let it run even when these controls do not exist yet.
        /// </summary>
        private void ClearRelief()
        {
            if (_reliefBmp != null)
            {
                _reliefBmp.Dispose();
                _reliefBmp = null;
            }
            if (_reliefPanel != null)
            {
                _reliefPanel.Bmp = null;
                _reliefPanel.Visible = false;
            }
            if (_viewer != null)
            {
                _viewer.Visible = true;
            }
            if (_btnRelief != null)
            {
                _btnRelief.Latched = false;
                _btnRelief.Invalidate();
            }
            if (_btnPath != null)
            {
                _btnPath.Latched = true;
                _btnPath.Invalidate();
            }
        }

        // Monochrome headlamp shading of the machined surface, tinted blue.
        private void RebuildReliefBitmap(float[] z, int w, int h)
        {
            // Renders the height field z (w×h, row 0 = lowest Y) as a shaded image, installs it in
            // the relief panel and disposes the previous bitmap.
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            // The gradient gain grows with grid width: 60 at 512 columns and 120 at 1024. This
            // offsets the smaller per-cell differences of a finer grid.
            double gs = 60d * w / 512d;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            byte[] row = new byte[data.Stride];
            for (int y = 0; y < h; y++)
            {
                // Bitmap rows run top-down while relief rows run bottom-up, so raster row 0 draws
                // the highest relief row.
                int k = h - 1 - y; // raster row -> relief k (0 = lowest Y)
                for (int x = 0; x < w; x++)
                {
                    // Central differences, clamped at the borders. At x = 0 the left sample is x
                    // itself, so the edge uses a one-sided difference that is still halved.
                    double dzdx = (z[k * w + Math.Min(w - 1, x + 1)] - z[k * w + Math.Max(0, x - 1)]) * gs / 2d;
                    double dzdy = (z[Math.Min(h - 1, k + 1) * w + x] - z[Math.Max(0, k - 1) * w + x]) * gs / 2d;
                    // nn is the length of the surface normal (-dzdx, -dzdy, 1), which makes lit
                    // the cosine between that normal and the light, floored at 0.
                    double nn = Math.Sqrt(dzdx * dzdx + dzdy * dzdy + 1d);
                    // light from (-0.55, -0.55, 0.63).
                    double lit = Math.Max(0d, (-dzdx * -0.55 + dzdy * -0.55 + 0.63) / nn);
                    // Mixes 15% ambient light with the directional light and darkens low areas. A
                    // flat cell has lit 0.63, so at z = 1 the shade is (0.15 + 0.85·0.63)·1.0 ≈
                    // 0.69, and at z = 0 it is about 0.49.
                    double shade = Math.Max(0d, Math.Min(1d, (0.15 + 0.85 * lit) * (0.72 + 0.28 * z[k * w + x])));
                    int o = x * 3;
                    // Each channel scales the shade by its own peak byte, so full shade writes
                    // 158, 204 and 237 in the bitmap's memory order.
                    row[o] = (byte)(shade * 158d);
                    row[o + 1] = (byte)(shade * 204d);
                    row[o + 2] = (byte)(shade * 237d);
                }
                // The whole stride is copied back. Padding bytes past 3·w stay zero because the
                // row buffer is never written there.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
            bmp.UnlockBits(data);
            if (_reliefBmp != null)
            {
                _reliefBmp.Dispose();
            }
            _reliefBmp = bmp;
            _reliefPanel.Bmp = bmp;
            _reliefPanel.Invalidate();
        }

        // ------------------------------------------------------------------
        // Param assembly
        // ------------------------------------------------------------------
        private double Num(DarkTextBox b, double def, double min, double max)
        {
            double v;
            // Trims the text, accepts a comma as the decimal point and parses in the invariant
            // culture. Text that fails to parse returns def without clamping, and anything else is
            // clamped into [min, max]. Examples: "1,5" → 1.5, "" → def, and "999" with max 50 →
            // 50.
            string s = (b.Text ?? "").Trim().Replace(',', '.');
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v))
            {
                return def;
            }
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// Collects the text-mode settings fresh on each call, using Num's per-field fallbacks and
        /// ranges. The spindle speed is 0 unless the engrave-spindle-auto setting is on.
        /// </summary>
        private EngraveCam.Params MakeParams()
        {
            // Side index 1 → 1 and 2 → 2. Anything else, including 0 or -1, → 0.
            int side = _sideSeg.SelectedIndex == 1 ? 1
                : (_sideSeg.SelectedIndex == 2 ? 2 : 0);
            bool run = _cfg.EngraveSpindleAuto;
            return new EngraveCam.Params
            {
                Mode = Mode,
                DepthMm = Num(_depthBox, 0.5, 0.01, 50d),
                StepdownMm = Num(_stepBox, 0.5, 0.01, 50d),
                FeedMmMin = Num(_feedBox, 800d, 10d, 20000d),
                PlungeMmMin = Num(_plungeBox, 300d, 10d, 5000d),
                SafeZMm = Num(_safeBox, 5d, 1d, 100d),
                StockThicknessMm = Num(_thickBox, 18d, 0.1, 500d),
                ToolDiaMm = Num(_diaBox, 3d, 0.1, 50d),
                StepoverFrac = Num(_stepoverBox, 45d, 10d, 90d) / 100d,
                VAngleDeg = Num(_vangBox, 60d, 10d, 170d),
                VMaxDepthMm = Num(_vmaxBox, 3d, 0.05, 50d),
                OutlineSide = side,
                SpindleRpm = run ? _cfg.EngraveSpindleRpm : 0d,
                SpindleSpinupSec = _cfg.SpindleSpinupSec
            };
        }

        /// <summary>
        /// Generates and displays a toolpath for the current source, handing pictures to
        /// DoPreviewPicture. For artwork, a failure clears the stored result, the viewer and the
        /// stats and shows the error. Success stores the result, marks the preview valid, draws the
        /// parsed G-code in a fitted isometric view and fills the stats line.
        /// </summary>
        private void DoPreview()
        {
            // Resets the label to red because an earlier V-clamp hint may have left it amber.
            _lblError.TextN = _lblError.TextH = Theme.RedSoft;
            _lblError.Text = "";
            _lblError.Invalidate();

            if (IsPicture)
            {
                DoPreviewPicture();
                return;
            }
            // Artwork never has a relief image, so the path view is forced.
            ShowRelief(false);

            if (_art == null)
            {
                _lblError.Text = "Load a source first (TEXT, SVG, DXF or PICTURE).";
                _lblError.Invalidate();
                return;
            }
            EngraveCam.Result r = EngraveCam.Generate(_art, MakeParams());
            if (r.Error != null)
            {
                _lastGen = null;
                _previewValid = false;
                _lblError.Text = r.Error;
                _lblError.Invalidate();
                _viewer.SetSegments(new List<PathSeg>());
                _lblStats.Text = "";
                _lblStats.Invalidate();
                return;
            }
            _lastGen = r;
            _previewValid = true;
            string err;
            // The G-code text is parsed back into segments, so the viewer draws the same text that
            // DoSend later writes.
            List<PathSeg> segs = GCodeParser.Parse(r.GCode, out err);
            _viewer.SetSegments(segs);
            _viewer.ViewIso();
            _viewer.Fit();

            // Example: a 12345 mm cut with a 0.3 min estimate reads "cut 12.3 m · est 1 min". The
            // minute figure never drops below 1.
            string modeLabel = Mode + " · cut " + F1(r.CutLengthMm / 1000d) + " m · est "
                + Math.Max(1, (int)Math.Round(r.EstMinutes)) + " min · "
                + _art.ClosedCount + " region(s) + " + _art.OpenCount + " stroke(s)";
            _lblStats.Text = modeLabel;
            _lblStats.Invalidate();
            // The clamp note is an amber hint, not an error: the toolpath is
            // still valid, wide areas were just cleared flat.
            if (r.VClamped)
            {
                ShowHint("Wide areas hit V MAX DEPTH and were cleared FLAT there"
                    + " — raise V MAX DEPTH (or use a narrower V-bit angle) for a"
                    + " deeper V shape.");
            }
        }

        /// <summary>
        /// Reuses the error label in amber for messages that do not block sending.
        /// </summary>
        private void ShowHint(string text)
        {
            _lblError.TextN = _lblError.TextH = Theme.Amber;
            _lblError.Text = text;
            _lblError.Invalidate();
        }

        /// <summary>
        /// Picture counterpart of MakeParams. It reads the shared feed, plunge, safe Z and stock
        /// boxes but falls back to a 1500 mm/min feed, and the roughing diameter falls back to 0.
        /// An empty picture name becomes "picture", which also names the output files.
        /// </summary>
        private PhotoCarve.Params MakePicParams()
        {
            return new PhotoCarve.Params
            {
                MaxDepthMm = Num(_picDepthBox, 4d, 0.1, 100d),
                BallDiaMm = Num(_picBallBox, 3d, 0.1, 50d),
                StepoverMm = Num(_picStepBox, 0.8, 0.05, 50d),
                CrossPass = _picCross,
                RoughDiaMm = Num(_picRoughDiaBox, 0d, 0d, 50d),
                RoughStepdownMm = Num(_picRoughStepBox, 1.5, 0.1, 50d),
                FeedMmMin = Num(_feedBox, 1500d, 10d, 20000d),
                PlungeMmMin = Num(_plungeBox, 300d, 10d, 5000d),
                SafeZMm = Num(_safeBox, 5d, 1d, 100d),
                StockThicknessMm = Num(_thickBox, 18d, 0.1, 500d),
                SpindleRpm = _cfg.EngraveSpindleAuto ? _cfg.EngraveSpindleRpm : 0d,
                SpindleSpinupSec = _cfg.SpindleSpinupSec,
                Name = string.IsNullOrEmpty(_picName) ? "picture" : _picName
            };
        }

        /// <summary>
        /// Builds a relief heightmap from the picture and generates the finishing G-code, plus
        /// roughing G-code when there is any. It shows the finish toolpath and a shaded image of
        /// the machined surface, then switches the right pane to that image. Every failure clears
        /// _lastPic and the valid flag, so SEND stays blocked.
        /// </summary>
        private void DoPreviewPicture()
        {
            PhotoCarve.Params pp = MakePicParams();
            double widthMm = Num(_picWidthBox, 200d, 5d, 5000d);
            // Selectors report -1 when nothing is selected. Clamping to 0 keeps each index usable.
            int smoothIndex = Math.Max(0, _smoothSeg.SelectedIndex);
            int detailIndex = Math.Max(0, _detailSeg.SelectedIndex);
            int style = Math.Max(0, _styleSeg.SelectedIndex);
            // grid pitch ≈ stepover/2, kept between 0.05 and 0.5 mm and no
            // finer than width/2000.
            double step = Math.Max(0.05, Math.Min(0.5,
                Math.Min(pp.StepoverMm / 2d, Math.Max(0.08, widthMm / 2000d))));
            // The finally block restores the previous cursor, including on the early returns
            // below.
            Cursor prev = Cursor;
            Cursor = Cursors.WaitCursor;
            try
            {
                float[] height = _picLuma;
                int hw = _picW, hh = _picH;
                int reliefStyle = style;
                // Index 4 replaces the luma with a composed AI height field at the same luma
                // resolution. The heightmap is then built as style 0, so no second style mapping
                // is applied.
                if (style == 4)
                {
                    // 3D AI: depth estimate → height field.
                    string why = DepthNet.Availability(_cfg.DataDir);
                    if (why != null)
                    {
                        _lastPic = null;
                        _previewValid = false;
                        _lblError.Text = why;
                        _lblError.Invalidate();
                        return;
                    }
                    string err2;
                    // Depth is estimated on the small colour copy. ComposeAiRelief receives both
                    // that size and the full luma size.
                    float[] depth = DepthNet.Estimate(_cfg.DataDir,
                        _picRgb, _picRgbW, _picRgbH, out err2);
                    if (depth == null)
                    {
                        _lastPic = null;
                        _previewValid = false;
                        _lblError.Text = err2 ?? "3D AI failed.";
                        _lblError.Invalidate();
                        return;
                    }
                    height = PhotoCarve.ComposeAiRelief(depth, _picRgbW, _picRgbH,
                        _picLuma, _picW, _picH, widthMm, pp.BallDiaMm, pp.StepoverMm,
                        detailIndex);
                    hw = _picW;
                    hh = _picH;
                    reliefStyle = 0;
                    detailIndex = 0; // detail already applied by the composer
                }
                string perr;
                // Build turns the height source into a grid widthMm wide at pitch step. A non-null
                // perr stops the run here and empties the viewer.
                PhotoCarve.Heightmap hm = PhotoCarve.Heightmap.Build(
                    height, hw, hh, widthMm, step,
                    smoothIndex, detailIndex, reliefStyle, out perr);
                if (perr != null)
                {
                    _lastPic = null;
                    _previewValid = false;
                    _lblError.Text = perr;
                    _lblError.Invalidate();
                    _viewer.SetSegments(new List<PathSeg>());
                    return;
                }
                PhotoCarve.Result r = PhotoCarve.Generate(hm, pp);
                if (r.Error != null)
                {
                    _lastPic = null;
                    _previewValid = false;
                    _lblError.Text = r.Error;
                    _lblError.Invalidate();
                    _viewer.SetSegments(new List<PathSeg>());
                    _lblStats.Text = "";
                    _lblStats.Invalidate();
                    return;
                }
                _lastPic = r;
                _previewValid = true;
                string err;
                // Only the finishing program is drawn in the viewer. Roughing, when present,
                // appears only as a length in the stats line.
                List<PathSeg> segs = GCodeParser.Parse(r.FinishGCode, out err);
                _viewer.SetSegments(segs);
                _viewer.ViewIso();
                _viewer.Fit();
                // The relief image is sized to the heightmap grid, one pixel per cell, and is
                // shown in place of the path view.
                RebuildReliefBitmap(PhotoCarve.MachinedPreview(hm, pp), hm.Cols, hm.Rows);
                ShowRelief(true);
                // The roughing length appears only when a roughing program was produced. Otherwise
                // the line reads "· no roughing".
                _lblStats.Text = "PICTURE · " + F1(hm.WidthMm) + " × " + F1(hm.HeightMm) + " mm · finish "
                    + F1(r.FinishCutMm / 1000d) + " m" + (r.RoughGCode != null
                        ? " + rough " + F1(r.RoughCutMm / 1000d) + " m" : " · no roughing")
                        + " · est " + Math.Max(1, (int)Math.Round(r.EstMinutes)) + " min"
                    + "\nRELIEF view = the machined surface (ball O" + F1(pp.BallDiaMm)
                    + " · stepover " + F2(pp.StepoverMm) + ")";
                _lblStats.Invalidate();
            }
            finally
            {
                Cursor = prev;
            }
        }

        /// <summary>
        /// Sends the last previewed artwork program and refuses unless the preview is valid. The
        /// params are rebuilt only for the confirmation text. After confirmation the stored
        /// _lastGen.GCode is written, and any change made after the preview has already cleared it.
        /// </summary>
        private void DoSend()
        {
            if (IsPicture)
            {
                DoSendPicture();
                return;
            }
            if (!_previewValid || _lastGen == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                    "Preview first", "Send is gated behind a preview so what you saw is what loads.",
                    HelmDialog.Tone.Warn);
                return;
            }
            EngraveCam.Params p = MakeParams();
            // The file name embeds the artwork name, so sending artwork with the same name
            // overwrites the earlier temp file.
            string name = "engrave-" + _art.Name + ".nc";
            // A callback value of 0 or less maps to fixture 1.
            int fixture = Math.Max(1, _activeFixture());
            string body = "ARTWORK " + _art.Name + " · " + F1(_art.Width) + " × " + F1(_art.Height) + " mm\n"
                + "MODE    " + p.Mode + "\n"
                + (p.Mode == "VCARVE"
                    ? "V-BIT   " + F1(p.VAngleDeg) + "° · max depth " + F2(p.VMaxDepthMm) + " mm\n"
                    : "DEPTH   " + F2(p.DepthMm) + " mm · passes of " + F2(p.StepdownMm) + " mm\n")
                + "TIME    ~" + Math.Max(1, (int)Math.Round(_lastGen.EstMinutes)) + " min\n"
                + "TOOL    uses the CURRENT tool — no tool change is emitted\n"
                + "OUTPUT  " + name + " → " + FixtureLibrary.GName(fixture) + " fixture library\n\nLoads to Control only. Nothing moves until CYCLE START.";
            // Nothing is written unless the user confirms.
            bool go = HelmDialog.Confirm(this, "TORVEFEN — ENGRAVE",
                "Send the engraving to the workspace?", body, "SEND", HelmDialog.Tone.Warn);
            if (!go)
            {
                return;
            }
            try
            {
                // The program is written to the temp folder first. When a library is present,
                // AddProgram registers it for the fixture and the path it returns is loaded
                // instead. If AddProgram returns null, the temp file is loaded.
                string path = Path.Combine(Path.GetTempPath(), name);
                File.WriteAllText(path, _lastGen.GCode);
                string loadPath = path;
                if (_lib != null)
                {
                    string lerr;
                    FixtureProgram prog = _lib.AddProgram(fixture, path,
                        "Engrave · " + _art.Name, out lerr);
                    if (prog != null)
                    {
                        loadPath = prog.Path;
                    }
                }
                _loadFile(loadPath);
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                    "Write failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        /// <summary>
        /// Picture counterpart of DoSend. With roughing it produces two files: the rough program is
        /// loaded now, and the finish program is only stored, in the library when one is present,
        /// for after the change to the ball nose. Without roughing a single finish file is written
        /// and loaded.
        /// </summary>
        private void DoSendPicture()
        {
            if (!_previewValid || _lastPic == null)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                    "Preview first", "Send is gated behind a preview so what you saw is what loads.",
                    HelmDialog.Tone.Warn);
                return;
            }
            PhotoCarve.Result r = _lastPic;
            PhotoCarve.Params pp = MakePicParams();
            int fixture = Math.Max(1, _activeFixture());
            // There are two programs exactly when the stored result carries roughing G-code.
            bool two = r.RoughGCode != null;
            string baseName = "carve-" + pp.Name;
            string body = "PICTURE " + pp.Name + " · max depth " + F2(pp.MaxDepthMm) + " mm\n"
                + (two
                    ? "ROUGH   flat Ø" + F2(pp.RoughDiaMm) + " mm · " + r.RoughLevels + " level(s)\n"
                      + "FINISH  ball Ø" + F2(pp.BallDiaMm) + " mm · stepover " + F2(pp.StepoverMm) + " mm\n"
                    : "FINISH  ball Ø" + F2(pp.BallDiaMm) + " mm · stepover " + F2(pp.StepoverMm) + " mm (no roughing)\n")
                + "TIME    ~" + Math.Max(1, (int)Math.Round(r.EstMinutes)) + " min total\n"
                + (two
                    ? "ORDER   run ROUGH first (it loads now), change to the ball nose,\n"
                      + "        then load " + baseName + "-finish.nc from the library\n"
                    : "OUTPUT  " + baseName + ".nc → " + FixtureLibrary.GName(fixture)
                      + " fixture library\n")
                + "\nLoads to Control only. Nothing moves until CYCLE START.";
            bool go = HelmDialog.Confirm(this, "TORVEFEN — ENGRAVE",
                two ? "Send BOTH carve programs to the workspace?"
                    : "Send the carve to the workspace?",
                body, "SEND", HelmDialog.Tone.Warn);
            if (!go)
            {
                return;
            }
            try
            {
                string roughLoad = null;
                if (two)
                {
                    // The rough file goes through the same temp-write and library registration as
                    // the single artwork program, and its final path is kept for loading.
                    string path = Path.Combine(Path.GetTempPath(), baseName + "-rough.nc");
                    File.WriteAllText(path, r.RoughGCode);
                    string loadPath = path;
                    if (_lib != null)
                    {
                        string lerr;
                        FixtureProgram prog = _lib.AddProgram(fixture, path,
                            "Carve ROUGH · " + pp.Name, out lerr);
                        if (prog != null)
                        {
                            loadPath = prog.Path;
                        }
                    }
                    roughLoad = loadPath;
                }
                // The finish file is named -finish.nc when it pairs with roughing and plain .nc
                // otherwise, e.g. carve-photo-finish.nc or carve-photo.nc.
                string finPath = Path.Combine(Path.GetTempPath(),
                    baseName + (two ? "-finish.nc" : ".nc"));
                File.WriteAllText(finPath, r.FinishGCode);
                string finLoad = finPath;
                if (_lib != null)
                {
                    string lerr;
                    FixtureProgram prog = _lib.AddProgram(fixture, finPath,
                        (two ? "Carve FINISH · " : "Carve · ") + pp.Name, out lerr);
                    if (prog != null)
                    {
                        finLoad = prog.Path;
                    }
                }
                // Loads the rough program when one exists, otherwise the finish program.
                _loadFile(roughLoad ?? finLoad);
            }
            catch (Exception ex)
            {
                HelmDialog.Alert(this, "TORVEFEN — ENGRAVE",
                    "Write failed", ex.Message, HelmDialog.Tone.Warn);
            }
        }

        /// <summary>
        /// Paints a one-pixel frame round the form and a vertical seam at logical x = 372, between
        /// the left controls column and the viewer at 380.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Theme.BorderCol))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
            using (var seam = new SolidBrush(Theme.Seam))
            {
                e.Graphics.FillRectangle(seam, S(372d), 0, Math.Max(1, S(1d)), ClientSize.Height);
            }
        }

        /// <summary>
        /// Double-buffered panel that draws Bmp scaled to fit and centred. It does not dispose Bmp;
        /// RebuildReliefBitmap and ClearRelief do.
        /// </summary>
        private sealed class BufferedPanel : Panel
        {
            public Bitmap Bmp;

            public BufferedPanel()
            {
                // ResizeRedraw repaints the whole panel on resize, so the centring follows the new
                // size.
                DoubleBuffered = true;
                ResizeRedraw = true;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (Bmp == null)
                {
                    return;
                }
                // A single scale factor keeps the aspect ratio. An 800×600 panel with a 400×400
                // bitmap gives scale 1.5, so a 600×600 image is drawn at (100, 0).
                double scale = Math.Min(Width / (double)Bmp.Width, Height / (double)Bmp.Height);
                int w = Math.Max(1, (int)(Bmp.Width * scale));
                int h = Math.Max(1, (int)(Bmp.Height * scale));
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(Bmp, (Width - w) / 2, (Height - h) / 2, w, h);
            }
        }
    }
}
