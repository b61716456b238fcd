// Stands in for FormsPlot of the ScottPlot.WinForms package, which is not served for net48 here.
// A plain control: Refresh() (and a resize) has ScottPlot render its Plot onto a bitmap the size of
// the control, which paint draws; the Plot's last render (used by Plot.GetCoordinates) so matches
// what is on screen.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using SkiaSharp;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace ScottPlot.WinForms;

public class FormsPlot : Control
{
    private Bitmap? _bitmap;

    public Plot Plot { get; } = new();

    public FormsPlot()
    {
        // The whole surface is painted from the bitmap, so no background erase (no flicker).
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Renders the Plot again and repaints, as the package's FormsPlot does.</summary>
    public override void Refresh()
    {
        RenderPlot();
        base.Refresh();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_bitmap?.Size != ClientSize) RenderPlot();
        if (_bitmap != null) e.Graphics.DrawImageUnscaled(_bitmap, 0, 0);
        base.OnPaint(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The pointer can arrive before the first paint; handlers read Plot.GetCoordinates,
        // which needs a render at the current size.
        if (_bitmap?.Size != ClientSize) RenderPlot();
        base.OnMouseMove(e);
    }

    private void RenderPlot()
    {
        int width = ClientSize.Width, height = ClientSize.Height;
        if (width <= 0 || height <= 0) return;
        if (_bitmap?.Size != ClientSize)
        {
            _bitmap?.Dispose();
            _bitmap = new Bitmap(width, height, GdiPixelFormat.Format32bppPArgb);
        }

        // Skia draws straight into the bitmap's pixels (BGRA, premultiplied, as GDI+ keeps them).
        var data = _bitmap!.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly, GdiPixelFormat.Format32bppPArgb);
        try
        {
            var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info, data.Scan0, data.Stride);
            Plot.Render(surface.Canvas, width, height);
        }
        finally
        {
            _bitmap.UnlockBits(data);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _bitmap?.Dispose();
            Plot.Dispose();
        }
        base.Dispose(disposing);
    }
}
