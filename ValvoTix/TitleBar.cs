/*
 * Draws the caption that MainForm removes from the window frame: a menu button on the left, the
 * application name with the current address, and minimise, maximise and close buttons on the
 * right. Dragging the empty part moves the window and a double click maximises or restores it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValvoTix
{
    internal sealed class TitleBar : Control
    {
        /// <summary>
        /// Hit-testing and drawing share these sizes: a 46-pixel menu slot at the left and three
        /// 46-pixel slots at the right edge of the 32-pixel bar.
        /// </summary>
        private const int BarHeight = 32;
        private const int ButtonWidth = 46;

        /// <summary>
        /// The window this bar moves, minimises, maximises and closes. Its state and activation
        /// also decide the glyphs and the text colour.
        /// </summary>
        private readonly Form _form;
        private string _appName = "";
        private string _address = "";
        /// <summary>
        /// _dragStart is the press point in bar coordinates. _dragging is set only by a left press
        /// in the drag zone of a normal window, and any release clears it.
        /// </summary>
        private Point _dragStart;
        private bool _dragging;
        /// <summary>
        /// Uses ButtonAt's numbering. It is kept so that a mouse move repaints only when the
        /// highlighted slot changes.
        /// </summary>
        private int _hoverButton = -1;

        /// <summary>Se pulsa el botón de menú de la izquierda.</summary>
        internal event EventHandler MenuClick;

        internal TitleBar(Form form)
        {
            _form = form;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Top;
            Height = BarHeight;
            BackColor = DarkTheme.Background;
        }

        internal string AppName
        {
            get { return _appName; }
            // Null is stored as "" so OnPaint can read Length.
            set { _appName = value ?? ""; Invalidate(); }
        }

        internal string Address
        {
            get { return _address; }
            set { _address = value ?? ""; Invalidate(); }
        }

        // 0 = menú, 1 = minimizar, 2 = maximizar/restaurar, 3 = cerrar, -1 = zona de arrastre.
        private int ButtonAt(Point p)
        {
            if (p.X < ButtonWidth) return 0;
            // Slots are counted from the right edge. With Width 800, x 780 gives 20/46 = 0, the
            // close button 3. x 740 gives 60/46 = 1, maximise. x 700 gives 2, minimise. x 600
            // gives 4, the drag zone.
            int fromRight = (Width - p.X) / ButtonWidth;
            return fromRight < 3 ? 3 - fromRight : -1;
        }

        private Rectangle ButtonBounds(int button)
        {
            // The reverse of ButtonAt. With Width 800, button 1 starts at 662, button 2 at 708 and
            // button 3 at 754.
            return button == 0
                ? new Rectangle(0, 0, ButtonWidth, Height)
                : new Rectangle(Width - (4 - button) * ButtonWidth, 0, ButtonWidth, Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A maximised or minimised window is never dragged from the bar.
            if (e.Button == MouseButtons.Left && ButtonAt(e.Location) < 0 && _form.WindowState == FormWindowState.Normal)
            {
                _dragging = true;
                _dragStart = e.Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragging)
            {
                // The form moves with the pointer, so the pointer stays near _dragStart within the
                // bar and each move adds only the offset since the last one.
                _form.Location = new Point(_form.Left + e.X - _dragStart.X, _form.Top + e.Y - _dragStart.Y);
            }
            int hover = ButtonAt(e.Location);
            if (hover != _hoverButton)
            {
                _hoverButton = hover;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverButton = -1;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
            // Buttons act when the left button is released, using the slot under the pointer at
            // that moment.
            if (e.Button != MouseButtons.Left) return;
            switch (ButtonAt(e.Location))
            {
                case 0:
                    if (MenuClick != null) MenuClick(this, EventArgs.Empty);
                    break;
                case 1:
                    _form.WindowState = FormWindowState.Minimized;
                    break;
                case 2:
                    ToggleMaximized();
                    break;
                case 3:
                    _form.Close();
                    break;
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Only the drag zone toggles on a double click, so fast clicks on a button do not
            // maximise.
            if (ButtonAt(e.Location) < 0) ToggleMaximized();
        }

        private void ToggleMaximized()
        {
            _form.WindowState = _form.WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Caption text is dimmed while another window is active.
            bool active = Form.ActiveForm == _form;
            Color text = active ? DarkTheme.Text : DarkTheme.TextSecondary;

            if (_hoverButton >= 0)
            {
                using (SolidBrush hover = new SolidBrush(_hoverButton == 3 ? DarkTheme.Offline : DarkTheme.RowHover))
                {
                    g.FillRectangle(hover, ButtonBounds(_hoverButton));
                }
            }

            // Glyph order matches ButtonAt's numbering, so glyph i is drawn in ButtonBounds(i).
            // The maximise glyph follows the current window state.
            string[] glyphs = { "\u2261", "\u2013", _form.WindowState == FormWindowState.Maximized ? "\u2750" : "\u25A1", "\u2715" };
            using (SolidBrush brush = new SolidBrush(text))
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                for (int i = 0; i < glyphs.Length; i++)
                {
                    g.DrawString(glyphs[i], DarkTheme.Body, brush, ButtonBounds(i), center);
                }

                string caption = _address.Length == 0 ? _appName : _appName + "  \u00B7  " + _address;
                // The caption starts 4 pixels after the menu slot, and its width, Width minus 238,
                // is clamped at 0. With Width 800 it is 562, and longer text ends in an ellipsis
                // without wrapping.
                RectangleF captionBounds = new RectangleF(ButtonWidth + 4, 0, Math.Max(0, Width - 5 * ButtonWidth - 8), Height);
                using (StringFormat left = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                {
                    g.DrawString(caption, DarkTheme.Body, brush, captionBounds, left);
                }
            }
            using (Pen border = new Pen(DarkTheme.Border))
            {
                g.DrawLine(border, 0, Height - 1, Width, Height - 1);
            }
        }
    }
}
