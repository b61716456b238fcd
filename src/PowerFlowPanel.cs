/*
 * Draws an animated one-line diagram of the UPS power path: input, rectifier, battery junction,
 * inverter, output and a bypass row above them. The layout is a fixed 520×360 design canvas that
 * is scaled and centered in the panel. UpdateStatus stores the latest status and device text and
 * requests a repaint. A 50 ms timer advances a shared phase that moves white dots along animated
 * segments. OnPaint works out from the status which paths are active and what color each one gets,
 * then draws every segment before the nodes, so the nodes cover the line ends.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace UpsMonitor;

public class PowerFlowPanel : Panel
{
    /// <summary>
    /// Multiplied into every size. If the product in the fit test is not positive, the fit factor
    /// falls back to 1.
    /// </summary>
    public float ZoomScale { get; set; } = 1f;

    /// <summary>
    /// Design-space size at 96 DPI; all layout constants below are in this space.
    /// </summary>
    private const int DesignCanvasWidth = 520;
    private const int DesignCanvasHeight = 360;

    private static readonly Color ColorBrandRed = Color.FromArgb(221, 0, 14);
    private static readonly Color ColorAccentGreen = Color.FromArgb(27, 138, 75);
    private static readonly Color ColorAccentAmber = Color.FromArgb(226, 163, 61);
    private static readonly Color ColorInactive = Color.FromArgb(209, 209, 214);
    private static readonly Color ColorCardBg = Color.White;
    private static readonly Color ColorTextPrimary = Color.FromArgb(28, 28, 30);
    private static readonly Color ColorTextMuted = Color.Black;

    /// <summary>
    /// Main row at y 190 runs input 110 → rectifier 210 → junction 260 → inverter 310 → output 410.
    /// The bypass row is at y 90, and the battery sits below the junction at y 330.
    /// </summary>
    private const int CenterX = 260;
    private const int InputX = 110;
    private const int OutputX = 410;
    private const int RectifierX = 210;
    private const int InverterX = 310;
    private const int MainY = 190;
    private const int BypassY = 90;
    private const int BatteryY = 330;
    private const int NodeR = 26;
    private const int BoxHalf = 22;
    private const int BattR = 24;

    /// <summary>
    /// Created here, started in the constructor and disposed in Dispose(true).
    /// </summary>
    private readonly System.Windows.Forms.Timer _animTimer = new() { Interval = 50 };
    /// <summary>
    /// Dot offset in device pixels, taken modulo the dot spacing in DrawFlowSegment.
    /// </summary>
    private float _animPhase;

    private UpsStatus? _status;
    private string _deviceInfo = Loc.T("尚未連線");

    public PowerFlowPanel()
    {
        BackColor = ColorCardBg;
        // Double buffering keeps the 20-per-second repaints from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);

        // 動畫計時器：每 50ms 推進粒子相位
        _animTimer.Tick += (_, _) =>
        {
            _animPhase += 2.4f;
            // Wrapping keeps the float from growing without bound; the wrap can shift the dots
            // once.
            if (_animPhase > 10000f) _animPhase = 0f;
            Invalidate();
        };
        _animTimer.Start();
    }

    /// <summary>
    /// A null status paints everything gray, and the not-connected text replaces deviceInfo.
    /// </summary>
    public void UpdateStatus(UpsStatus? status, string deviceInfo)
    {
        _status = status;
        _deviceInfo = deviceInfo;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _animTimer.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Example at 96 DPI with ZoomScale 1 and a 1040×540 client: 1040/520 = 2 and 540/360 =
        // 1.5, so fitScale is 1.5. The height check also uses DpiX.
        float fitScale = DesignCanvasWidth * (g.DpiX / 96f) * ZoomScale > 0 && DesignCanvasHeight * (g.DpiX / 96f) * ZoomScale > 0
            ? Math.Min(
                ClientSize.Width / (DesignCanvasWidth * (g.DpiX / 96f) * ZoomScale),
                ClientSize.Height / (DesignCanvasHeight * (g.DpiX / 96f) * ZoomScale))
            : 1f;
        // A zero-size client would give 0. Fonts need a positive size, and pens would vanish, so
        // the value is floored.
        fitScale = Math.Max(fitScale, 0.01f);

        float s = (g.DpiX / 96f) * ZoomScale * fitScale;
        // Font sizes are in points, which Graphics already scales by DPI, so the label zoom leaves
        // out the DPI factor.
        float labelZoom = ZoomScale * fitScale;
        // Continuing the example with s = 1.5: ox = (1040 − 780)/2 = 130 and oy = (540 − 540)/2 =
        // 0.
        float ox = (ClientSize.Width - DesignCanvasWidth * s) / 2f;
        float oy = (ClientSize.Height - DesignCanvasHeight * s) / 2f;

        bool deviceOk = _status is not null;
        // 交流來源異常與市電測試都代表市電失效,輸出改走電池。
        // 來源異常優先判定,即使它同時仍在試電也只顯示異常。
        bool utilityFaultImmediate = deviceOk && _status!.UtilityFailImmediate;
        // A test counts only when no immediate utility fault is reported.
        bool testingInProgress = deviceOk && _status!.TestInProgress && !utilityFaultImmediate;
        bool acBatteryPowered = utilityFaultImmediate || testingInProgress;
        // The bypass flag is ignored while the load is on battery.
        bool bypassActive = deviceOk && _status!.BypassActive && !acBatteryPowered;
        bool bypassAcBoost = false; // true = 升壓(輸出高於輸入)
        bool bypassAcBuck = false; // true = 降壓(輸出低於輸入)
        // The tolerance is the larger of 3 V and 2% of output. Output 110 V with input 100 V:
        // tolerance 3, delta 10, so boost. Output 230 V with input 226 V: tolerance 4.6, delta 4,
        // so neutral.
        if (bypassActive && _status!.InputVoltage is { } inputVoltage && _status.OutputVoltage is { } outputVoltage)
        {
            double acTolerance = Math.Max(3.0, outputVoltage * 0.02);
            double delta = outputVoltage - inputVoltage;
            bypassAcBoost = delta > acTolerance;
            bypassAcBuck = delta < -acTolerance;
        }
        // Also true when bypass is active but either voltage is missing.
        bool bypassAcNeutral = bypassActive && !bypassAcBoost && !bypassAcBuck;
        bool upsFaulted = deviceOk && _status!.UpsFailed;

        // Priority: red for an immediate fault, amber for a test, green when connected, gray when
        // disconnected.
        Color batteryColor = utilityFaultImmediate ? ColorBrandRed
            : testingInProgress ? ColorAccentAmber
            : deviceOk ? ColorAccentGreen
            : ColorInactive;
        // 逆變器路徑:旁路時不經逆變器
        Color inverterColor = !deviceOk | bypassActive ? ColorInactive
            : acBatteryPowered ? batteryColor
            : ColorAccentGreen;
        // The inverter keeps animating on battery, because it still feeds the output then.
        bool inverterAnimate = deviceOk && !bypassActive;
        Color inputColor = deviceOk && !acBatteryPowered ? ColorAccentGreen : ColorInactive;
        bool inputAnimate = deviceOk && !acBatteryPowered && !bypassActive;
        // Amber marks bypass with boost or buck; green marks bypass straight through.
        Color bypassColor = !bypassActive ? ColorInactive : bypassAcNeutral ? ColorAccentGreen : ColorAccentAmber;
        Color batteryLineColor = acBatteryPowered ? batteryColor : deviceOk ? ColorAccentGreen : ColorInactive;
        // 市電失效時電池放電,流向由電池往匯流點
        bool batteryDischarging = acBatteryPowered;
        Color rectifierColor = !deviceOk ? ColorInactive : acBatteryPowered ? ColorInactive : ColorAccentGreen;
        bool rectifierAnimate = deviceOk && !acBatteryPowered;
        // A UPS fault turns only the input, rectifier and inverter red. The animation flags,
        // bypass and battery colors stay as computed.
        if (upsFaulted)
        {
            inverterColor = ColorBrandRed;
            rectifierColor = ColorBrandRed;
            inputColor = ColorBrandRed;
        }

        // Each point is its design coordinate times s, plus the centering offset.
        PointF pInput     = new(ox + InputX * s, oy + MainY * s);
        PointF pOutput    = new(ox + OutputX * s, oy + MainY * s);
        PointF pRect      = new(ox + RectifierX * s, oy + MainY * s);
        PointF pInv       = new(ox + InverterX * s, oy + MainY * s);
        PointF pUnion     = new(ox + CenterX * s, oy + MainY * s);
        PointF pBattery   = new(ox + CenterX * s, oy + BatteryY * s);
        PointF pBypassIn  = new(ox + InputX * s, oy + BypassY * s);
        PointF pBypassOut = new(ox + OutputX * s, oy + BypassY * s);
        PointF pBypassMid = new(ox + CenterX * s, oy + BypassY * s);

        // The bypass is drawn as three legs: up from the input, across, and down to the output.
        DrawFlowSegment(g, pInput, pBypassIn, bypassColor, bypassActive, s);
        DrawFlowSegment(g, pBypassIn, pBypassOut, bypassColor, bypassActive, s);
        DrawFlowSegment(g, pBypassOut, pOutput, bypassColor, bypassActive, s);
        DrawFlowSegment(g, pInput, pRect, inputColor, inputAnimate, s);
        DrawFlowSegment(g, pRect, pUnion, rectifierColor, rectifierAnimate, s);
        DrawFlowSegment(g, pUnion, pInv, inverterColor, inverterAnimate, s);
        DrawFlowSegment(g, pInv, pOutput, inverterColor, inverterAnimate, s);
        // Dots start at the first point and move toward the second as the phase grows, so swapping
        // the endpoints reverses the flow shown.
        if (batteryDischarging)
        {
            DrawFlowSegment(g, pBattery, pUnion, batteryLineColor, true, s);
        }
        else
        {
            // When connected and not on battery, the dots flow from the junction toward the
            // battery.
            DrawFlowSegment(g, pUnion, pBattery, batteryLineColor, deviceOk && !acBatteryPowered, s);
        }

        // A missing reading is shown as "--".
        DrawAcNode(g, pInput, Loc.T("輸入"), inputColor,
            _status?.InputVoltage is { } iv ? $"{iv:0.0} V" : "--",
            _status?.InputFrequency is { } hz ? $"{hz:0.0} Hz" : "--", s, labelZoom);

        // The output ring is green whenever connected and not faulted, whatever the path.
        DrawAcNode(g, pOutput, Loc.T("輸出"),
            upsFaulted ? ColorBrandRed : deviceOk ? ColorAccentGreen : ColorInactive,
            _status?.OutputVoltage is { } ov ? $"{ov:0.0} V" : "--",
            _status?.OutputCurrentPercent is { } pct ? $"{Loc.T("負載")} {pct}%" : "--", s, labelZoom);

        DrawConverterBox(g, pRect, rectifierColor, isRectifier: true, s, labelZoom);
        DrawConverterBox(g, pInv, inverterColor, isRectifier: false, s, labelZoom);

        // Without bypass, the middle box shows the regulation label in the bypass color. In
        // neutral bypass it shows a straight line; otherwise it shows a transformer labeled boost
        // or buck.
        if (!bypassActive)
        {
            DrawTransformerBox(g, pBypassMid, bypassColor, Loc.T("穩壓"), s, labelZoom);
        }
        else if (bypassAcNeutral)
        {
            DrawBypassStraightThroughBox(g, pBypassMid, bypassColor, "Bypass", s, labelZoom);
        }
        else
        {
            DrawTransformerBox(g, pBypassMid, bypassColor, bypassAcBoost ? Loc.T("升壓") : Loc.T("降壓"), s, labelZoom);
        }

        string batteryVoltageText = _status?.BatteryVoltage is { } bv ? $"{bv:0.00} V" : "--";

        DrawBatteryNode(g, pBattery, batteryLineColor, batteryVoltageText, s, labelZoom);

        using Font devFont = new("Segoe UI", 11f * labelZoom);
        using SolidBrush devBrush = new(ColorTextMuted);
        string devText = deviceOk ? _deviceInfo : Loc.T("尚未連線");
        SizeF devSize = g.MeasureString(devText, devFont);
        // Right-aligned at the top, with a 10·s margin from the right edge.
        g.DrawString(devText, devFont, devBrush, ClientSize.Width - devSize.Width - 10f * s, 10f * s);

        DrawLegend(g, s, labelZoom);
    }

    private void DrawFlowSegment(Graphics g, PointF p1, PointF p2, Color color, bool animate, float s)
    {
        using Pen pen = new(color, 5f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(pen, p1, p2);

        if (!animate) return;

        float dx = p2.X - p1.X;
        float dy = p2.Y - p1.Y;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        // Skips segments shorter than a pixel, so the unit vector never divides by zero.
        if (len < 1f) return;

        float ux = dx / len;
        float uy = dy / len;
        float spacing = 16f * s;
        using SolidBrush dot = new(Color.White);

        float d = _animPhase % spacing;
        while (d < len)
        {
            float x = p1.X + ux * d;
            float y = p1.Y + uy * d;
            g.FillEllipse(dot, x - 2.5f * s, y - 2.5f * s, 5f * s, 5f * s);
            d += spacing;
        }
    }

    /// <summary>
    /// White circle of radius NodeR·s ringed in the accent color, with a two-Bézier sine icon 28·s
    /// wide; the label block sits 6·s below the circle.
    /// </summary>
    private static void DrawAcNode(Graphics g, PointF center, string label, Color accentColor, string line1, string line2, float s, float zoom)
    {
        float r = NodeR * s;
        RectangleF rect = new(center.X - r, center.Y - r, r * 2, r * 2);
        using SolidBrush fill = new(ColorCardBg);
        using Pen ring = new(accentColor, 2.5f * s);
        g.FillEllipse(fill, rect);
        g.DrawEllipse(ring, rect);

        using Pen iconPen = new(ColorTextPrimary, 1.8f * s);
        using GraphicsPath wave = new();
        wave.AddBezier(center.X - 14 * s, center.Y,
                       center.X - 7 * s, center.Y - 12 * s,
                       center.X - 7 * s, center.Y + 12 * s,
                       center.X, center.Y);
        wave.AddBezier(center.X, center.Y,
                       center.X + 7 * s, center.Y - 12 * s,
                       center.X + 7 * s, center.Y + 12 * s,
                       center.X + 14 * s, center.Y);
        g.DrawPath(iconPen, wave);

        DrawCenteredLabelBlock(g, center.X, center.Y + r + 6f * s, label, line1, line2, s, zoom);
    }

    /// <summary>
    /// Square of half-width BoxHalf·s holding a sine wave and two DC bars; isRectifier only swaps
    /// their sides and the label.
    /// </summary>
    private static void DrawConverterBox(Graphics g, PointF center, Color accentColor, bool isRectifier, float s, float zoom)
    {
        float half = BoxHalf * s;
        RectangleF rect = new(center.X - half, center.Y - half, half * 2, half * 2);
        using SolidBrush fill = new(ColorCardBg);
        using Pen ring = new(accentColor, 2.5f * s);
        g.FillRectangle(fill, rect);
        g.DrawRectangle(ring, rect.X, rect.Y, rect.Width, rect.Height);

        using Pen iconPen = new(ColorTextPrimary, 1.6f * s);
        // waveX is where the sine wave starts and barsX is where the two DC bars start. Each is 12·s
        // wide, inset 6·s from the box edge. The rectifier puts the wave on the left and the bars
        // on the right; the inverter mirrors this.
        float waveX = isRectifier ? rect.X + 6 * s : rect.Right - 6 * s - 12 * s;
        float barsX = isRectifier ? rect.Right - 6 * s - 12 * s : rect.X + 6 * s;

        using GraphicsPath wave = new();
        wave.AddBezier(waveX, center.Y,
                       waveX + 3 * s, center.Y - 6 * s,
                       waveX + 6 * s, center.Y + 6 * s,
                       waveX + 9 * s, center.Y);
        wave.AddBezier(waveX + 9 * s, center.Y,
                       waveX + 9 * s, center.Y - 6 * s,
                       waveX + 12 * s, center.Y + 6 * s,
                       waveX + 12 * s, center.Y);
        g.DrawPath(iconPen, wave);

        g.DrawLine(iconPen, barsX, center.Y - 5 * s, barsX + 12 * s, center.Y - 5 * s);
        g.DrawLine(iconPen, barsX, center.Y + 5 * s, barsX + 12 * s, center.Y + 5 * s);

        string name = isRectifier ? Loc.T("整流") : Loc.T("換流");
        DrawCenteredLabelBlock(g, center.X, center.Y + half + 6 * s, name, null, null, s, zoom);
    }

    /// <summary>
    /// Draws three pairs of half-circle arcs spaced 9·s apart. The left arcs sweep 90°→270° and
    /// bulge left, the right arcs sweep −90°→90° and bulge right. Two vertical core lines run
    /// between them.
    /// </summary>
    private static void DrawTransformerBox(Graphics g, PointF center, Color accentColor, string label, float s, float zoom)
    {
        float half = BoxHalf * s;
        RectangleF rect = new(center.X - half, center.Y - half, half * 2, half * 2);
        using SolidBrush fill = new(ColorCardBg);
        using Pen ring = new(accentColor, 2.5f * s);
        g.FillRectangle(fill, rect);
        g.DrawRectangle(ring, rect.X, rect.Y, rect.Width, rect.Height);

        using Pen iconPen = new(ColorTextPrimary, 1.6f * s);
        float leftX = center.X - 7 * s;
        float rightX = center.X + 7 * s;
        float r = 4.5f * s;
        for (int i = -1; i <= 1; i++)
        {
            float cy = center.Y + i * 9 * s;
            g.DrawArc(iconPen, leftX - r, cy - r, r * 2, r * 2, 90, 180);
            g.DrawArc(iconPen, rightX - r, cy - r, r * 2, r * 2, -90, 180);
        }
        g.DrawLine(iconPen, center.X - 1.5f * s, center.Y - 14 * s, center.X - 1.5f * s, center.Y + 14 * s);
        g.DrawLine(iconPen, center.X + 1.5f * s, center.Y - 14 * s, center.X + 1.5f * s, center.Y + 14 * s);

        DrawCenteredLabelBlock(g, center.X, center.Y + half + 6 * s, label, null, null, s, zoom);
    }

    /// <summary>
    /// Same box as the other converters, with one horizontal line as the icon.
    /// </summary>
    private static void DrawBypassStraightThroughBox(Graphics g, PointF center, Color accentColor, string label, float s, float zoom)
    {
        float half = BoxHalf * s;
        RectangleF rect = new(center.X - half, center.Y - half, half * 2, half * 2);
        using SolidBrush fill = new(ColorCardBg);
        using Pen ring = new(accentColor, 2.5f * s);
        g.FillRectangle(fill, rect);
        g.DrawRectangle(ring, rect.X, rect.Y, rect.Width, rect.Height);

        using Pen iconPen = new(ColorTextPrimary, 1.6f * s);
        g.DrawLine(iconPen, rect.X + 6 * s, center.Y, rect.Right - 6 * s, center.Y);
        DrawCenteredLabelBlock(g, center.X, center.Y + half + 6 * s, label, null, null, s, zoom);
    }

    /// <summary>
    /// Ring of radius BattR·s around a 24×16·s body. Two short terminal lines stick out on the
    /// right, and + and − glyphs sit inside.
    /// </summary>
    private static void DrawBatteryNode(Graphics g, PointF center, Color accentColor, string voltageText, float s, float zoom)
    {
        float r = BattR * s;
        RectangleF rect = new(center.X - r, center.Y - r, r * 2, r * 2);
        using SolidBrush fill = new(ColorCardBg);
        using Pen ring = new(accentColor, 2.5f * s);
        g.FillEllipse(fill, rect);
        g.DrawEllipse(ring, rect);

        using Pen iconPen = new(ColorTextPrimary, 1.6f * s);
        RectangleF body = new(center.X - 12 * s, center.Y - 8 * s, 24 * s, 16 * s);
        g.DrawRectangle(iconPen, body.X, body.Y, body.Width, body.Height);
        g.DrawLine(iconPen, body.Right, center.Y - 3 * s, body.Right + 3 * s, center.Y - 3 * s);
        g.DrawLine(iconPen, body.Right, center.Y + 3 * s, body.Right + 3 * s, center.Y + 3 * s);

        using Font signFont = new("Segoe UI", 10f * zoom, FontStyle.Bold);
        using SolidBrush signBrush = new(ColorTextPrimary);
        g.DrawString("+", signFont, signBrush, body.X + 2 * s, body.Y - 1 * s);
        g.DrawString("-", signFont, signBrush, body.Right - 10 * s, body.Y - 1 * s);

        DrawCenteredLabelBlock(g, center.X, center.Y + r + 6 * s, Loc.T("電池"), voltageText, null, s, zoom);
    }

    /// <summary>
    /// Draws the title, then line1 15·s lower, then line2 13·s below that. If line1 is null, line2
    /// takes line1's slot.
    /// </summary>
    private static void DrawCenteredLabelBlock(Graphics g, float centerX, float top, string title, string? line1, string? line2, float s, float zoom)
    {
        using Font titleFont = new("Segoe UI", 11.5f * zoom, FontStyle.Bold);
        using Font subFont = new("Segoe UI", 11f * zoom);
        using SolidBrush titleBrush = new(ColorTextPrimary);
        using SolidBrush textBrush = new(ColorTextMuted);

        DrawCenteredString(g, title, titleFont, titleBrush, centerX, top);
        float y = top + 15 * s;
        if (line1 is not null)
        {
            DrawCenteredString(g, line1, subFont, textBrush, centerX, y);
            y += 13 * s;
        }
        if (line2 is not null)
        {
            DrawCenteredString(g, line2, subFont, textBrush, centerX, y);
        }
    }

    /// <summary>
    /// Centered horizontally from the measured width; top stays as given.
    /// </summary>
    private static void DrawCenteredString(Graphics g, string text, Font font, Brush brush, float centerX, float top)
    {
        SizeF size = g.MeasureString(text, font);
        g.DrawString(text, font, brush, centerX - size.Width / 2f, top);
    }

    private void DrawLegend(Graphics g, float s, float zoom)
    {
        using Font font = new("Segoe UI", 11f * zoom);
        using SolidBrush textBrush = new(ColorTextMuted);

        // A single row anchored 24·s above the bottom edge, starting 20·s from the left.
        float y = ClientSize.Height - 24 * s;
        float x = 20 * s;

        x = DrawLegendItem(g, font, textBrush, x, y, ColorAccentGreen, Loc.T("正常供電"), s);
        x = DrawLegendItem(g, font, textBrush, x, y, ColorAccentAmber, "Bypass", s);
        DrawLegendItem(g, font, textBrush, x, y, ColorBrandRed, Loc.T("電池供電"), s);
    }

    /// <summary>
    /// Draws an 8·s dot, then the text 14·s to its right. Returns the x for the next item: text end
    /// plus a 16·s gap.
    /// </summary>
    private static float DrawLegendItem(Graphics g, Font font, Brush textBrush, float x, float y, Color dotColor, string text, float s)
    {
        using SolidBrush dot = new(dotColor);
        g.FillEllipse(dot, x, y + 4 * s, 8 * s, 8 * s);
        g.DrawString(text, font, textBrush, x + 14 * s, y);
        return x + 14 * s + g.MeasureString(text, font).Width + 16 * s;
    }
}
