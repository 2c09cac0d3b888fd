using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TorveFen.Controls
{
	/// <summary>Red E-Stop button with glow rings that travel outward and fade in a repeating
	/// 2.4 s pulse.</summary>
	public class EStopControl : Control
	{
		/// <summary>Inset around the button reserved for the glow rings (at Ux = 1).</summary>
		public const int RingPad = 12;

		/// <summary>UI scale factor.</summary>
		public float Ux = 1f;

		private bool _hover;

		public EStopControl()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		/// <summary>Repaints the control to advance the glow pulse; called by a host timer.</summary>
		public void AnimateTick() => Invalidate();

		protected override void OnMouseEnter(EventArgs e)
		{
			_hover = true;
			Invalidate();
			base.OnMouseEnter(e);
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			_hover = false;
			Invalidate();
			base.OnMouseLeave(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			Tx.Prep(g);
			using (var brushBg = new SolidBrush(Theme.BgPanelDeep))
				g.FillRectangle(brushBg, ClientRectangle);

			var pad = (int)(RingPad * Ux + 0.5f);
			var body = Rectangle.Inflate(ClientRectangle, -pad, -pad);

			// Pulse: three 1 px rings move outward over 2.4 s while fading out.
			var phase = Environment.TickCount % 2400 / 2400.0;
			var offset = phase * 10.0 * Ux;
			var intensity = 0.4 * (1.0 - phase);
			// Rings are skipped until they have moved at least 1 px, so they don't draw over the
			// border at the start of each pulse.
			if (offset >= 1.0)
			{
				var oldMode = g.SmoothingMode;
				// Anti-aliasing is turned off so the 1 px rings fall on whole pixels. The caller's
				// mode is put back afterwards.
				g.SmoothingMode = SmoothingMode.None;
				for (var ring = 0; ring < 3; ring++)
				{
					var grow = (int)(offset + 0.5) + ring;
					// Each ring further out is fainter. At the start of the phase, ring 0 has
					// alpha 61, ring 1 has 40 and ring 2 has 20.
					var alpha = (int)(intensity * 255.0 * (1.0 - ring / 3.0) * 0.6);
					if (alpha > 0)
					{
						using (var pen = new Pen(Color.FromArgb(alpha, Theme.FromHex("FF5C5C"))))
							g.DrawRectangle(pen, body.X - grow, body.Y - grow, body.Width + 2 * grow - 1, body.Height + 2 * grow - 1);
					}
				}
				g.SmoothingMode = oldMode;
			}

			using (var brushFace = new SolidBrush(Theme.Over(Theme.BgPanelDeep, Theme.Red, _hover ? 0.2 : 0.08)))
				g.FillRectangle(brushFace, body);

			var border = Math.Max(2, (int)(3f * Ux + 0.5f));
			using (var pen = new Pen(Theme.Red))
			{
				// A thick border is drawn as nested 1 px rectangles so it stays inside the body at
				// any scale. At least 2 px are always drawn.
				for (var i = 0; i < border; i++)
					g.DrawRectangle(pen, body.X + i, body.Y + i, body.Width - 1 - 2 * i, body.Height - 1 - 2 * i);
			}

			var iconSz = 34f * Ux;
			using (var font = Theme.BarlowPx(16f * Ux, 700))
			{
				var ts = Tx.Measure(g, "E-STOP", font, 2f * Ux);
				var gap = 14f * Ux;
				var totalW = iconSz + gap + ts.Width;
				var ix = body.X + (body.Width - totalW) / 2f;
				var iy = body.Y + (body.Height - iconSz) / 2f;
				var iconRect = new RectangleF(ix, iy, iconSz, iconSz);
				using (var path = new GraphicsPath())
				{
					path.AddRectangle(iconRect);
					using (var brush = new PathGradientBrush(path))
					{
						brush.CenterPoint = new PointF(ix + iconSz * 0.35f, iy + iconSz * 0.3f);
						brush.CenterColor = Theme.FromHex("FF7A7E");
						brush.SurroundColors = new[] { Theme.FromHex("D93036") };
						g.FillPath(brush, path);
					}
				}
				Tx.Draw(g, "E-STOP", font, Theme.RedSoft, ix + iconSz + gap, body.Y + (body.Height - ts.Height) / 2f, 2f * Ux);
			}
		}
	}

	/// <summary>Probe mode toggle with a status dot and a vertical caption; amber while on.</summary>
	public class ProbeToggle : Control
	{
		private bool _on;
		private bool _hover;

		public bool On
		{
			get => _on;
			set
			{
				if (_on != value)
				{
					_on = value;
					Invalidate();
				}
			}
		}

		/// <summary>UI scale factor.</summary>
		public float Ux = 1f;

		public ProbeToggle()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
		protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
			var b = ClientRectangle;
			var bgCol = _on ? Theme.Over(Theme.BgPanel, Theme.Amber, _hover ? 0.18 : 0.12)
				: (_hover ? Theme.FromHex("14171C") : Theme.FromHex("111318"));
			var borderCol = _on ? Theme.Over(Theme.BgPanel, Theme.Amber, 0.5) : Theme.BorderCol2;
			var textCol = _on ? Theme.Amber : Theme.TextMutedC;

			using (var brushBg = new SolidBrush(bgCol))
				g.FillRectangle(brushBg, b);
			using (var pen = new Pen(borderCol))
				g.DrawRectangle(pen, 0, 0, b.Width - 1, b.Height - 1);

			var dot = 8f * Ux;
			var brushDot = _on ? Theme.Amber : Theme.TextFaint;
			using (var brush = new SolidBrush(brushDot))
				g.FillRectangle(brush, (b.Width - dot) / 2f, 12 * Ux, dot, dot);

			using (var font = Theme.OswaldPx(11 * Ux, 400, false))
			{
				var caption = "Z TOUCH OFF · PROBE";
				var st = g.Save();
				// The origin sits 9 px below the centre, leaving room for the status dot at the
				// top. After rotation, the text runs bottom to top.
				g.TranslateTransform(b.Width / 2f, b.Height / 2f + 9 * Ux);
				g.RotateTransform(-90);
				var cs = 1.5f * Ux;
				var th = Tx.Measure(g, caption, font, cs);
				var budget = b.Height - 34 * Ux;   // tighter letter spacing when the caption doesn't fit
				// Loose spacing is used if it fits. Otherwise spacing drops to one third, and the
				// caption can still overflow if even that is too long.
				if (th.Width > budget)
				{
					cs = 0.5f * Ux;
					th = Tx.Measure(g, caption, font, cs);
				}
				Tx.Draw(g, caption, font, textCol, -th.Width / 2f, -th.Height / 2f, cs);
				g.Restore(st);
			}
		}
	}

	/// <summary>Full-width red alarm strip that slides down from the top in 250 ms, with a warning icon,
	/// title, wrapped hint text and an Acknowledge button.</summary>
	public class AlarmBanner : Control
	{
		/// <summary>UI scale factor.</summary>
		public float Ux = 1f;

		private int _animStart = -1;   // TickCount when the slide started, -1 = none

		/// <summary>0..1 slide progress (1 when no slide has started).</summary>
		public double Anim
		{
			get
			{
				// With no slide started, progress counts as complete, so a banner shown without
				// ShowAlarm draws fully in place.
				if (_animStart < 0) return 1;
				// The subtraction is in int, so TickCount wrapping around between start and now
				// still gives the right elapsed time.
				var p = (Environment.TickCount - _animStart) / 250.0;
				return Math.Max(0, Math.Min(1, p));
			}
		}

		/// <summary>True while the slide animation is still in flight (drives the host repaint tick).</summary>
		public bool Animating => Visible && Anim < 1;

		/// <summary>Alarm title.</summary>
		public string Title = "";

		/// <summary>Hint text shown below the title.</summary>
		public string Hint = "";

		/// <summary>Raised when the user clicks Acknowledge.</summary>
		public event Action Acknowledged;

		public AlarmBanner()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			Visible = false;
		}

		/// <summary>Shows the strip with the given text and restarts the slide-down.</summary>
		public void ShowAlarm(string title, string hint)
		{
			Title = title;
			Hint = hint;
			_animStart = Environment.TickCount;
			Visible = true;
			BringToFront();
			Invalidate();
		}

		private bool _btnHover;
		private Rectangle _btnRect;
		private int _baseH;                // natural height; painting may grow the strip to fit the message

		/// <summary>Remembers the natural height unless only the height is being changed.</summary>
		protected override void SetBoundsCore(int x, int y, int w, int h, BoundsSpecified specified)
		{
			// A height-only change is taken to come from the paint code growing the strip to fit
			// its text. Every other bounds change sets a new natural height that the strip can
			// shrink back to.
			if (specified != BoundsSpecified.Height)
				_baseH = h;
			base.SetBoundsCore(x, y, w, h, specified);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var h = _btnRect.Contains(e.Location);
			if (h != _btnHover)
			{
				_btnHover = h;
				Cursor = h ? Cursors.Hand : Cursors.Default;
				Invalidate();
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button == MouseButtons.Left && _btnRect.Contains(e.Location))
			{
				// Hiding happens before the event is raised, so a handler that calls ShowAlarm
				// again leaves the banner visible.
				Visible = false;       // acknowledge — reappears on the next alarm
				Acknowledged?.Invoke();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			Tx.Prep(g);
			var b = ClientRectangle;
			// Slide-down offset from the 250 ms progress.
			var dy = (int)((1.0 - Anim) * -b.Height);
			var saved = g.Save();
			g.TranslateTransform(0f, dy);
			using (var brushBg = new SolidBrush(Theme.Over(Theme.BgApp, Theme.Red, 0.14)))
				g.FillRectangle(brushBg, b);
			var bd = Math.Max(1, (int)(2f * Ux + 0.5f));
			using (var brushLine = new SolidBrush(Theme.Red))
				g.FillRectangle(brushLine, 0, b.Height - bd, b.Width, bd);

			var pad = 18f * Ux;                  // left/right inset
			var iconSz = 18f * Ux;
			using (var btnFont = Theme.BarlowPx(12 * Ux, 700))
			{
				// Button sized to its caption, right-aligned and vertically centred above the bottom line.
				var captionSize = Tx.Measure(g, "ACKNOWLEDGE", btnFont, 2 * Ux);
				var btnW = (int)(captionSize.Width + 48 * Ux);
				var btnH = (int)(captionSize.Height + 24 * Ux);
				// The button rectangle is kept in untranslated client coordinates, but it is drawn
				// with the slide offset. During the slide, hit testing follows the final position.
				_btnRect = new Rectangle((int)(b.Width - pad - btnW), (b.Height - bd - btnH) / 2, btnW, btnH);
				using (var fuBig = Theme.BarlowPx(14 * Ux, 700))
				using (var fuSmall = Theme.BarlowPx(12 * Ux, 400))
				{
					var textX = pad + iconSz + 14 * Ux;
					var textMax = _btnRect.Left - 14 * Ux - textX;
					var title = Tx.Fit(g, Title, fuBig, 1 * Ux, textMax);
					var hintLines = Tx.Wrap(g, Hint, fuSmall, textMax);
					var szStrip = Tx.Measure(g, title, fuBig, 1 * Ux);
					var sh = Tx.Measure(g, "Ag", fuSmall, 0).Height;
					var blockH = szStrip.Height + 2 * Ux + hintLines.Count * sh;
					// Grow with the message so a multi-line hint fits.
					var wantH = Math.Max(_baseH > 0 ? _baseH : b.Height, (int)Math.Ceiling(blockH + 24 * Ux) + bd);
					// Changing Height inside OnPaint causes another paint. That paint reaches the
					// same height, so the check stops a loop.
					if (Height != wantH) Height = wantH;
					var yA = (b.Height - bd - blockH) / 2f;
					if (yA < 10 * Ux) yA = 10 * Ux;
					var iconSz2 = iconSz;
					IconGlyphs.Draw(g, Glyph.Warning, new RectangleF(pad, yA + szStrip.Height / 2f - iconSz2 / 2f, iconSz2, iconSz2), iconSz2, Theme.RedSoft);
					Tx.Draw(g, title, fuBig, Theme.RedSoft, textX, yA, 1 * Ux);

					var yH = yA + szStrip.Height + 2 * Ux;
					foreach (var l in hintLines)
					{
					if (l.Length > 0) Tx.Draw(g, l, fuSmall, Theme.FromHex("C98A8D"), textX, yH, 0);
					yH += sh;
				}
				}
				// Button – red, lighter on hover.
				using (var br = new SolidBrush(_btnHover ? Theme.FromHex("F25459") : Theme.Red))
					g.FillRectangle(br, _btnRect);
				Tx.DrawIn(g, "ACKNOWLEDGE", btnFont, Color.White, _btnRect, HAlign.Center, 2 * Ux, 0f);
			}
			g.Restore(saved);
		}
	}
}

namespace TorveFen.Controls
{
	/// <summary>Program progress bar: percentage on the left, a track with a glowing fill in the
	/// middle and the remaining-time text on the right.</summary>
	public class ProgressStrip : Control
	{
		private double _progress;      // 0..1
		private string _eta = "";

		public ProgressStrip()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		/// <summary>Progress last set (0..1).</summary>
		public double LastProgress => _progress;
		/// <summary>ETA text last set.</summary>
		public string LastEta => _eta;

		/// <summary>Sets progress (clamped to 0..1) and ETA; repaints only when something visibly changed.</summary>
		public void Set(double progress01, string eta)
		{
			progress01 = Math.Max(0, Math.Min(1, progress01));
			// Changes below 0.05 % of progress are ignored, because the shown percentage and the
			// bar would not move. Any ETA change still repaints.
			if (Math.Abs(progress01 - _progress) < 0.0005 && eta == _eta) return;
			_progress = progress01;
			_eta = eta;
			Invalidate();
		}

		public float Ux = 1f;

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			Tx.Prep(g);
			using (var brushBg = new SolidBrush(Theme.BgPanel))
				g.FillRectangle(brushBg, ClientRectangle);

			using (var fuBig = Theme.OswaldPx(17 * Ux, 600, false))
			using (var fuSmall = Theme.OswaldPx(12 * Ux, 400, false))
			{
				// Percentage label, right-aligned in a fixed column on the left.
				var pct = ((int)(_progress * 100 + 0.5)) + "%";
				var szBig = 58 * Ux;
				var pctRect = new RectangleF(0, 0, szBig, Height);
				Tx.DrawGlow(g, pct, fuBig, Theme.RunGreen, Theme.RunGreen, pctRect, HAlign.Right, 0, 6 * Ux);
				// ETA flush right.
				var szSm = Tx.Measure(g, _eta, fuSmall, 0);
				var sXRight = Width - szSm.Width;
				Tx.Draw(g, _eta, fuSmall, Theme.TextMutedC, sXRight, Height / 2f - szSm.Height / 2f, 0);

				// Track between the two labels with 12 px gaps.
				var barX = szBig + 12 * Ux;
				// The bar fills the space between the 58 px percentage column and the ETA text. It
				// shrinks as the ETA text gets longer.
				var barW = sXRight - 12 * Ux - barX;
				var barH = Math.Max(2f, 4 * Ux);
				var barY = Height / 2f - barH / 2f;

				using (var trackBrush = new SolidBrush(Theme.BgControl))
					g.FillRectangle(trackBrush, barX, barY, barW, barH);

				var fillW = (float)(barW * _progress);
				// Fills of 1 px or less are not drawn, so no halo appears around an empty bar.
				if (fillW > 1)
				{
					var fill = new Rectangle((int)barX, (int)barY, (int)fillW, (int)barH);
					GlowPainter.DrawHalo(g, fill, Theme.RunGreen, 0.7f, (int)(8 * Ux));
					using (var brushAmber = new SolidBrush(Theme.RunGreen))
						g.FillRectangle(brushAmber, fill);
				}
			}
		}
	}
}

namespace TorveFen.Controls
{
	/// <summary>Dark text box: a borderless TextBox inside a 1 px frame that turns amber while the
	/// inner box has focus.</summary>
	public class DarkTextBox : Control
	{
		private readonly TextBox _tb;
		public float Ux = 1f;       // scales border and padding

		public DarkTextBox()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
				ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
			// The frame is not a tab stop itself; tabbing lands on the inner box.
			TabStop = false;
			_tb = new TextBox
			{
				BorderStyle = BorderStyle.None,
				BackColor = Theme.BgPanelDeep,
				ForeColor = Theme.TextPrimary,
				TextAlign = HorizontalAlignment.Center
			};
			// The frame repaints on focus changes so its border colour follows the inner box.
			_tb.GotFocus += (s, e) => Invalidate();
			_tb.LostFocus += (s, e) => Invalidate();
			// The frame's own TextChanged is what callers subscribe to; the edits happen in the inner box.
			_tb.TextChanged += (s, e) => OnTextChanged(e);
			// Enter in a single-line box drops the caret so the edit is committed.
			_tb.KeyDown += (s, e) => OnKeyDown(e);
			_tb.KeyDown += (s, e) =>
			{
				if (e.KeyCode == Keys.Return && !_tb.Multiline)
				{
					e.Handled = true;
					e.SuppressKeyPress = true;
					var f = FindForm();
					// Clearing the form's active control takes focus away from the box. That fires
					// LostFocus, which is what commits the edit.
					if (f != null) f.ActiveControl = null;      // drops the caret = commits the edit
				}
			};
			Controls.Add(_tb);
		}

		/// <summary>Focusing the frame focuses the inner edit.</summary>
		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			_tb.Focus();
		}

		/// <summary>Text of the inner edit box.</summary>
		public override string Text
		{
			get => _tb.Text;
			set => _tb.Text = value;
		}

		public HorizontalAlignment TextAlign
		{
			get => _tb.TextAlign;
			set => _tb.TextAlign = value;
		}

		public void SetFontPx(float px)
		{
			_tb.Font = Theme.OswaldPx(px, 500, false);
			LayoutInner();
		}

		/// <summary>True = multiline editor that fills the frame inside its padding.</summary>
		public bool Multiline
		{
			get => _tb.Multiline;
			set
			{
				_tb.Multiline = value;
				LayoutInner();
			}
		}

		public ScrollBars ScrollBars
		{
			get => _tb.ScrollBars;
			set => _tb.ScrollBars = value;
		}

		private void LayoutInner()
		{
			var t = Math.Max(1, (int)(1f * Ux + 0.5f));   // border thickness
			var px = (int)(6 * Ux) + t;                      // 6 px padding inside the border
			if (_tb.Multiline)
			{
				var py = (int)(6 * Ux) + t;
				// The inner box is at least 4 px each way, so a very small frame still keeps a
				// usable box.
				_tb.SetBounds(px, py, Math.Max(4, Width - 2 * px), Math.Max(4, Height - 2 * py));
			}
			else
			{
				var h = _tb.PreferredHeight;
				// A single-line box keeps its preferred height and is centred vertically, but
				// never placed over the top border.
				_tb.SetBounds(px, Math.Max(t, (Height - h) / 2), Math.Max(4, Width - 2 * px), h);
			}
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutInner();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			using (var brushBg = new SolidBrush(Theme.BgPanelDeep))
				g.FillRectangle(brushBg, ClientRectangle);
			using (var pen = new Pen(_tb.Focused ? Theme.Amber : Theme.BorderCol))
				g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
		}
	}
}

namespace TorveFen.Controls
{
	/// <summary>
	/// Borderless dark hover tooltip — a single shared top-most popup for the whole app.
	/// It appears after a short hover delay, and hides on mouse leave, on mouse down, when the
	/// host goes away or the cursor is no longer over it, or after an auto-pop timeout.
	/// Tooltip text can be static or computed on each show.
	/// </summary>
	public static class HelmTip
	{
		private const int ShowDelayMs = 350;   // hover time before the popup shows
		private const int AutoPopMs = 8000;    // popup hides after this long
		const int MaxWidthPx = 460;            // text wraps at this width

		private static TipWindow _tip;
		private static Timer _timer;
		private static Control _hot;
		private static DateTime _enterAt;
		private static DateTime _shownAt;
		private static bool _showing;

		private static readonly Dictionary<Control, Entry> _map = new Dictionary<Control, Entry>();

		private class Entry
		{
			public Func<string> Text;
			public float Px;
		}

		/// <summary>Registers a computed tooltip (text read live on each show).</summary>
		public static void Set(Control c, Func<string> text, float px = 12f)
		{
			if (c == null || text == null) return;
			// Hooks are attached only on the first registration, so calling Set again replaces the
			// text without adding duplicate handlers.
			if (!_map.ContainsKey(c))
			{
				c.MouseEnter += OnEnter;
				c.MouseLeave += OnLeave;
				c.MouseDown += OnDown;
				c.Disposed += OnDisposed;
			}
			_map[c] = new Entry { Text = text, Px = px };
		}

		/// <summary>Registers a static tooltip.</summary>
		public static void Set(Control c, string text, float px = 12f)
			=> Set(c, () => text, px);

		/// <summary>Removes a registered tooltip and its mouse hooks.</summary>
		public static void Clear(Control c)
		{
			// Clear does nothing for an unregistered control. This is what keeps a second Clear
			// from the Disposed handler harmless.
			if (c == null || !_map.Remove(c)) return;
			c.MouseEnter -= OnEnter;
			c.MouseLeave -= OnLeave;
			c.MouseDown -= OnDown;
			c.Disposed -= OnDisposed;
			// If the control being cleared is the hovered one, the popup is hidden so it doesn't
			// show text for a control that no longer has a tooltip.
			if (ReferenceEquals(_hot, c)) HideNow();
		}

		private static void OnEnter(object s, EventArgs e)
		{
			var c = (Control)s;
			// Events can still arrive for a control whose entry was removed. Such a control never
			// becomes the hot control.
			if (!_map.ContainsKey(c)) return;
			_hot = c;
			_enterAt = DateTime.UtcNow;
			EnsureTimer();
			_timer.Start();
		}

		private static void OnLeave(object s, EventArgs e)
		{
			if (ReferenceEquals(s, _hot)) HideNow();
		}

		private static void OnDown(object s, EventArgs e)
		{
			if (ReferenceEquals(s, _hot)) HideNow();
		}

		private static void OnDisposed(object s, EventArgs e)
			=> Clear((Control)s);

		private static void EnsureTimer()
		{
			if (_timer != null) return;
			// Polls host visibility/bounds and tears down or shows the popup based on cursor position.
			_timer = new Timer { Interval = 100 };
			_timer.Tick += OnTick;
		}

		// Hides once the host is gone or the cursor has left it; otherwise shows after the
		// delay and hides again after the auto-pop timeout.
		private static void OnTick(object s, EventArgs e)
		{
			var c = _hot;
			if (c == null || c.IsDisposed || !c.Visible || !_map.ContainsKey(c))
			{
				HideNow();
				return;
			}
			// MouseLeave can be missed when the cursor leaves fast or the host moves, so the tick
			// checks the cursor position itself every 100 ms.
			if (!c.ClientRectangle.Contains(c.PointToClient(Cursor.Position)))
			{
				HideNow();
				return;
			}
			var now = DateTime.UtcNow;
			if (!_showing)
			{
				if ((now - _enterAt).TotalMilliseconds >= ShowDelayMs)
					ShowFor(c);
			}
			else if ((now - _shownAt).TotalMilliseconds >= AutoPopMs)
			{
				HideNow();
			}
		}

		private static void ShowFor(Control c)
		{
			if (!_map.TryGetValue(c, out var entry)) { HideNow(); return; }
			string text;
			// A failing text provider must not break the UI timer; a throw is treated like empty
			// text, and then nothing is shown.
			try { text = entry.Text(); } catch { text = null; }
			if (string.IsNullOrEmpty(text)) { HideNow(); return; }
			if (_tip == null || _tip.IsDisposed) _tip = new TipWindow();
			_tip.SetContent(text, entry.Px);
			var cur = Cursor.Position;
			var bounds = Screen.FromPoint(cur).WorkingArea;
			// The popup sits 14 px right of the cursor and is pulled back left so it ends 4 px
			// inside the working area. Line 648 then keeps it 4 px from the left and top edges.
			var x = Math.Min(cur.X + 14, bounds.Right - _tip.Width - 4);
			var y = cur.Y + 20;
			// If there is no room below the cursor, the popup flips to just above it.
			if (y + _tip.Height > bounds.Bottom - 4) y = cur.Y - _tip.Height - 8;
			_tip.Location = new Point(Math.Max(bounds.Left + 4, x), Math.Max(bounds.Top + 4, y));
			if (!_tip.Visible) _tip.ShowNoActivate();
			_shownAt = DateTime.UtcNow;
			_showing = true;
		}

		private static void HideNow()
		{
			_showing = false;
			// Clearing the hot control and stopping the timer means the next show needs a fresh
			// MouseEnter and its full delay again.
			_hot = null;
			_timer?.Stop();
			if (_tip != null && !_tip.IsDisposed && _tip.Visible) _tip.Hide();
		}

		// ---- Test seam ----

		/// <summary>Test seam: shows the popup for <paramref name="c"/> immediately (bypasses the delay).</summary>
		public static void DebugShowNow(Control c)
		{
			_hot = c;
			ShowFor(c);
		}

		/// <summary>Test seam: hides the popup immediately.</summary>
		public static void DebugHide() => HideNow();

		/// <summary>Test seam: true when the shared popup is currently visible.</summary>
		public static bool DebugVisible => _tip != null && !_tip.IsDisposed && _tip.Visible;

		/// <summary>Test seam: text shown in the shared popup, or null when none.</summary>
		public static string DebugText => _tip != null && !_tip.IsDisposed ? _tip.TextContent : null;

		/// <summary>Test seam: true when a control has a registered tooltip.</summary>
		public static bool DebugHas(Control c) => _map.ContainsKey(c);

		/// <summary>Test seam: number of registered tooltips.</summary>
		public static int DebugCount => _map.Count;

		// ---- The single shared popup (one HWND for the whole app) ----

		private sealed class TipWindow : Form
		{
			[DllImport("user32.dll")]
			private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);

			[DllImport("user32.dll", EntryPoint = "ShowWindow")]
			private static extern bool ShowWindowNative(IntPtr h, int cmd);

			private string _text = "";
			private float _px = 12f;

			public string TextContent => _text;

			public TipWindow()
			{
				FormBorderStyle = FormBorderStyle.None;
				StartPosition = FormStartPosition.Manual;
				ShowInTaskbar = false;
				TopMost = true;
				BackColor = Theme.BgControl;
				SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
					ControlStyles.OptimizedDoubleBuffer, true);
			}

			/// <summary>The popup never takes focus from the owner.</summary>
			protected override bool ShowWithoutActivation => true;

			/// <summary>
			/// Extended style: WS_EX_NOACTIVATE (owner stays foreground), WS_EX_LAYERED,
			/// WS_EX_TRANSPARENT (hit-test pass-through so the popup never eats the hover
			/// check) and WS_EX_TOOLWINDOW (no taskbar button).
			/// </summary>
			protected override CreateParams CreateParams
			{
				get
				{
					var cp = base.CreateParams;
					// Four extended styles: no activation, layered, click-through and tool window.
					// The click-through flag keeps the popup from taking the cursor, so the hover
					// check can still find the host under it.
					cp.ExStyle |= 0x08000000 | 0x00080000 | 0x00000020 | 0x00000080;
					return cp;
				}
			}

			protected override void OnHandleCreated(EventArgs e)
			{
				base.OnHandleCreated(e);
				// Layered window at full opacity.
				SetLayeredWindowAttributes(Handle, 0, 255, 0x00000002); // LWA_ALPHA
			}

			public void ShowNoActivate()
			{
				// Showing the handle with SW_SHOWNA before setting Visible keeps the popup from
				// taking activation away from the form under the cursor.
				NativeShow(Handle);
				Visible = true;
			}

			private static void NativeShow(IntPtr h) => ShowWindowNative(h, 8); // SW_SHOWNA

			public void SetContent(string text, float px)
			{
				_text = text;
				_px = px;
				Size size;
				using (var g = CreateGraphics())
				using (var f = Theme.BarlowPx(px, 500))
				{
					Tx.Prep(g);
					var m = g.MeasureString(text, f, MaxWidthPx);
					size = new Size((int)Math.Ceiling(m.Width), (int)Math.Ceiling(m.Height));
				}
				// Padding around the measured text.
				ClientSize = new Size(size.Width + 18, size.Height + 12);
				Invalidate();
			}

			protected override void OnPaint(PaintEventArgs e)
			{
				var g = e.Graphics;
				g.Clear(Theme.BgControl);
				using (var pen = new Pen(Theme.BorderCol2))
					g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
				Tx.Prep(g);
				using (var f = Theme.BarlowPx(_px, 500))
				using (var b = new SolidBrush(Theme.TextPrimary))
					g.DrawString(_text, f, b, new RectangleF(9, 6, MaxWidthPx, Height - 10));
			}
		}
	}
}
