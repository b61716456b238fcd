using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace UpsMonitor.PowerLink;

/// <summary>
/// 事件記錄的月曆:上方是上/下個月按鈕與月份標題,中間是週日開頭的 6×7 日期格,有事件的日子在數字下方
/// 畫一個小紅點,下方是「今天」按鈕;這個月沒有事件時在右下角顯示提示。版面按控制項大小分配,
/// 字體大小跟著 ZoomScale 走(與 GaugeControl 相同)。按鈕都是畫出來的,用滑鼠位置判斷點擊。
/// </summary>
public class HistoryCalendarControl : Panel
{
    private static readonly Color ColorCardBg = Color.White;
    private static readonly Color ColorCardBorder = Color.FromArgb(229, 229, 234);
    private static readonly Color ColorTextPrimary = Color.FromArgb(28, 28, 30);
    private static readonly Color ColorTextMuted = Color.FromArgb(142, 142, 147);
    private static readonly Color ColorHover = Color.FromArgb(242, 242, 247);
    private static readonly Color ColorAccent = Color.FromArgb(77, 140, 208);   // 選取日 / 今天
    private static readonly Color ColorEventDot = Color.FromArgb(221, 0, 14);   // 有事件的小紅點

    private readonly HashSet<DateTime> _daysWithEvents = new();
    private Rectangle _hoverRect;

    /// <summary>字體的縮放倍率(相對於 1.0 的預設大小)。</summary>
    public float ZoomScale { get; set; } = 1.0f;

    /// <summary>目前顯示月份的 1 日 00:00。</summary>
    public DateTime DisplayedMonth { get; private set; } = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>選取的日期(只有日期部分);再點一次同一天會取消選取,變成 null。</summary>
    public DateTime? SelectedDate { get; private set; } = DateTime.Today;

    public event EventHandler? SelectedDateChanged;
    public event EventHandler? DisplayedMonthChanged;

    public HistoryCalendarControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        BackColor = ColorCardBg;
    }

    /// <summary>標記有事件的日子(只看日期部分)。換月份時清空,等呼叫端查詢新月份後再設定。</summary>
    public void SetDaysWithEvents(IEnumerable<DateTime> days)
    {
        _daysWithEvents.Clear();
        foreach (DateTime d in days)
            _daysWithEvents.Add(d.Date);
        Invalidate();
    }

    // ---- 版面:全部由目前大小算出 ----
    private float Pad => Width * 0.04f;
    private float HeaderHeight => Height * 0.11f;
    private float WeekdayHeight => Height * 0.07f;
    private float FooterHeight => Height * 0.12f;
    private float CellWidth => (Width - 2 * Pad) / 7f;
    private float CellHeight => (Height - 2 * Pad - HeaderHeight - WeekdayHeight - FooterHeight) / 6f;
    private float GridTop => Pad + HeaderHeight + WeekdayHeight;

    private Rectangle PrevButtonRect => Rectangle.Round(new RectangleF(Pad, Pad, HeaderHeight, HeaderHeight));
    private Rectangle NextButtonRect => Rectangle.Round(new RectangleF(Width - Pad - HeaderHeight, Pad, HeaderHeight, HeaderHeight));
    private Rectangle TodayButtonRect => Rectangle.Round(new RectangleF(Pad, Height - Pad - FooterHeight * 0.85f, Width * 0.24f, FooterHeight * 0.85f));

    // 這個月的第 day 天所在的格子(週日為第一欄)
    private Rectangle CellRect(int day)
    {
        int index = (int)DisplayedMonth.DayOfWeek + day - 1;
        return Rectangle.Round(new RectangleF(Pad + index % 7 * CellWidth, GridTop + index / 7 * CellHeight, CellWidth, CellHeight));
    }

    private int DaysInMonth => DateTime.DaysInMonth(DisplayedMonth.Year, DisplayedMonth.Month);

    private string MonthTitle() => Loc.CurrentLanguage switch
    {
        "en" => DisplayedMonth.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US")),
        "es" => DisplayedMonth.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("es-ES")),
        _ => $"{DisplayedMonth.Year} 年 {DisplayedMonth.Month} 月"
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using (var border = new Pen(ColorCardBorder))
            g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);

        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        using var titleFont = new Font("Segoe UI", 11f * ZoomScale, FontStyle.Bold);
        using var navFont = new Font("Segoe UI", 13f * ZoomScale, FontStyle.Bold);
        using var weekdayFont = new Font("Segoe UI", 9f * ZoomScale);
        using var dayFont = new Font("Segoe UI", 10f * ZoomScale);
        using var dayBoldFont = new Font("Segoe UI", 10f * ZoomScale, FontStyle.Bold);
        using var footerFont = new Font("Segoe UI", 9f * ZoomScale);
        using var primary = new SolidBrush(ColorTextPrimary);
        using var muted = new SolidBrush(ColorTextMuted);
        using var accent = new SolidBrush(ColorAccent);
        using var white = new SolidBrush(Color.White);
        using var hover = new SolidBrush(ColorHover);
        using var dot = new SolidBrush(ColorEventDot);

        // 標題列:‹ 月份 ›
        foreach (Rectangle r in new[] { PrevButtonRect, NextButtonRect })
        {
            if (r == _hoverRect) g.FillEllipse(hover, r);
        }
        g.DrawString("‹", navFont, primary, PrevButtonRect, center);
        g.DrawString("›", navFont, primary, NextButtonRect, center);
        g.DrawString(MonthTitle(), titleFont, primary, new RectangleF(0, Pad, Width, HeaderHeight), center);

        // 星期列(日 一 二 … 六)
        string[] weekdays = { "日", "一", "二", "三", "四", "五", "六" };
        for (int i = 0; i < 7; i++)
        {
            g.DrawString(Loc.T(weekdays[i]), weekdayFont, muted,
                new RectangleF(Pad + i * CellWidth, Pad + HeaderHeight, CellWidth, WeekdayHeight), center);
        }

        // 日期格
        float diameter = Math.Max(1f, Math.Min(CellWidth, CellHeight) * 0.82f);
        float dotSize = Math.Max(2f, diameter * 0.13f);
        for (int day = 1; day <= DaysInMonth; day++)
        {
            DateTime date = DisplayedMonth.AddDays(day - 1);
            Rectangle cell = CellRect(day);
            var circle = new RectangleF(cell.X + (cell.Width - diameter) / 2f, cell.Y + (cell.Height - diameter) / 2f, diameter, diameter);
            bool selected = SelectedDate == date;
            bool today = date == DateTime.Today;

            if (selected) g.FillEllipse(accent, circle);
            else if (cell == _hoverRect) g.FillEllipse(hover, circle);
            if (today && !selected)
            {
                using var ring = new Pen(ColorAccent, 1.5f);
                g.DrawEllipse(ring, circle);
            }

            // 數字略往上,留位置給下方的事件小點
            var textRect = new RectangleF(circle.X, circle.Y, circle.Width, circle.Height - dotSize);
            g.DrawString(day.ToString(CultureInfo.InvariantCulture), today ? dayBoldFont : dayFont,
                selected ? white : today ? accent : primary, textRect, center);
            if (_daysWithEvents.Contains(date))
            {
                g.FillEllipse(selected ? white : dot,
                    circle.X + (circle.Width - dotSize) / 2f, circle.Bottom - dotSize * 2.2f, dotSize, dotSize);
            }
        }

        // 下方:「今天」按鈕;這個月沒事件時在右邊顯示提示
        Rectangle todayRect = TodayButtonRect;
        if (todayRect == _hoverRect) g.FillRectangle(hover, todayRect);
        using (var outline = new Pen(ColorAccent))
            g.DrawRectangle(outline, todayRect);
        g.DrawString(Loc.T("今天"), footerFont, accent, todayRect, center);
        if (!_daysWithEvents.Any(d => d.Year == DisplayedMonth.Year && d.Month == DisplayedMonth.Month))
        {
            using var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            g.DrawString(Loc.T("這個月沒有事件記錄"), footerFont, muted,
                new RectangleF(todayRect.Right, todayRect.Y, Width - Pad - todayRect.Right, todayRect.Height), right);
        }
    }

    // 滑鼠下的可點區域(按鈕或日期格),沒有則為 Rectangle.Empty
    private Rectangle HitTest(Point p, out int day)
    {
        day = 0;
        foreach (Rectangle r in new[] { PrevButtonRect, NextButtonRect, TodayButtonRect })
        {
            if (r.Contains(p)) return r;
        }
        for (int d = 1; d <= DaysInMonth; d++)
        {
            if (CellRect(d).Contains(p))
            {
                day = d;
                return CellRect(d);
            }
        }
        return Rectangle.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Rectangle r = HitTest(e.Location, out _);
        if (r == _hoverRect) return;
        _hoverRect = r;
        Cursor = r.IsEmpty ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverRect = Rectangle.Empty;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        Rectangle r = HitTest(e.Location, out int day);
        // 換月份時選取日跟著移一個月,日期清單才對得上顯示中的月份
        if (r == PrevButtonRect) SetView(DisplayedMonth.AddMonths(-1), SelectedDate?.AddMonths(-1));
        else if (r == NextButtonRect) SetView(DisplayedMonth.AddMonths(1), SelectedDate?.AddMonths(1));
        else if (r == TodayButtonRect) SetView(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
        else if (day > 0)
        {
            DateTime date = DisplayedMonth.AddDays(day - 1);
            SetView(DisplayedMonth, SelectedDate == date ? null : date);
        }
    }

    // 先更新兩個值再發事件,處理常式讀到的月份與選取日一致
    private void SetView(DateTime month, DateTime? selected)
    {
        bool monthChanged = month != DisplayedMonth;
        bool selectionChanged = selected != SelectedDate;
        DisplayedMonth = month;
        SelectedDate = selected;
        if (monthChanged)
        {
            // 舊月份的標記作廢,等呼叫端查詢後重新設定
            _daysWithEvents.Clear();
            _hoverRect = Rectangle.Empty;
        }
        Invalidate();
        if (monthChanged) DisplayedMonthChanged?.Invoke(this, EventArgs.Empty);
        if (selectionChanged) SelectedDateChanged?.Invoke(this, EventArgs.Empty);
    }
}
