/*
 * Draws the setup wizard's step list and builds its flat buttons and labels. PaintSteps marks the
 * current step by finding `page` in `Order()` and reading titles from `Titles()`, so both lists
 * must line up by index.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Windows.Forms;

internal partial class SetupForm : Form
{
    private void PaintSteps(Object s, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        String[] titles = Titles();
        // If `page` is not in `Order()`, `cur` is -1, so every step is drawn as upcoming.
        Int32 cur = Array.IndexOf(Order(), page);
        using (Font num = UiFonts.Body(10.5f, FontStyle.Bold)) using (Font lab = UiFonts.Body(10.5f, FontStyle.Regular))
        using (SolidBrush yb = new SolidBrush(Yellow)) using (SolidBrush sb = new SolidBrush(Field))
        using (Pen done = new Pen(Yellow, 2f)) using (Pen todo = new Pen(Line, 2f))
        {
            for (Int32 i = 0; i < titles.Length; i++)
            {
                // Rows are 58 pixels apart, so the third step (i = 2) has its dot at y = 146.
                Int32 y = 30 + i * 58;
                Rectangle dot = new Rectangle(24, y, 30, 30);
                if (i == cur) g.FillEllipse(yb, dot);
                else { g.FillEllipse(sb, dot); g.DrawEllipse(i < cur ? done : todo, dot); }
                TextRenderer.DrawText(g, (i + 1).ToString(CultureInfo.InvariantCulture), num, dot,
                    i == cur ? Background : i < cur ? Yellow : Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The title box starts 4 pixels above the dot and is 38 tall, so its text centres
                // on the 30-pixel dot.
                TextRenderer.DrawText(g, titles[i], lab, new Rectangle(64, y - 4, side.Width - 70, 38),
                    i == cur ? InkColor : Muted, TextFormatFlags.VerticalCenter);
            }
        }
    }

    /// <summary>Quiet, modern button: monochrome default, one warm accent.</summary>
    private Button Btn(String t, Boolean primary)
    {
        Button b = new Button { Text = t, Width = 116, Height = 38, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, Font = UiFonts.Body(10f, FontStyle.Bold) };
        b.BackColor = primary ? Yellow : Field;
        b.ForeColor = primary ? Background : InkColor;
        // Primary buttons have no border; the others get a one-pixel Line border.
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Line;
        b.FlatAppearance.MouseOverBackColor = primary ? YellowHi : Line;
        b.FlatAppearance.MouseDownBackColor = primary ? Color.FromArgb(230, 176, 40) : Side;
        return b;
    }

    private Label CreateLabel(Panel p, String t, Int32 x, Int32 y, Int32 w)
    {
        Label l = new Label { Text = t, Left = x, Top = y, AutoSize = w == 0 };
        if (w > 0) { l.Width = w; l.Height = TextRenderer.MeasureText(t + " ", Font, new Size(w, 0), TextFormatFlags.WordBreak).Height + 4; }
        p.Controls.Add(l);
        // With a width given, capping the width and turning AutoSize on makes the text wrap and
        // grow downward instead of widening.
        if (w > 0) { l.MaximumSize = new Size(w, 0); l.AutoSize = true; }
        return l;
    }
}
