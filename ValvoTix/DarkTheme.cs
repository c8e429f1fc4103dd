/*
 * Supplies the shared dark palette, fonts and a rounded-rectangle path builder, and a button that
 * paints itself with them. DarkTheme is static: its colors are built once from 0xRRGGBB integers,
 * and its fonts are single shared instances handed to controls. FlatButton records hover and press
 * from mouse events and invalidates on each change. OnPaint then redraws the whole face from that
 * state plus Enabled, Focused and Primary.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ValvoTix
{
    internal static class DarkTheme
    {
        /// <summary>
        /// Splits a 0xRRGGBB integer into its three bytes at full opacity; for example 0x123456
        /// gives R 0x12, G 0x34, B 0x56. The masks ignore any bits above the low 24.
        /// </summary>
        internal static Color FromHex(int rgb)
        {
            return Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        /// <summary>
        /// Keeps the RGB channels and replaces only alpha. Alpha must be 0 to 255, or
        /// Color.FromArgb throws.
        /// </summary>
        internal static Color WithAlpha(Color color, int alpha)
        {
            return Color.FromArgb(alpha, color.R, color.G, color.B);
        }

        /// <summary>
        /// Builds a closed path with four quarter-circle corners, and the caller disposes it. The
        /// corner diameter d is twice the radius, clamped to the shorter side: bounds of 100 by 30
        /// with radius 6 give d = 12, while radius 20 gives d = 30, so the short sides become full
        /// semicircles.
        /// </summary>
        internal static GraphicsPath RoundedRect(RectangleF bounds, float radius)
        {
            GraphicsPath path = new GraphicsPath();
            float d = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
            // A zero or negative radius, or empty bounds, leave d at zero or below, so the shape
            // falls back to a plain rectangle instead of degenerate arcs.
            if (d <= 0f)
            {
                path.AddRectangle(bounds);
                return path;
            }
            // Corners are added clockwise from the top-left one (180 to 270 degrees), so
            // consecutive arcs join with straight edges, and CloseFigure adds the final left edge.
            path.AddArc(bounds.X, bounds.Y, d, d, 180f, 90f);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270f, 90f);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        internal static readonly Color Background = FromHex(0x1B1B1F);
        internal static readonly Color Surface = FromHex(0x24242A);
        internal static readonly Color Border = FromHex(0x33333B);
        internal static readonly Color RowHover = FromHex(0x2C2C34);
        internal static readonly Color RowSelected = FromHex(0x3A2A2C);
        internal static readonly Color Text = FromHex(0xE8E8EC);
        internal static readonly Color TextSecondary = FromHex(0x9A9AA5);
        internal static readonly Color TextOnAccent = FromHex(0x1B1B1F);
        internal static readonly Color Accent = FromHex(0xDF8285);
        internal static readonly Color AccentHover = FromHex(0xE89497);
        internal static readonly Color AccentPressed = FromHex(0xC96E71);
        internal static readonly Color Online = FromHex(0x22C55E);
        internal static readonly Color Offline = FromHex(0xE5484D);
        internal static readonly Color SkeletonBar = FromHex(0x2A2A31);
        internal static readonly Color SkeletonShine = FromHex(0x3A3A44);

        internal static readonly Font Body = new Font("Segoe UI", 9.75f, FontStyle.Regular);
        internal static readonly Font BodySmall = new Font("Segoe UI", 8.25f, FontStyle.Regular);
        internal static readonly Font Header = new Font("Segoe UI", 8.25f, FontStyle.Bold);
        internal static readonly Font Title = new Font("Segoe UI Semibold", 13f, FontStyle.Regular);
        internal static readonly Font Mono = new Font("Consolas", 9.5f, FontStyle.Regular);
    }

    /// <summary>
    /// Owner-drawn button whose hover and press flags are set by mouse events and read only in
    /// OnPaint. Primary selects the accent-filled style instead of the surface style.
    /// </summary>
    internal sealed class FlatButton : Button
    {
        private bool _hover;
        private bool _pressed;

        internal bool Primary { get; set; }

        internal FlatButton()
        {
            // UserPaint with double buffering hands all drawing to OnPaint without flicker, and
            // ResizeRedraw repaints the whole face when the size changes.
            SetStyle(
                ControlStyles.UserPaint |
                ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = DarkTheme.Body;
            Cursor = Cursors.Hand;
            Size = new Size(110, 34);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = false;
            // Pressed is cleared on leave as well, so dragging off the button with the mouse held
            // does not leave it drawn pressed.
            _pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's color makes the pixels outside the rounded corners match
            // the container; without a parent the theme background is used.
            Color parentBack = Parent != null ? Parent.BackColor : DarkTheme.Background;
            g.Clear(parentBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color fill;
            Color border;
            Color textColor;

            if (Primary)
            {
                // State priority is disabled, then pressed, then hover, then rest. A disabled
                // primary keeps the accent hue at alpha 90 of 255.
                fill = !Enabled
                    ? DarkTheme.WithAlpha(DarkTheme.Accent, 90)
                    : (_pressed ? DarkTheme.AccentPressed
                    : (_hover ? DarkTheme.AccentHover : DarkTheme.Accent));
                border = fill;
                textColor = Enabled ? DarkTheme.TextOnAccent : DarkTheme.WithAlpha(DarkTheme.TextOnAccent, 160);
            }
            else
            {
                fill = _pressed ? DarkTheme.Border
                    : (_hover ? DarkTheme.RowHover : DarkTheme.Surface);
                border = (Focused || _hover) ? DarkTheme.TextSecondary : DarkTheme.Border;
                textColor = Enabled ? DarkTheme.Text : DarkTheme.TextSecondary;
            }

            // Insetting by half a pixel puts the one-pixel pen on pixel centers, so the border
            // stays crisp and inside the client area.
            RectangleF rf = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            using (GraphicsPath path = DarkTheme.RoundedRect(rf, 6f))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(border))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }

            // The inner focus ring is drawn only for primary buttons, two pixels inside the
            // border, and only while Windows is showing keyboard focus cues.
            if (Primary && Focused && ShowFocusCues)
            {
                RectangleF r2 = new RectangleF(2.5f, 2.5f, Width - 5.5f, Height - 5.5f);
                using (GraphicsPath path = DarkTheme.RoundedRect(r2, 5f))
                using (Pen pen = new Pen(DarkTheme.WithAlpha(DarkTheme.TextOnAccent, 120)))
                {
                    g.DrawPath(pen, path);
                }
            }

            TextRenderer.DrawText(g, Text, Font, ClientRectangle, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
