// Stands in for FormsPlot of the ScottPlot.WinForms package, which is not served for net48 here.
// A plain control: Refresh() (and a resize) has ScottPlot render its Plot onto a bitmap the size of
// the control, which paint draws; the Plot's last render (used by Plot.GetCoordinates) so matches
// what is on screen. Mouse input goes to ScottPlot's UserInputProcessor, as in the package (left drag
// pans, right drag zooms, the wheel zooms, middle click autoscales); there is no context menu.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using ScottPlot.Interactivity;
using ScottPlot.Interactivity.UserActions;
using SkiaSharp;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;

namespace ScottPlot.WinForms;

public class FormsPlot : Control, IPlotControl
{
    private Bitmap? _bitmap;

    public Plot Plot { get; private set; } = new();

    public FormsPlot()
    {
        // The whole surface is painted from the bitmap, so no background erase (no flicker).
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
    }

    // IPlotControl, for the UserInputProcessor
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;
    public float DisplayScale { get; set; } = 1;
    public float DetectDisplayScale() => 1;
    public void ShowContextMenu(Pixel position) { }
    public void SetCursor(ScottPlot.Cursor cursor) { }
    public void Reset() => Reset(new Plot());
    public void Reset(Plot plot)
    {
        Plot old = Plot;
        Plot = plot;
        Multiplot.Reset(plot);
        old.Dispose();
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
        UserInputProcessor.Process(new MouseMove(new Pixel(e.X, e.Y)));
        base.OnMouseMove(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus(); // the wheel goes to the focused control
        var p = new Pixel(e.X, e.Y);
        if (e.Button == MouseButtons.Left) UserInputProcessor.Process(new LeftMouseDown(p));
        else if (e.Button == MouseButtons.Right) UserInputProcessor.Process(new RightMouseDown(p));
        else if (e.Button == MouseButtons.Middle) UserInputProcessor.Process(new MiddleMouseDown(p));
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        var p = new Pixel(e.X, e.Y);
        if (e.Button == MouseButtons.Left) UserInputProcessor.Process(new LeftMouseUp(p));
        else if (e.Button == MouseButtons.Right) UserInputProcessor.Process(new RightMouseUp(p));
        else if (e.Button == MouseButtons.Middle) UserInputProcessor.Process(new MiddleMouseUp(p));
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        var p = new Pixel(e.X, e.Y);
        UserInputProcessor.Process(e.Delta > 0 ? new MouseWheelUp(p) : new MouseWheelDown(p));
        base.OnMouseWheel(e);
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
            Multiplot.Render(surface.Canvas, new PixelRect(new PixelSize(width, height)));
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
