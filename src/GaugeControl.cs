/*
 * Draws a 270-degree arc gauge on a double-buffered panel. It shows a grey track, a coloured
 * progress arc with a round tip, numbered ticks every MajorTickInterval, a title above, and the
 * value, unit and subtitle below the centre. SetValue stores the target and starts a 30 ms
 * WinForms timer. Each tick moves the drawn fraction 18% of the remaining way toward the target
 * and repaints, stopping once within 0.001. The arc follows the animated fraction while the number
 * and colour follow the stored value, so text changes at once as the arc catches up.
 */
using System.Drawing.Drawing2D;

namespace UpsMonitor;

/// <summary>
/// 圓弧儀表:淡灰色底弧 + 會變色的進度弧線。儀表的文字、刻度標籤、底弧都用固定的灰白色;
/// 唯一會變色的只有「進度弧線」這一段,預設用亮藍色;超過警示門檻或電池供電模式時,
/// 這段弧會切換成紅色以示警。
///
/// 弧度區間是 270°(底部預留 90° 缺口),值從 Minimum 對應到 Maximum:
/// 角度由 <see cref="StartAngle"/> 起,依 (value-Minimum)/(Maximum-Minimum) 比例推進。
/// <see cref="SetValue"/> 設定目標值之後,由 Timer 平滑漸進到目標比例角度,不會瞬間跳過去。
/// </summary>
public class GaugeControl : Panel
{
    // 黑白極簡配色;刻度標籤、副註文字用中灰色調以保持可讀性。
    private static readonly Color ColorPageBg = Color.FromArgb(245, 245, 247);
    private static readonly Color ColorTrack = Color.FromArgb(232, 232, 236);  // 儀表底弧
    private static readonly Color ColorTickText = Color.FromArgb(190, 190, 194);  // 刻度線與刻度標籤
    private static readonly Color ColorTitleText = Color.FromArgb(142, 142, 147);  // 儀表標題
    private static readonly Color ColorValueText = Color.FromArgb(28, 28, 30);  // 中間那一大串數字
    private static readonly Color ColorUnitText = Color.FromArgb(142, 142, 147);  // 「%」/「VAC」這種單位後掛的灰色文字
    private static readonly Color ColorSubtitleText = Color.FromArgb(174, 174, 178);  // 電池放電時間這類小標/副註
    private static readonly Color ColorDefaultAccent = Color.FromArgb(10, 132, 255);  // 進度弧線亮藍色(正常顏色)
    private static readonly Color ColorAlert = Color.FromArgb(221, 0, 14);  // 進度弧線的警示紅色(超過門檻/電池供電模式)

    public string Title { get; set; } = "";      // 儀表正上方那行小標(輸入電壓/輸出負載/電池容量)
    public string Unit { get; set; } = "";      // 數字後面的單位(V/%)
    public string Subtitle { get; set; } = "";  // 數字下面的小註(電池放電剩餘時間這種只有電池儀表才有的)
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 100;
    public double MajorTickInterval { get; set; } = 10;
    public string ValueFormat { get; set; } = "0.0";

    /// <summary>顏色區段(以值區間區分):目前值落在第一個符合的區段時,進度弧線就用該區段的顏色。</summary>
    public List<(double From, double To, Color Color)> Zones { get; } = new();

    /// <summary>強制變紅警示(超過警示門檻、或處於電池供電模式時一律要變紅,不只看數值區段)。</summary>
    public bool ForceAlert { get; set; }

    // 每次設定目標值後交給 Timer 平滑漸進,視覺上是緩慢微調。
    private double? _value;
    /// <summary>
    /// Starts at 0, so the first value animates up from the start angle.
    /// </summary>
    private float _animatedAngleFraction;  // 0..1:目前弧線實際畫到 StartAngle..SweepAngle 的哪個比例位置(動畫中)
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, so StepAnimation can change fields and call
    /// Invalidate directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _animTimer = new() { Interval = 30 };

    /// <summary>儀表標題/數字字體的縮放倍率(相對於 1.0 的預設大小)。</summary>
    public float ZoomScale { get; set; } = 1.0f;

    public GaugeControl()
    {
        // UserPaint with double buffering makes OnPaint draw everything into an off-screen buffer,
        // which keeps the 30 ms repaints from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        BackColor = ColorPageBg;
        _animTimer.Tick += (_, _) => StepAnimation();
    }

    public void SetValue(double? value)
    {
        _value = value;
        // A running timer just picks up the new target on its next tick; only a stopped one needs
        // starting.
        if (!_animTimer.Enabled) _animTimer.Start();
    }

    /// <summary>
    /// GDI+ angles grow clockwise from 3 o'clock, so 135 is lower-left and the arc ends at
    /// 135+270=405, which is 45 degrees, lower-right.
    /// </summary>
    private const float StartAngle = 135f;  // 弧線起點:從 3 點鐘方向順時針 135°
    private const float SweepAngle = 270f;  // 弧線總範圍:這個儀表抓 270°,底部留 90° 缺口

    private float TargetFraction()
    {
        if (_value == null) return 0f;
        // Out-of-range values pin to the ends: with Minimum 0 and Maximum 100, a value of 120
        // gives fraction 1 and -5 gives 0.
        var clamped = Math.Min(Math.Max(_value.Value, Minimum), Maximum);
        // Guards the division below, so a zero or reversed range draws as empty.
        if (Maximum <= Minimum) return 0f;
        return (float)((clamped - Minimum) / (Maximum - Minimum));
    }

    private void StepAnimation()
    {
        // 平滑漸進:每一格往目標值逼近一點,視覺上是緩慢微調而不是一下跳過去
        const float SmoothStep = 0.18f;
        var target = TargetFraction();
        // Exponential easing: going from 0 to 1, the fraction is 0.18 after one tick, about 0.33
        // after two, and within 0.001 after 35 ticks, roughly a second.
        var delta = target - _animatedAngleFraction;
        var reached = Math.Abs(delta) < 0.001f;
        // Snapping to the exact target before stopping leaves no residual gap.
        if (reached) _animatedAngleFraction = target;
        else _animatedAngleFraction += delta * SmoothStep;

        if (reached) _animTimer.Stop();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the timer with the control stops any further ticks.
        if (disposing) _animTimer.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;  // 弧線要光滑,不是鋸齒狀
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var centerX = Width / 2f;
        // The 12-pixel shift moves the arc centre down, making room for the title drawn at y=12.
        var centerY = Height / 2f + 12;  // 弧線與中心點整組往下微調一點,留空間給上方的儀表標題
        // For a 200x200 control the radius is 66; the arc, ticks and labels sit at fixed pixel
        // offsets inside it.
        var radius = Math.Min(Width, Height) / 2f - 34;

        // 儀表標題(字體大小跟著 ZoomScale 走)
        using (var titleFont = new Font("Segoe UI", 10.5f * ZoomScale))
        using (var titleBrush = new SolidBrush(ColorTitleText))
        using (var titleFmt = new StringFormat { Alignment = StringAlignment.Center })
        {
            g.DrawString(Title, titleFont, titleBrush, centerX, 12, titleFmt);
        }

        // Drawing order matters: ticks go over the arc, and the centre text comes last.
        DrawProgressArc(g, centerX, centerY, radius);
        DrawTicks(g, centerX, centerY, radius);
        DrawCenterValue(g, centerX, centerY, radius);
    }

    /// <summary>比例轉換為 GDI+ 弧線用的角度(0°=3 點鐘方向、順時針為正)。</summary>
    private static float AngleForFraction(float fraction) => StartAngle + SweepAngle * fraction;

    private static PointF PointOnCircle(float cx, float cy, float radius, float angleDeg)
    {
        var rad = angleDeg * Math.PI / 180.0;
        return new PointF(
            cx + radius * (float)Math.Cos(rad),
            cy + radius * (float)Math.Sin(rad));
    }

    private Color CurrentAccentColor()
    {
        if (_value == null) return ColorTrack;  // 斷開/沒資料時整條弧淡灰,不誤導人
        if (ForceAlert) return ColorAlert;
        foreach (var z in Zones)
        {
            // Zones are tested in list order with inclusive bounds, so a value on a shared
            // boundary takes the earlier zone's colour.
            if (_value.Value >= z.From && _value.Value <= z.To) return z.Color;
        }
        return ColorDefaultAccent;  // 預設亮藍色
    }

    /// <summary>先畫整條淡灰色底弧,再從 StartAngle 起畫到目前動畫比例角度的進度弧線,
    /// 並在進度弧線末端畫一個白底+描色的小圓點。比例為 0 時只畫底弧。</summary>
    private void DrawProgressArc(Graphics g, float cx, float cy, float radius)
    {
        var arcR = radius - 2;
        var rect = new RectangleF(cx - arcR, cy - arcR, arcR * 2, arcR * 2);

        // 底弧
        using (var trackPen = new Pen(ColorTrack, 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(trackPen, rect, StartAngle, SweepAngle);

        // The check uses the animated fraction, so after SetValue(null) the arc shrinks back and
        // disappears once it reaches zero.
        if (Maximum <= Minimum || _animatedAngleFraction <= 0f) return;

        // 進度弧線,圓角端點
        var accent = CurrentAccentColor();
        var sweep = SweepAngle * _animatedAngleFraction;
        using (var pointerPen = new Pen(accent, 6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawArc(pointerPen, rect, StartAngle, sweep);

        // 進度弧線末端的小圓點:實心白底 + 描色外框
        var tip = PointOnCircle(cx, cy, arcR, AngleForFraction(_animatedAngleFraction));
        // The tip dot sits on the arc radius at the animated end angle; the white fill is drawn
        // first, then the accent outline over it.
        using (var pointerBrush = new SolidBrush(Color.White))
            g.FillEllipse(pointerBrush, tip.X - 6, tip.Y - 6, 12, 12);
        using var pointerTipEdge = new Pen(accent, 2.4f);
        g.DrawEllipse(pointerTipEdge, tip.X - 5.5f, tip.Y - 5.5f, 11, 11);
    }

    private void DrawTicks(Graphics g, float cx, float cy, float radius)
    {
        // 每隔 MajorTickInterval 畫一條刻度線 + 旁邊寫刻度數字
        if (Maximum <= Minimum || MajorTickInterval <= 0) return;
        using var gridPen = new Pen(ColorTickText, 1.2f);
        using var tickFont = new Font("Segoe UI", 9f * ZoomScale);
        using var tickFontBrush = new SolidBrush(ColorTickText);
        // The 0.0001 slack lets the tick at Maximum survive floating-point drift; with 0..100 in
        // steps of 10 this draws 11 ticks.
        for (var v = Minimum; v <= Maximum + 0.0001; v += MajorTickInterval)
        {
            var fraction = (float)((v - Minimum) / (Maximum - Minimum));
            var angle = AngleForFraction(fraction);
            var outer = PointOnCircle(cx, cy, radius - 10, angle);
            var inner = PointOnCircle(cx, cy, radius - 16, angle);
            g.DrawLine(gridPen, inner, outer);

            var labelPoint = PointOnCircle(cx, cy, radius - 27, angle);
            // The "0" format rounds labels to whole numbers, so a tick at 2.5 shows a rounded
            // label.
            var label = v.ToString("0");
            var labelSize = g.MeasureString(label, tickFont);
            g.DrawString(label, tickFont, tickFontBrush, labelPoint.X - labelSize.Width / 2, labelPoint.Y - labelSize.Height / 2);
        }
    }

    private void DrawCenterValue(Graphics g, float cx, float cy, float radius)
    {
        // The number follows _value directly and does not wait for the animation.
        var valueText = _value == null ? "--" : _value.Value.ToString(ValueFormat);

        // 中間的大數字,下面依序是單位與副註
        using var valueFont = new Font("Segoe UI", 23.5f * ZoomScale, FontStyle.Regular);
        using var valueBrush = new SolidBrush(ColorValueText);

        var valueSize = g.MeasureString(valueText, valueFont);
        // The value sits 38% of the radius below the centre, inside the gap at the bottom of the
        // arc.
        var baseLineY = cy + radius * 0.38f;

        var valueDrawPoint = new PointF(cx - valueSize.Width / 2, baseLineY);
        g.DrawString(valueText, valueFont, valueBrush, valueDrawPoint);

        // 單位緊接在數字下方(往上收 2px)
        using var unitFont = new Font("Segoe UI", 10f * ZoomScale);
        using var unitBrush = new SolidBrush(ColorUnitText);
        var unitSize = g.MeasureString(Unit, unitFont);
        // The unit stacks under the value's measured height, pulled up 2 pixels, and the subtitle
        // stacks under the unit the same way.
        var unitDrawPoint = new PointF(cx - unitSize.Width / 2, baseLineY + valueSize.Height - 2);
        g.DrawString(Unit, unitFont, unitBrush, unitDrawPoint);

        // 只有電池容量儀表會帶 Subtitle(「電池放電剩餘時間」);其他儀表是空的,直接略過
        if (!string.IsNullOrEmpty(Subtitle))
        {
            using var subFont = new Font("Segoe UI", 9f * ZoomScale);
            using var subBrush = new SolidBrush(ColorSubtitleText);
            var subSize = g.MeasureString(Subtitle, subFont);
            g.DrawString(Subtitle, subFont, subBrush, cx - subSize.Width / 2, unitDrawPoint.Y + unitSize.Height);
        }
    }
}
