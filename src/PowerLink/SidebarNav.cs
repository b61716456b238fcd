using System.Drawing.Drawing2D;

namespace UpsMonitor.PowerLink;

/// <summary>
/// Left navigation list: one row per top-level page (optional icon + text), the selected row
/// drawn as a tinted rounded pill. Clicking a row selects it and raises <see cref="ItemSelected"/>
/// with the row's key. Sizes are design pixels times DPI / 96 times <see cref="ZoomScale"/>.
/// </summary>
public class SidebarNav : Control
{
    /// <summary>
    /// These are design pixels. Every use multiplies them by the scale s.
    /// </summary>
    private const float ItemHeight = 44f, TopPadding = 12f, SideInset = 10f, IconSize = 20f;
    private static readonly Color ColorSelectedBg = Color.FromArgb(232, 241, 250);  // 品牌藍的淡色底
    private static readonly Color ColorSelectedText = Color.FromArgb(41, 121, 191);
    private static readonly Color ColorText = Color.FromArgb(28, 28, 30);

    private readonly List<(string Key, string Text, Image? Image)> _items = new();
    private string? _selectedKey;
    private float _zoomScale = 1f;

    public event Action<string>? ItemSelected;

    public float ZoomScale
    {
        get => _zoomScale;
        set { _zoomScale = value; Invalidate(); }
    }

    public SidebarNav()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.White;
        Cursor = Cursors.Hand;
    }

    public void AddTopLevelItem(string key, string text, Image? image)
    {
        _items.Add((key, text, image));
        Invalidate();
    }

    /// <summary>Marks the row as selected without raising <see cref="ItemSelected"/>.</summary>
    public void SetSelected(string key)
    {
        _selectedKey = key;
        Invalidate();
    }

    /// <summary>
    /// Hit testing must use the same scale formula as OnPaint, or clicks would land on the wrong
    /// row.
    /// </summary>
    private float PixelScale()
    {
        using var g = CreateGraphics();
        return g.DpiX / 96f * _zoomScale;
    }

    /// <summary>
    /// Example: at 144 DPI and zoom 1, s = 1.5. Row 2 starts at (12 + 2*44)*1.5 = 150 and is 60
    /// high. The 4 design-pixel gap between rows belongs to no row.
    /// </summary>
    private RectangleF ItemRect(int index, float s) =>
        new(SideInset * s, (TopPadding + index * ItemHeight) * s, Width - 2 * SideInset * s, (ItemHeight - 4f) * s);

    /// <summary>
    /// Clicks in the gaps or below the last row select nothing. Clicking the row that is already
    /// selected raises ItemSelected again.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        float s = PixelScale();
        for (int i = 0; i < _items.Count; i++)
        {
            if (!ItemRect(i, s).Contains(e.Location)) continue;
            // The row is marked before the event. A handler that calls SetSelected with another
            // key therefore has the last word.
            SetSelected(_items[i].Key);
            ItemSelected?.Invoke(_items[i].Key);
            return;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = g.DpiX / 96f * _zoomScale;
        // Font sizes are in points, which the Graphics already converts by DPI. So they take only
        // the zoom, unlike the pixel geometry s.
        using var font = new Font("Segoe UI", 10.5f * _zoomScale);
        using var boldFont = new Font("Segoe UI", 10.5f * _zoomScale, FontStyle.Bold);
        // 長標籤(如西班牙文)在列內折成兩行,不截斷。
        using var format = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        for (int i = 0; i < _items.Count; i++)
        {
            var (key, text, image) = _items[i];
            var rect = ItemRect(i, s);
            // A null or unknown key tints no row.
            bool selected = key == _selectedKey;
            if (selected)
            {
                using var bg = new SolidBrush(ColorSelectedBg);
                UiKit.FillRoundedRect(g, bg, rect, 8f * s);
            }
            float textX = rect.X + 12f * s;
            if (image != null)
            {
                // The icon is centred vertically, and the text then starts 10 design pixels past
                // it.
                g.DrawImage(image, textX, rect.Y + (rect.Height - IconSize * s) / 2f, IconSize * s, IconSize * s);
                textX += (IconSize + 10f) * s;
            }
            using var brush = new SolidBrush(selected ? ColorSelectedText : ColorText);
            // The text box ends 4 design pixels before the row's right edge.
            g.DrawString(text, selected ? boldFont : font, brush, new RectangleF(textX, rect.Y, rect.Right - textX - 4f * s, rect.Height), format);
        }
    }
}
