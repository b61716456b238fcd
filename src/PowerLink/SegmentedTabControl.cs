using System.Drawing.Drawing2D;

namespace UpsMonitor.PowerLink;

/// <summary>
/// Segmented pill bar: equal-width segments over a light grey track, the selected one drawn as a
/// white raised pill. Clicking a segment selects it and raises <see cref="SelectedIndexChanged"/>.
/// </summary>
public class SegmentedTabControl : Control
{
    private static readonly Color ColorTrack = Color.FromArgb(232, 232, 236);
    private static readonly Color ColorTextSelected = Color.FromArgb(28, 28, 30);
    private static readonly Color ColorTextIdle = Color.FromArgb(99, 99, 102);

    private readonly string[] _tabs;
    private int _selectedIndex;
    private float _zoomScale = 1f;

    public event EventHandler? SelectedIndexChanged;

    public SegmentedTabControl(params string[] tabs)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        _tabs = tabs;
        BackColor = Color.FromArgb(245, 245, 247);
        Cursor = Cursors.Hand;
    }

    public float ZoomScale
    {
        get => _zoomScale;
        set { _zoomScale = value; Invalidate(); }
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Unchanged and out-of-range values are dropped silently. The event therefore fires
            // only on a real change, and a control with no tabs never changes selection.
            if (value == _selectedIndex || value < 0 || value >= _tabs.Length) return;
            _selectedIndex = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // The Width check avoids a division by zero. Integer division floors: width 300 with 3
        // tabs and X=150 gives 150*3/300 = 1. The clamp keeps an X outside the control on the
        // first or last tab.
        if (_tabs.Length > 0 && Width > 0)
            SelectedIndex = Math.Min(_tabs.Length - 1, Math.Max(0, e.X * _tabs.Length / Width));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Half a pixel in and one pixel smaller, so the anti-aliased edge of the track stays
        // inside the control.
        var track = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
        using (var trackBrush = new SolidBrush(ColorTrack))
            UiKit.FillRoundedRect(g, trackBrush, track, track.Height / 2f);
        // The track is still drawn when there are no tabs.
        if (_tabs.Length == 0) return;

        // 選中的那一段內縮一點,畫成白色小膠囊,底下加一層淡陰影。
        float inset = Math.Max(2f, Height / 12f);
        float segWidth = track.Width / _tabs.Length;
        // Only ZoomScale scales the fonts, and its setter invalidates so the new size is drawn.
        using var font = new Font("Segoe UI", 10f * _zoomScale);
        using var boldFont = new Font("Segoe UI", 10f * _zoomScale, FontStyle.Bold);
        // 放不下的標籤(如西班牙文)折成兩行,不截斷。
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        for (int i = 0; i < _tabs.Length; i++)
        {
            var seg = new RectangleF(track.X + i * segWidth, track.Y, segWidth, track.Height);
            bool selected = i == _selectedIndex;
            if (selected)
            {
                var pill = RectangleF.Inflate(seg, -inset, -inset);
                using var shadow = new SolidBrush(Color.FromArgb(20, 0, 0, 0));
                // The shadow is the pill moved down 1 px and is drawn first. Only its lower edge
                // shows under the white pill.
                UiKit.FillRoundedRect(g, shadow, new RectangleF(pill.X, pill.Y + 1f, pill.Width, pill.Height), pill.Height / 2f);
                using var white = new SolidBrush(Color.White);
                UiKit.FillRoundedRect(g, white, pill, pill.Height / 2f);
            }
            using var brush = new SolidBrush(selected ? ColorTextSelected : ColorTextIdle);
            g.DrawString(_tabs[i], selected ? boldFont : font, brush, seg, format);
        }
    }
}
