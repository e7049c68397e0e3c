/*
 * Declares two plain data holders, a manifest of version, hash, size and URL fields with an array
 * of patches, and two owner-drawn WinForms controls. The progress bar repaints itself from its own
 * 100 ms timer, so marquee motion needs no outside calls. The button paints a crop of a shared
 * image and tints it by state, and Shape can limit it to a polygon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

class Patch {
    public string from { get; set; }
    public string to { get; set; }
    public string url { get; set; }
    public string sha { get; set; }
    public long size { get; set; }
}
class Manifest {
    public string version { get; set; }
    public string baseUrl { get; set; }
    public string baseDirect { get; set; }
    public string baseZipSha { get; set; }
    public long baseZipSize { get; set; }
    public string basePckSha { get; set; }
    public string targetPckSha { get; set; }
    public long targetPckSize { get; set; }
    public string exeSha { get; set; }
    public string dllSha { get; set; }
    public string exeUrl { get; set; }
    public string dllUrl { get; set; }
    public Patch[] patches { get; set; }
}

// A bar with a cyan gradient fill that moves smoothly, indeterminate when Style is Marquee.
class ArtProgress : ProgressBar {
    private Timer timer = new Timer();
    private int phase;
    public ArtProgress() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        timer.Interval = 100;
        // Phase grows 12 px per tick and wraps at the control width; Math.Max keeps a zero width
        // from causing modulo by zero.
        timer.Tick += delegate { phase = (phase + 12) % Math.Max(1, Width); Invalidate(); };
        timer.Start();
    }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        g.Clear(Color.FromArgb(8, 20, 30));
        using (Pen border = new Pen(Color.FromArgb(80, 207, 232), 2f)) g.DrawRectangle(border, 1, 1, Width - 3, Height - 3);
        int inner = Math.Max(0, Width - 4);
        if (inner == 0) return;
        // Marquee draws a block of at most 100 px; otherwise fill is proportional, e.g. Minimum 0,
        // Maximum 100, Value 25, inner 196 gives 49 px, and Math.Max stops division by zero when
        // Minimum equals Maximum.
        int fill = Style == ProgressBarStyle.Marquee ? Math.Min(100, inner) : Math.Max(0, (int)((Value - Minimum) / (double)Math.Max(1, Maximum - Minimum) * inner));
        // Offset is clamped so the block stays inside; with inner 196 and fill 100 it stops at 96
        // and rests there until phase wraps.
        int offset = Style == ProgressBarStyle.Marquee ? Math.Min(phase, Math.Max(0, inner - fill)) : 0;
        if (fill > 0) using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(2 + offset, 2, fill, Math.Max(1, Height - 4)), Color.FromArgb(0, 115, 161), Color.FromArgb(58, 238, 251), 0f)) g.FillRectangle(brush, 2 + offset, 2, fill, Height - 4);
    }
    protected override void Dispose(bool disposing) {
        // The timer is released only on the disposing path, stopping further ticks and repaints.
        if (disposing) timer.Dispose();
        base.Dispose(disposing);
    }
}

// A button drawn from a crop of the art, with real hover, pressed and disabled states. The
// polygon shape is applied separately with Shape().
class ImageAction : Button {
    public Image Art;
    public Rectangle Crop;
    public bool UseArt;
    public Color Accent;
    private bool hover, pressed;
    public ImageAction() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        MouseEnter += delegate { hover = true; Invalidate(); };
        MouseLeave += delegate { hover = false; pressed = false; Invalidate(); };
        MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; Invalidate(); } };
        MouseUp += delegate { pressed = false; Invalidate(); };
        EnabledChanged += delegate { Invalidate(); };
    }
    /// <summary>
    /// Background erasing is skipped because OnPaint covers the area with the art.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) { }
    /// <summary>
    /// The region clips both painting and mouse hits to the polygon, replacing any earlier region.
    /// </summary>
    public void Shape(Point[] pts) { using (GraphicsPath p = new GraphicsPath()) { p.AddPolygon(pts); Region = new Region(p); } }
    protected override void OnPaint(PaintEventArgs e) {
        Graphics g = e.Graphics;
        if (Art == null) return;
        // Drawing at the negated crop origin puts the crop's top-left corner at client point
        // (0,0).
        g.DrawImageUnscaled(Art, -Crop.X, -Crop.Y);
        // Disabled outranks pressed, which outranks hover; the first two get a dark tint, hover a
        // faint white one.
        int overlay = !Enabled ? 70 : pressed ? 55 : hover ? 23 : 0;
        if (overlay > 0) using (SolidBrush brush = new SolidBrush(!Enabled || pressed ? Color.FromArgb(overlay, 5, 10, 15) : Color.FromArgb(overlay, 255, 255, 255))) g.FillRectangle(brush, ClientRectangle);
    }
}
