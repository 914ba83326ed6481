/*
 * Shared styling helpers plus two custom-painted panels. ModernUI sets a form's title, background,
 * font, position and icon, and builds bordered white cards and flat navy buttons from its palette.
 * RoundedPanel and GradientPanel take over background painting; each turns on UserPaint, double
 * buffering and ResizeRedraw, so the shape is repainted at every size.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZenmeDex
{
    /// <summary>
    /// Colours, fonts and parts for the simple forms, in the palette the pages use (PageBase).
    /// </summary>
    public static class ModernUI
    {
        public static readonly Color Bg = Color.FromArgb(238, 245, 252), Navy = Color.FromArgb(15, 37, 76), Slate = Color.FromArgb(72, 91, 81), Sky = Color.FromArgb(14, 165, 233), Border = Color.FromArgb(205, 220, 235);

        public static void Apply(Form form, string title)
        {
            form.Text = title;
            form.BackColor = Bg;
            form.Font = new Font("Segoe UI", 10);
            form.StartPosition = FormStartPosition.CenterParent;
            AppIcon.Apply(form);
        }

        /// <summary>
        /// TitleFont and BoldFont return the same bold Segoe UI face; each call creates a new Font.
        /// </summary>
        public static Font TitleFont(float size) => new Font("Segoe UI", size, FontStyle.Bold);
        public static Font BoldFont(float size) => new Font("Segoe UI", size, FontStyle.Bold);

        public static Panel CardPanel(int padding)
        {
            var p = new Panel { BackColor = Color.White, Padding = new Padding(padding), Margin = new Padding(4) };
            // The border is drawn on every paint along the edges of the client rectangle, in the
            // Border colour.
            p.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, p.ClientRectangle, Border, ButtonBorderStyle.Solid);
            return p;
        }

        public static Button Button(string text)
        {
            var b = new Button { Text = text, BackColor = Navy, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = BoldFont(10), Cursor = Cursors.Hand, Height = 42 };
            // With FlatStyle.Flat, a zero border size leaves only the fill colour visible.
            b.FlatAppearance.BorderSize = 0;
            return b;
        }
    }

    /// <summary>A panel that paints its BackColor with rounded corners of Radius.</summary>
    public class RoundedPanel : Panel
    {
        public int Radius { get; set; } = 12;

        public RoundedPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The parent colour is painted behind the corners only when it is fully opaque;
            // otherwise the corners are left as they are.
            var parentColor = Parent?.BackColor ?? Color.Transparent;
            if (parentColor.A == 255) e.Graphics.Clear(parentColor);
            // The corner diameter is twice Radius, but never more than the shorter side and never
            // less than 1. Radius 12 on a 200x40 panel gives 24; on a 30x16 panel it gives 16.
            int d = System.Math.Max(1, System.Math.Min(Radius * 2, System.Math.Min(Width, Height)));
            using var path = new GraphicsPath();
            path.AddArc(0, 0, d, d, 180, 90);
            // The -1 keeps the right and bottom arcs inside the last pixel column and row.
            path.AddArc(Width - d - 1, 0, d, d, 270, 90);
            path.AddArc(Width - d - 1, Height - d - 1, d, d, 0, 90);
            path.AddArc(0, Height - d - 1, d, d, 90, 90);
            path.CloseFigure();
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(BackColor);
            e.Graphics.FillPath(brush, path);
        }
    }

    /// <summary>A panel that paints a vertical gradient from Color1 to Color2.</summary>
    public class GradientPanel : Panel
    {
        public Color Color1 { get; set; } = Color.White;
        public Color Color2 { get; set; } = Color.White;

        public GradientPanel()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // A zero-size rectangle cannot build a LinearGradientBrush, so painting stops early.
            if (Width <= 0 || Height <= 0) return;
            using var brush = new LinearGradientBrush(ClientRectangle, Color1, Color2, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(brush, ClientRectangle);
        }
    }
}
