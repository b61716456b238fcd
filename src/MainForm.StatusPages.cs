/*
 * Builds the status pages of the main window: a diagram page with the power-flow panel, a card of
 * six readouts and a grid of status flags; a hero banner; a 3×2 gauge dashboard; an
 * alert-threshold page; and a trend page with clickable metric cards beside a plot. Each builder
 * lays out its controls top-down from a running y offset. It stores the value labels, flag dots
 * and trend cards it creates in form fields. UpdateTrendCardValues and SelectTrendMetric later
 * read those fields. The trend cards are kept in _trendMetrics in insertion order, and a card's
 * position and its key in the value switch both depend on that order.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using UpsMonitor.Core;
using UpsMonitor.Core.Ups;

namespace UpsMonitor;

public partial class MainForm : Form
{
    private void BuildPageDiagram()
    {
        // The top margin reuses the left margin PageX, so the page content starts at (PageX,
        // PageX).
        int y = PageX;
        // Content width shared by the flow panel and the stats card, and used as the wrap limit
        // for the flag grid.
        int cw = 879;

        // Flow visualization
        _powerFlowPanel.Dock = DockStyle.None;
        _powerFlowPanel.Location = new Point(PageX, y);
        _powerFlowPanel.Size = new Size(cw, 360);
        _pageDiagram.Controls.Add(_powerFlowPanel);
        // Moves y below the flow panel with a 16 px gap; each later block is placed the same way.
        y += _powerFlowPanel.Height + 16;

        // Stats row (6 secondary readouts in one card).
        var statsPanel = new Panel { Location = new Point(PageX, y), Size = new Size(cw, 78), BackColor = ColorCardBg };
        statsPanel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by half a pixel and shrunk by one so a 1 px pen stroke lands fully inside the
            // panel instead of being clipped at the right and bottom edges.
            var rect = new RectangleF(0.5f, 0.5f, statsPanel.Width - 1, statsPanel.Height - 1);
            using var fill = new SolidBrush(ColorCardBg);
            using var border = new Pen(ColorCardBorder);
            UiKit.FillRoundedRect(e.Graphics, fill, rect, 12f);
            UiKit.DrawRoundedRect(e.Graphics, border, rect, 12f);
            // Vertical divider lines between regions.
            using var dv = new Pen(ColorCardBorder);
            // Splits the card into six equal regions and draws the five inner boundaries. At width
            // 879 the lines fall at 146.5, 293, 439.5, 586 and 732.5, each inset 14 px from top
            // and bottom.
            float wDiv = statsPanel.Width / 6f;
            for (int i = 1; i < 6; i++)
            {
                float xLine = wDiv * i;
                e.Graphics.DrawLine(dv, xLine, 14f, xLine, statsPanel.Height - 14);
            }
        };
        // Each call returns the readout panel and its value label. The labels are kept in fields
        // so later code can write readings into them.
        var (pIv, lblIv) = CreateSecondaryReadout(Loc.T("輸入電壓"), "V");
        var (pOv, lblOv) = CreateSecondaryReadout(Loc.T("輸出電壓"), "V");
        var (pF, lblF) = CreateSecondaryReadout(Loc.T("輸入頻率"), "Hz");
        var (pT, lblT) = CreateSecondaryReadout(Loc.T("溫度"), "°C");
        var (pL, lblL) = CreateSecondaryReadout(Loc.T("負載"), "%");
        var (pB, lblB) = CreateSecondaryReadout(Loc.T("電池電壓"), "V");
        _valInputVoltage = lblIv; _valOutputVoltage = lblOv; _valFrequency = lblF;
        _valTemperature = lblT; _valLoad = lblL; _valBatteryVoltage = lblB;
        var readouts = new[] { pIv, pOv, pF, pT, pL, pB };
        // With w = 146.5, readout i starts at (int)(146.5·i) and is 146 px wide. The last one
        // starts at 732 and ends at 878, so the readouts line up with the painted dividers.
        float w = cw / 6f;
        for (int i = 0; i < readouts.Length; i++)
        {
            readouts[i].Location = new Point((int)(w * i), 0);
            readouts[i].Size = new Size((int)w, statsPanel.Height);
            statsPanel.Controls.Add(readouts[i]);
        }
        _pageDiagram.Controls.Add(statsPanel);
        y += statsPanel.Height + 22;

        // Status flags.
        var lblFlagsHeader = CreateSectionHeader(Loc.T("狀態旗標"));
        lblFlagsHeader.Location = new Point(PageX, y);
        _pageDiagram.Controls.Add(lblFlagsHeader);
        y += lblFlagsHeader.Height + 10;

        // Fills _flagsFlow with its items before the flow panel is positioned and added to the
        // page.
        BuildFlags();
        // Constrain FlowLayoutPanel width to the page content width so items wrap.
        _flagsFlow.MaximumSize = new Size(cw, 0);
        _flagsFlow.Location = new Point(PageX, y);
        _pageDiagram.Controls.Add(_flagsFlow);
    }

    private void BuildHero()
    {
        _heroPanel.BackColor = ColorHeaderBg;
        // Paints the hero card in _heroCardColor with a faint translucent border, then a 44 px
        // circle in _heroBadgeColor. The colours are read on each paint, so changing them only
        // needs an Invalidate.
        _heroPanel.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var cardRect = new RectangleF(0.5f, 0.5f, _heroPanel.Width - 1, _heroPanel.Height - 1);
            using (var bg = new SolidBrush(_heroCardColor))
                UiKit.FillRoundedRect(e.Graphics, bg, cardRect, 14f);
            using (var border = new Pen(Color.FromArgb(20, 0, 0, 0)))
                UiKit.DrawRoundedRect(e.Graphics, border, cardRect, 14f);
            // The badge centre sits at x 48, so the circle spans x 26–70, matching the icon label
            // below. Vertically it is centred on the panel, which matches the label's top of 23
            // only when the panel is 90 px tall.
            var iconCenter = new PointF(48, _heroPanel.Height / 2f);
            using var iconBg = new SolidBrush(_heroBadgeColor);
            e.Graphics.FillEllipse(iconBg, iconCenter.X - 22, iconCenter.Y - 22, 44f, 44f);
        };
        _lblHeroIcon.Font = new Font("Segoe UI", 19.5f);
        _lblHeroIcon.ForeColor = Color.White;
        _lblHeroIcon.BackColor = Color.Transparent;
        _lblHeroIcon.TextAlign = ContentAlignment.MiddleCenter;
        _lblHeroIcon.Size = new Size(44, 44);
        _lblHeroIcon.Location = new Point(26, 23);
        _lblHeroIcon.Text = "○";

        _lblHeroTitle.Font = new Font("Segoe UI", 15.5f, FontStyle.Bold);
        _lblHeroTitle.ForeColor = ColorTextPrimary;
        _lblHeroTitle.AutoSize = true;
        _lblHeroTitle.Location = new Point(86, 19);
        _lblHeroTitle.BackColor = Color.Transparent;
        _lblHeroTitle.Text = Loc.T("尚未連線");

        _lblHeroSubtitle.Font = new Font("Segoe UI", 10.5f);
        _lblHeroSubtitle.ForeColor = ColorTextMuted;
        // AutoSize is off so the label wraps; its size comes from UpdateHeroSubtitleSize instead.
        _lblHeroSubtitle.AutoSize = false;
        _lblHeroSubtitle.Location = new Point(86, 49);
        _lblHeroSubtitle.BackColor = Color.Transparent;
        _lblHeroSubtitle.Text = Loc.T("按右上角「連線」開始監控");
        // Must run after Text and Font are set, because it measures that text in that font.
        UpdateHeroSubtitleSize();

        _heroPanel.Controls.Add(_lblHeroIcon);
        _heroPanel.Controls.Add(_lblHeroTitle);
        _heroPanel.Controls.Add(_lblHeroSubtitle);
    }

    private void UpdateHeroSubtitleSize()
    {
        const int subtitleWidth = 318;
        // Once the constructor has shrunk the window, the label's font is already zoomed: the text
        // is measured at the zoomed width and only the DPI scale is still applied to its height.
        float zoom = _postConstructionUiScale == 1f ? 1f : _postConstructionUiScale / _dpiScale;
        // Example: with _postConstructionUiScale 1.5 and _dpiScale 1.25, zoom is 1.2. The text is
        // measured at width 382 (381.6 rounded), and the final size is 477 wide by the measured
        // height × 1.25. At scale 1 the measured height is used unchanged.
        int subtitleHeight = MeasureWrappedHeight(
            _lblHeroSubtitle.Text,
            _lblHeroSubtitle.Font,
            (int)Math.Round(subtitleWidth * zoom));
        // At scale 1.25 the width 318 becomes 398, because Math.Round sends 397.5 to the even value.
        _lblHeroSubtitle.Size = new Size(
            (int)Math.Round(subtitleWidth * _postConstructionUiScale),
            (int)Math.Round(subtitleHeight * _postConstructionUiScale / zoom));
    }

    private void BuildFlags()
    {
        // Compute a uniform cell width so all flags align as a grid.
        string[] dotLabels =
        {
            Loc.T("市電中斷"),
            Loc.T("電池低電量"),
            Loc.T("Bypass 啟動"),
            Loc.T("UPS 故障"),
            Loc.T("測試中"),
            Loc.T("嗶聲開啟"),
            Loc.T("負載過高"),
            Loc.T("溫度過高"),
        };
        // Font must match flag label font in CreateFlagItem.
        var flagFont = new Font("Segoe UI", 10f);
        // Every cell takes the widest translated label, so the width follows the active language
        // rather than a fixed value.
        int maxLabelW = dotLabels.Max(t => TextRenderer.MeasureText(t, flagFont).Width);
        // 28 px is reserved left of the text and 16 px right of it. A widest label of 90 px gives
        // 134 px cells.
        int flagItemW = 28 + maxLabelW + 16;

        // Each call returns the item panel and its indicator dot. The third tuple element is
        // discarded.
        var (pUf, dUf, _) = CreateFlagItem(dotLabels[0], flagItemW, flagFont);
        var (pBl, dBl, _) = CreateFlagItem(dotLabels[1], flagItemW, flagFont);
        var (pBy, dBy, _) = CreateFlagItem(dotLabels[2], flagItemW, flagFont);
        var (pFail, dFail, _) = CreateFlagItem(dotLabels[3], flagItemW, flagFont);
        var (pTest, dTest, _) = CreateFlagItem(dotLabels[4], flagItemW, flagFont);
        var (pBeep, dBeep, _) = CreateFlagItem(dotLabels[5], flagItemW, flagFont);
        var (pLH, dLH, _) = CreateFlagItem(dotLabels[6], flagItemW, flagFont);
        var (pTH, dTH, _) = CreateFlagItem(dotLabels[7], flagItemW, flagFont);
        // The dots are kept in fields so the status flags can be recoloured after the page is
        // built.
        _dotUtilityFail = dUf; _dotBatteryLow = dBl; _dotBypass = dBy; _dotFailed = dFail;
        _dotTest = dTest; _dotBeeper = dBeep; _dotLoadHigh = dLH; _dotTempHigh = dTH;
        // The order of Add calls is the display order; the flow wraps to a new row once a row
        // would exceed 879 px.
        _flagsFlow.Controls.Add(pUf);
        _flagsFlow.Controls.Add(pBl);
        _flagsFlow.Controls.Add(pBy);
        _flagsFlow.Controls.Add(pFail);
        _flagsFlow.Controls.Add(pTest);
        _flagsFlow.Controls.Add(pBeep);
        _flagsFlow.Controls.Add(pLH);
        _flagsFlow.Controls.Add(pTH);
    }

    // Page 2: dashboard with 6 gauges

    private void BuildPageGauges()
    {
        // The voltage gauges get only title, unit and format here. Their range and zones come from
        // ConfigureVoltageZonesDefault and are replaced by ConfigureVoltageZones once a nominal
        // voltage is known.
        _gaugeInputVoltage.Title = Loc.T("輸入電壓");
        _gaugeInputVoltage.Unit = "V";
        _gaugeInputVoltage.ValueFormat = "0.0";
        ConfigureVoltageZonesDefault(_gaugeInputVoltage);

        _gaugeOutputVoltage.Title = Loc.T("輸出電壓");
        _gaugeOutputVoltage.Unit = "V";
        _gaugeOutputVoltage.ValueFormat = "0.0";
        ConfigureVoltageZonesDefault(_gaugeOutputVoltage);

        ConfigureGauge(_gaugeLoad, Loc.T("負載"), "%", 0, 100, 20, "0",
            (0, 80, ColorAccentGreen),
            (80, 95, ColorAccentAmber),
            (95, 100, ColorDangerRed));

        // The green band 48–62 Hz spans both 50 Hz and 60 Hz mains, with amber and red bands on
        // either side.
        ConfigureGauge(_gaugeFrequency, Loc.T("輸入頻率"), "Hz", 0, 70, 10, "0.0",
            (0, 45, ColorDangerRed),
            (45, 48, ColorAccentAmber),
            (48, 62, ColorAccentGreen),
            (62, 65, ColorAccentAmber),
            (65, 70, ColorDangerRed));

        ConfigureGauge(_gaugeTemperature, Loc.T("溫度"), "°C", 0, 100, 20, "0.0",
            (0, 60, ColorAccentGreen),
            (60, 80, ColorAccentAmber),
            (80, 100, ColorDangerRed));

        // Colours run opposite to load and temperature here: low capacity is red and high capacity
        // is green.
        ConfigureGauge(_gaugeBatteryCapacity, Loc.T("電池容量"), "%", 0, 100, 20, "0",
            (0, 20, ColorDangerRed),
            (20, 50, ColorAccentAmber),
            (50, 100, ColorAccentGreen));

        // Arrange in 3x2 grid
        var gauges = new[] { _gaugeInputVoltage, _gaugeOutputVoltage, _gaugeFrequency, _gaugeTemperature, _gaugeLoad, _gaugeBatteryCapacity };
        // Gauge i goes to column i % 3 and row i / 3, each cell 250 px plus a 26 px gap. For
        // example, load (i = 4) lands at (PageX+276, PageX+276). The array order therefore fixes
        // the layout: input, output and frequency on top; temperature, load and battery below.
        const int gap = 26;
        for (int i = 0; i < gauges.Length; i++)
        {
            int col = i % 3;
            int row = i / 3;
            gauges[i].Size = new Size(250, 250);
            gauges[i].Location = new Point(PageX + col * (250 + gap), PageX + row * (250 + gap));
            _pageGauges.Controls.Add(gauges[i]);
        }
    }

    private void BuildPageAlertThresholds()
    {
        int y = PageX;
        var lblHeader = CreateSectionHeader(Loc.T("告警閾值設定"));
        lblHeader.Location = new Point(PageX, y);
        _pageAlertThresholds.Controls.Add(lblHeader);
        y += lblHeader.Height + 10;

        // The threshold controls start just below the header, at the y reached here.
        BuildAlertThresholdSettings(_pageAlertThresholds, PageX, y);
    }

    private static void ConfigureGauge(GaugeControl gauge, string title, string unit,
        double min, double max, double tick, string format,
        params (double Start, double End, Color Color)[] zones)
    {
        gauge.Title = title;
        gauge.Unit = unit;
        gauge.Minimum = min;
        gauge.Maximum = max;
        gauge.MajorTickInterval = tick;
        gauge.ValueFormat = format;
        // Zones are appended without clearing, so calling this twice on one gauge leaves both sets
        // of zones.
        foreach (var zone in zones)
            gauge.Zones.Add(zone);
    }

    // Voltage gauges (input/output) start with no zones until a nominal
    // voltage is known.
    private static void ConfigureVoltageZonesDefault(GaugeControl gauge)
    {
        gauge.Minimum = 0;
        gauge.Maximum = 250;
        // For max 250, raw is about 41.7, which picks 50, giving ticks at 0, 50, …, 250.
        gauge.MajorTickInterval = NiceTickInterval(250);
        gauge.Zones.Clear();
    }

    // Applies zones based on system utility voltage.
    private static void ConfigureVoltageZones(GaugeControl gauge, double nominal)
    {
        // Example with nominal 220: max 300.08, red 0–170.06, amber 170.06–190.08, green
        // 190.08–249.92, amber 249.92–280.06, red 280.06–300.08. The tick interval is 100, since
        // raw 50.01 just exceeds 50.
        double max = nominal * 1.364;
        gauge.Minimum = 0;
        gauge.Maximum = max;
        gauge.MajorTickInterval = NiceTickInterval(max);
        gauge.Zones.Clear();
        gauge.Zones.Add((0, nominal * 0.773, ColorDangerRed));
        gauge.Zones.Add((nominal * 0.773, nominal * 0.864, ColorAccentAmber));
        gauge.Zones.Add((nominal * 0.864, nominal * 1.136, ColorAccentGreen));
        gauge.Zones.Add((nominal * 1.136, nominal * 1.273, ColorAccentAmber));
        gauge.Zones.Add((nominal * 1.273, max, ColorDangerRed));
    }

    // Pick a tick spacing that produces roughly 5-6 ticks across [0, max].
    private static double NiceTickInterval(double max)
    {
        // Returns the first step not below max/6. For max 150.04, raw 25.007 gives 50.
        double raw = max / 6.0;
        double[] step = { 1, 2, 2.5, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000 };
        foreach (var s in step)
        {
            if (raw <= s) return s;
        }
        // Reached only when max exceeds 6000; raw is rounded up to a multiple of 500, so max 7000
        // (raw about 1166.7) gives 1500.
        return Math.Ceiling(raw / 500.0) * 500.0;
    }

    private void BuildPageTrend()
    {
        // Page hosts metrics list + Plot
        _pageTrend.Controls.Add(_trendPlot);
        _pageTrend.Controls.Add(_trendStatsPanel);
        _pageTrend.Controls.Add(_trendListPanel);

        // Draws a soft shadow offset by (1.5, 2.5), then the white box and a light grey border on
        // top of it.
        _trendHoverBox.Paint += (_, e) =>
        {
            using var shadow = new SolidBrush(Color.FromArgb(25, 0, 0, 0));
            UiKit.FillRoundedRect(e.Graphics, shadow,
                new RectangleF(1.5f, 2.5f, _trendHoverBox.Width - 3, _trendHoverBox.Height - 3), 8f);
            using var bg = new SolidBrush(Color.White);
            UiKit.FillRoundedRect(e.Graphics, bg,
                new RectangleF(0, 0, _trendHoverBox.Width - 2, _trendHoverBox.Height - 2), 8f);
            using var border = new Pen(Color.FromArgb(220, 220, 220), 1f);
            UiKit.DrawRoundedRect(e.Graphics, border,
                new RectangleF(0.5f, 0.5f, _trendHoverBox.Width - 3, _trendHoverBox.Height - 3), 8f);
        };
        // The hover box is a child of the plot and brought to the front so it draws over the
        // chart. Leaving the plot hides it.
        _trendPlot.Controls.Add(_trendHoverBox);
        _trendHoverBox.BringToFront();
        _trendPlot.MouseMove += OnTrendPlotMouseMove;
        _trendPlot.MouseLeave += (_, _) => HideTrendHoverInfo();

        ApplyPlotStyle(_trendPlot.Plot);

        // Call order sets each card's vertical slot. The keys must match the cases in
        // UpdateTrendCardValues, or the card shows "--".
        AddTrendCard("input", Loc.T("輸入電壓"), "V", ColorAccentBlue);
        AddTrendCard("output", Loc.T("輸出電壓"), "V", ColorAccentGreen);
        AddTrendCard("freq", Loc.T("輸入頻率"), "Hz", ColorAccentAmber);
        AddTrendCard("temp", Loc.T("溫度"), "°C", ColorDangerRed);
        AddTrendCard("battv", Loc.T("電池電壓"), "V", ColorAccentPurple);
        AddTrendCard("battpct", Loc.T("電池容量"), "%", ColorAccentGreen);
        AddTrendCard("load", Loc.T("負載"), "%", ColorAccentBlue);

        // The four stat columns sit 120 px apart in the stats panel. The returned value labels are
        // kept for later updates.
        _trendCurrentVal = AddTrendStat(_trendStatsPanel, Loc.T("當前值:"), 0);
        _trendMaxVal = AddTrendStat(_trendStatsPanel, Loc.T("最大值:"), 120);
        _trendMinVal = AddTrendStat(_trendStatsPanel, Loc.T("最小值:"), 240);
        _trendTimeVal = AddTrendStat(_trendStatsPanel, Loc.T("時間:"), 360);
    }

    private void AddTrendCard(string key, string text, string unit, Color color)
    {
        // The slot comes from the number of cards already added, so card n sits at y = 10 + 68·n
        // (60 px card plus 8 px gap). The seventh card is at y 418.
        int index = _trendMetrics.Count;
        var card = new Panel
        {
            Size = new Size(180, 60),
            Location = new Point(14, 10 + index * 68),
            BackColor = ColorCardBg,
            Cursor = Cursors.Hand,
        };
        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            var rect = new RectangleF(0.5f, 0.5f, card.Width - 1, card.Height - 1);
            // The selection is read at paint time, so a selection change only needs the cards
            // invalidated.
            bool selected = _selectedTrendKey == key;
            using var fill = new SolidBrush(ColorCardBg);
            UiKit.FillRoundedRect(e.Graphics, fill, rect, 8f);
            using var borderPen = new Pen(selected ? color : ColorCardBorder, selected ? 2f : 1f);
            UiKit.DrawRoundedRect(e.Graphics, borderPen, rect, 8f);
            using var stripe = new SolidBrush(color);
            // A 4 px stripe in the metric colour marks the card's left edge.
            e.Graphics.FillRectangle(stripe, 0, 0, 4, card.Height);
        };

        var lblText = new Label
        {
            Text = text,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(14, 10),
            BackColor = Color.Transparent,
        };
        var lblVal = new Label
        {
            Name = "val",
            Text = "--",
            Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
            ForeColor = ColorTextPrimary,
            AutoSize = true,
            Location = new Point(14, 30),
            BackColor = Color.Transparent,
        };
        card.Controls.Add(lblText);
        card.Controls.Add(lblVal);

        // The labels receive their own clicks, so each one is wired to the same handler to make
        // the whole card clickable.
        card.Click += (_, _) => SelectTrendMetric(key);
        lblText.Click += (_, _) => SelectTrendMetric(key);
        lblVal.Click += (_, _) => SelectTrendMetric(key);

        _trendListPanel.Controls.Add(card);
        // The tuple keeps the card for repainting and lblVal for UpdateTrendCardValues.
        _trendMetrics.Add((key, text, unit, color, card, lblVal));
    }

    private void UpdateTrendCardValues(UpsStatus? status)
    {
        foreach (var (key, _, unit, _, _, lblVal) in _trendMetrics)
        {
            // A null status clears every card to "--". Otherwise each key maps to its reading;
            // load is an int converted to double, and unknown keys give null.
            double? v = status is null
                ? null
                : (key switch
                {
                    "input" => status.InputVoltage,
                    "output" => status.OutputVoltage,
                    "freq" => status.InputFrequency,
                    "temp" => DisplayTemperature(status.Temperature),
                    "battv" => status.BatteryVoltage,
                    "battpct" => EstimateBatteryPercent(status.BatteryVoltage),
                    "load" => status.OutputCurrentPercent is int l ? l : (double?)null,
                    _ => null,
                });
            // One decimal with the unit, e.g. "229.5 V". A load of 45 shows "45.0 %".
            lblVal.Text = v is double x ? $"{x:0.0} {unit}" : "--";
        }
    }

    private static Label AddTrendStat(Panel parent, string label, int x)
    {
        // Muted caption at y 8 and bold value at y 28, both 14 px in from the column's x.
        var lblLabel = new Label
        {
            Text = label,
            Font = new Font("Segoe UI", 10f),
            ForeColor = ColorTextMuted,
            AutoSize = true,
            Location = new Point(x + 14, 8),
        };
        var lblVal = new Label
        {
            Text = "--",
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            ForeColor = ColorBrandAccent,
            AutoSize = true,
            Location = new Point(x + 14, 28),
        };
        parent.Controls.Add(lblLabel);
        parent.Controls.Add(lblVal);
        // Only the value label is returned; the caption is fixed text.
        return lblVal;
    }

    private void SelectTrendMetric(string key)
    {
        // Set before repainting and refreshing so both see the new key. Every card is invalidated
        // so the previously selected one loses its highlighted border.
        _selectedTrendKey = key;
        foreach (var metric in _trendMetrics)
            metric.Card.Invalidate();
        RefreshTrendChart();
    }

    private static void ApplyPlotStyle(ScottPlot.Plot plot)
    {
        var bg = ScottPlot.Color.FromColor(Color.White);
        var ax = ScottPlot.Color.FromColor(Color.FromArgb(150, 150, 150));
        var grid = ScottPlot.Color.FromColor(Color.FromArgb(232, 232, 232));
        // Figure and data areas share one white background, and the top and right axes are hidden.
        plot.FigureBackground.Color = bg;
        plot.DataBackground.Color = bg;
        plot.Axes.Color(ax);
        plot.Axes.Top.IsVisible = false;
        plot.Axes.Right.IsVisible = false;
        plot.Grid.MajorLineColor = grid;
        plot.Grid.MajorLineWidth = 1f;
        // Use a CJK-capable font when Traditional Chinese is active; otherwise
        // use the OS UI font.
        plot.Font.Set(Loc.CurrentLanguage == "zh" ? "Microsoft JhengHei UI" : "Segoe UI");
    }
}
