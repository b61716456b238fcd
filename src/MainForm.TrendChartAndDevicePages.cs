/*
 * Builds the trend chart and two device pages of the main form. RefreshTrendChart queries the last
 * 60 minutes of logged metrics and plots the selected metric with ScottPlot. It caches the record
 * list and their OA-date X values, which the mouse-move handler searches to place a hover line and
 * tooltip. TickTrendPulse then animates the end marker that RefreshTrendChart created. The rest
 * lays out the basic-info and device-control pages from rounded card panels and label rows, and
 * wires the self-test, beeper and power buttons to async handlers.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using ScottPlot;
using UpsMonitor.PowerLink;
using UpsMonitor.PowerLink.Communication;
using UpsMonitor.PowerLink.Models;
using UpsMonitor.PowerLink.Protocol;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Label = System.Windows.Forms.Label;
using AxisRules = ScottPlot.AxisRules;

namespace UpsMonitor;

public partial class MainForm
{
      /// <summary>
      /// Redraws the chart from scratch on each call. It clears plottables and axis rules, so
      /// nothing from a previously selected metric survives.
      /// </summary>
      private void RefreshTrendChart()
      {
          // Without a logger there is nothing to query, so the chart and labels keep whatever they
          // last showed.
          if (_dataLogger == null)
          {
              return;
          }

          var end = DateTime.Now;
          var start = end.AddMinutes(-60);
          var records = _dataLogger.QueryMetrics(start, end);

          var plot = _trendPlot.Plot;
          plot.Clear();
          // Only the load and battery-percent branch adds a boundary rule below, so clearing here
          // stops that rule applying after switching to another metric.
          plot.Axes.Rules.Clear();
          // The old hover line was removed by Clear; nulling it first makes HideTrendHoverInfo
          // skip its refresh of a plottable no longer on the plot.
          _trendHoverLine = null;
          HideTrendHoverInfo();

          var metric = _trendMetrics.FirstOrDefault(m => m.Key == _selectedTrendKey);
          if (records.Count == 0)
          {
              // Emptying the caches makes mouse moves hide the hover box, and a null pulse marker
              // makes TickTrendPulse do nothing.
              _trendCurrentRecords = [];
              _trendCurrentXs = [];
              _trendPulseMarker = null;
              plot.Title(Loc.T("這段時間沒有數據記錄"));
              _trendPlot.Refresh();
              _trendCurrentVal.Text = "--";
              _trendMaxVal.Text = "--";
              _trendMinVal.Text = "--";
              _trendTimeVal.Text = "--";
              return;
          }

          // X values are OLE Automation dates, in days, so a minute is 1/1440 on this axis.
          var xs = records.Select(r => r.Timestamp.ToOADate()).ToArray();
          var ys = records.Select(SelectTrendValue).ToArray();
          // Plot arrays must be plain doubles, so a missing value becomes NaN.
          var yValues = ys.Select(y => y ?? double.NaN).ToArray();

          _trendCurrentRecords = records;
          _trendCurrentXs = xs;

          // 若最後一筆資料早於目前時間，自動補上一個與目前值相同的點，
          // 讓折線圖延伸到 "現在"。
          var renderXs = xs;
          var renderYs = yValues;
          var nowOa = end.ToOADate();
          // Takes the last non-null value, not simply the last record, so a trailing null does not
          // stop the extension to "now".
          var lastY = ys.LastOrDefault(y => y.HasValue) ?? double.NaN;
          if (xs.Length > 0 && !double.IsNaN(lastY) && xs[^1] < nowOa)
          {
              renderXs = [.. xs, nowOa];
              renderYs = [.. yValues, lastY];
          }

          var scatter = plot.Add.Scatter(renderXs, renderYs);
          scatter.LegendText = metric.Label;
          scatter.LineWidth = 2;
          scatter.MarkerSize = 3;
          // Converts the metric's System.Drawing color through its packed ARGB value into a
          // ScottPlot color.
          scatter.Color = ScottPlot.Color.FromARGB((uint)metric.Color.ToArgb());
          // Kept so TickTrendPulse can vary opacity from the unmodified series color.
          _trendPulseBaseColor = scatter.Color;
          // The marker sits at the same (now, lastY) point appended above, so it pulses at the
          // line's end.
          _trendPulseMarker = !double.IsNaN(lastY)
              ? plot.Add.Marker(nowOa, lastY, MarkerShape.FilledCircle, 10, _trendPulseBaseColor)
              : null;

          plot.Axes.DateTimeTicksBottom();
          plot.Title(metric.Label);
          // AutoScale fits the data first. The X limits below and any matching Y branch then
          // override it.
          plot.Axes.AutoScale();

          // 橫軸以目前時間為中心，左側從紀錄實際起點開始；若該時段資料不足 60 分鐘，
          // 橫軸會縮短到實際資料時長。
          var dataStart = xs.Length > 0 ? Math.Max(start.ToOADate(), xs.Min()) : start.ToOADate();
          // The floor is 1/720 of a day, i.e. two minutes. For example, data starting 40 minutes
          // ago gives a span of 40 minutes and an axis from now−40 to now+40. A single record at
          // the current time gives span 0, which is clamped so the axis still shows now±2 minutes.
          var xSpan = Math.Max(nowOa - dataStart, 0.001388888888888889);
          var xLeft = nowOa - xSpan;
          var xRight = nowOa + xSpan;
          plot.Axes.SetLimitsX(xLeft, xRight);
          if (_selectedTrendKey is "input" or "output")
          {
              if (_ratedVoltage is null)
              {
                  plot.Axes.SetLimitsY(0, 250);
              }
              else
              {
                  var nominalVoltage = _ratedVoltage.Value;
                  // The band scales with the rated voltage. For example, 220 V gives limits of
                  // 170.06 to 300.08.
                  plot.Axes.SetLimitsY(nominalVoltage * 0.773, nominalVoltage * 1.364);
              }
          }
          else if (_selectedTrendKey == "freq")
          {
              plot.Axes.SetLimitsY(40, 70);
          }
          else if (_selectedTrendKey == "battv")
          {
              var rangeMultiplier = GetRatedBatteryVoltageMultiplier();
              // The 9–15 band is scaled by the multiplier. For example, a multiplier of 2 gives 18
              // to 30.
              plot.Axes.SetLimitsY(9 * rangeMultiplier, 15 * rangeMultiplier);
          }
          else if (_selectedTrendKey == "temp")
          {
              plot.Axes.SetLimitsY(0, 50);
          }
          else if (_selectedTrendKey is "load" or "battpct")
          {
              var isLoad = _selectedTrendKey == "load";
              var upper = isLoad ? 150 : 105;
              var lower = isLoad ? -5 : 0;
              var observed = ys.Where(y => y.HasValue).Select(y => y!.Value).DefaultIfEmpty(0).Max();
              // The upper limit is 15% above the highest observed value, at least 10, at most the
              // cap. Load peaking at 40 gives 46; peaking at 140 gives 161, capped to 150; no
              // values gives 0, so 10.
              var autoUpper = Math.Min(Math.Max(observed * 1.15, 10), upper);
              plot.Axes.SetLimitsY(lower, autoUpper);

              var minX = xs.Length > 0 ? xs.Min() - 3650 : -1_000_000;
              var maxX = xs.Length > 0 ? xs.Max() + 3650 : 1_000_000;
              // Restricts panning and zooming to the X range of the data ±3650 days and to the Y
              // range between lower and the fixed cap, while the initial view may be tighter.
              plot.Axes.Rules.Add(new AxisRules.MaximumBoundary(plot.Axes.Bottom, plot.Axes.Left, new AxisLimits(minX, maxX, lower, upper)));
          }

          // Safe to index xs[0] here because the empty case returned earlier. The line starts
          // hidden and is moved by the mouse-move handler.
          _trendHoverLine = plot.Add.VerticalLine(xs[0]);
          _trendHoverLine.IsVisible = false;
          _trendHoverLine.Color = ScottPlot.Color.FromColor(Color.FromArgb(160, 160, 160));
          _trendHoverLine.LinePattern = ScottPlot.LinePattern.Dotted;
          _trendHoverLine.LineWidth = 1;
          _trendPlot.Refresh();

          var values = ys.Where(y => y.HasValue).Select(y => y!.Value).ToList();
          // Current is the last non-null value; max and min cover only non-null values, all shown
          // with one decimal.
          _trendCurrentVal.Text = values.Count > 0 ? $"{values[^1]:0.0} {metric.Unit}" : "--";
          _trendMaxVal.Text = values.Count > 0 ? $"{values.Max():0.0} {metric.Unit}" : "--";
          _trendMinVal.Text = values.Count > 0 ? $"{values.Min():0.0} {metric.Unit}" : "--";
          // Shows the time of this refresh, not the timestamp of the newest record.
          _trendTimeVal.Text = end.ToString("HH:mm:ss");
      }

    /// <summary>
    /// Called repeatedly to animate the end marker. Each call computes the marker size and opacity
    /// directly from the stopwatch, so no state is carried between ticks.
    /// </summary>
    private void TickTrendPulse()
    {
        if (_trendPulseMarker == null)
        {
            return;
        }

        if (_subTabBar.SelectedIndex != 2 || !_pageCurrentStatus.Visible)
        {
            // 趨勢圖不在目前狀態頁可見時不刷新圖表
            return;
        }

        // A sine with a 2.4 s period mapped into 0..1. At 0.6 s wave is 1, giving size 16 and full
        // opacity; at 1.8 s wave is 0, giving size 6 and opacity 0.35.
        var wave = (Math.Sin(_trendPulseClock.Elapsed.TotalSeconds % 2.4 / 2.4 * Math.PI * 2) + 1) / 2;
              _trendPulseMarker.MarkerSize = (float)(6 + 10 * wave);
              _trendPulseMarker.MarkerColor = _trendPulseBaseColor.WithOpacity(0.35 + 0.65 * wave);
        _trendPlot.Refresh();
    }
      /// <summary>
      /// Maps the selected key to one record field. RefreshTrendChart and the hover handler both
      /// use it, so the chart and the tooltip show the same value. An unknown key yields null for
      /// every record, and the whole series becomes NaN.
      /// </summary>
      private double? SelectTrendValue(MetricRecord r)
      {
          return _selectedTrendKey switch
          {
              "input" => r.InputVoltage,
              "output" => r.OutputVoltage,
              "freq" => r.Frequency,
              "load" => r.LoadPercent is int load ? load : (double?)null,
              "temp" => DisplayTemperature(r.Temperature),
              "battv" => r.BatteryVoltage,
              "battpct" => EstimateBatteryPercent(r.BatteryVoltage),
              _ => null
          };
      }

     /// <summary>
     /// Snaps the hover to the nearest logged record. Because it searches the cached xs and not the
     /// render arrays, the extra point appended at "now" can never be selected.
     /// </summary>
     private void OnTrendPlotMouseMove(object? sender, MouseEventArgs e)
     {
         if (_trendCurrentXs.Length == 0)
         {
             HideTrendHoverInfo();
             return;
         }

         var coordinates = _trendPlot.Plot.GetCoordinates(new Pixel(e.X, e.Y));
         // BinarySearch expects _trendCurrentXs in ascending order, which holds only if
         // QueryMetrics returns records in time order.
         var index = Array.BinarySearch(_trendCurrentXs, coordinates.X);
         if (index < 0)
         {
             // With no exact match, the complement is the index of the first larger X. For xs
             // [10,20,30] and X=24, that index is 2; 24−20 is nearer than 30−24, so index drops to
             // 1. X=35 gives 3, clamped to 2, and X=5 stays at 0.
             index = ~index;
             if (index >= _trendCurrentXs.Length)
             {
                 index = _trendCurrentXs.Length - 1;
             }
             else if (index > 0 && coordinates.X - _trendCurrentXs[index - 1] < _trendCurrentXs[index] - coordinates.X)
             {
                 index--;
             }
         }

         var record = _trendCurrentRecords[index];
         var metric = _trendMetrics.FirstOrDefault(m => m.Key == _selectedTrendKey);
         var value = SelectTrendValue(record);
         if (_trendHoverLine != null)
         {
             _trendHoverLine.X = _trendCurrentXs[index];
             _trendHoverLine.IsVisible = true;
         }
         var info = value is null
             ? $"{record.Timestamp:yyyy-MM-dd HH:mm:ss}\n{metric.Label}: --"
             : $"{record.Timestamp:yyyy-MM-dd HH:mm:ss}\n{metric.Label}: {value:0.0} {metric.Unit}";
         var textSize = TextRenderer.MeasureText(info, Font);
          // The 24 and 16 pixels of extra size match the label's 12/8 padding on each side, so the
          // measured text fits inside.
          _trendHoverBox.Size = new Size(textSize.Width + 24, textSize.Height + 16);

         // Places the box right of and above the cursor. It flips left when it would pass the
         // plot's right edge and drops below the cursor when it would go above the top. The left
         // and bottom edges are not checked.
         var left = e.X + 16;
         var top = e.Y - _trendHoverBox.Height - 12;
         if (left + _trendHoverBox.Width > _trendPlot.Width)
         {
             left = e.X - _trendHoverBox.Width - 16;
         }
         if (top < 0)
         {
             top = e.Y + 16;
         }

          _trendHoverBox.Location = new Point(left, top);
          // The label is created on the first hover only and then reused by updating its Text.
          if (_trendHoverBox.Controls.Count == 0)
          {
              var textLabel = new Label
              {
                  AutoSize = false,
                  Dock = DockStyle.Fill,
                  TextAlign = ContentAlignment.MiddleLeft,
                  Padding = new Padding(12, 8, 12, 8),
                  ForeColor = Color.FromArgb(50, 50, 50),
                  };
             _trendHoverBox.Controls.Add(textLabel);
         }
         ((Label)_trendHoverBox.Controls[0]).Text = info;
         _trendHoverBox.Visible = true;
         _trendHoverBox.Invalidate();
         // Refresh is needed so the moved hover line is drawn; the box itself is a separate
         // control.
         _trendPlot.Refresh();
     }

     private void HideTrendHoverInfo()
     {
         _trendHoverBox.Visible = false;
          // A refresh happens only when a hover line exists, so hiding before the chart is built
          // costs no redraw.
          if (_trendHoverLine != null)
          {
              _trendHoverLine.IsVisible = false;
              _trendPlot.Refresh();
          }
      }

    /// <summary>
    /// Stacks sections top to bottom by advancing y: header height plus 10, then card height plus
    /// 22. Rows inside a card are 30 px apart, so each card's height follows its row count (80 for
    /// two rows, 140 for four).
    /// </summary>
    private void BuildPageBasicInfo()
    {
        int y = PageX, cardW = 879;

        var upsHeader = CreateSectionHeader(Loc.T("UPS 基本資訊"));
        upsHeader.Location = new Point(PageX, y);
        _pageBasicInfo.Controls.Add(upsHeader);
        y += upsHeader.Height + 10;

        var upsCard = CreateCardPanel(PageX, y, cardW, 80);
        _pageBasicInfo.Controls.Add(upsCard);
        var manufacturerLabel = Loc.T("UPS 製造商");
        var versionLabel = Loc.T("UPS 版本");
        // Both rows are measured together so their value labels share one column.
        var upsValueX = ComputeInfoValueX(16, manufacturerLabel, versionLabel);
        _infoManufacturerVal = AddInfoRow(upsCard, manufacturerLabel, 16, 12, upsValueX);
        // A fixed text; the other value labels keep the "--" set by AddInfoRow.
        _infoManufacturerVal.Text = "Brightvolt Systems";
        _infoVersionVal = AddInfoRow(upsCard, versionLabel, 16, 42, upsValueX);
        y += upsCard.Height + 22;

        var ratedHeader = CreateSectionHeader(Loc.T("UPS 額定資訊"));
        ratedHeader.Location = new Point(PageX, y);
        _pageBasicInfo.Controls.Add(ratedHeader);
        y += ratedHeader.Height + 10;

        var ratedCard = CreateCardPanel(PageX, y, cardW, 140);
        _pageBasicInfo.Controls.Add(ratedCard);
        var rvLabel = Loc.T("額定電壓");
        var rcLabel = Loc.T("額定電流");
        var rbLabel = Loc.T("額定電池電壓");
        var rfLabel = Loc.T("額定頻率");
        var ratedValueX = ComputeInfoValueX(16, rvLabel, rcLabel, rbLabel, rfLabel);
        _infoRatedVoltageVal = AddInfoRow(ratedCard, rvLabel, 16, 12, ratedValueX);
        _infoRatedCurrentVal = AddInfoRow(ratedCard, rcLabel, 16, 42, ratedValueX);
        _infoRatedBatteryVal = AddInfoRow(ratedCard, rbLabel, 16, 72, ratedValueX);
        _infoRatedFrequencyVal = AddInfoRow(ratedCard, rfLabel, 16, 102, ratedValueX);
        y += ratedCard.Height + 22;

        var appHeader = CreateSectionHeader(Loc.T("軟體資訊"));
        appHeader.Location = new Point(PageX, y);
        _pageBasicInfo.Controls.Add(appHeader);
        y += appHeader.Height + 10;

        var appCard = CreateCardPanel(PageX, y, cardW, 50);
        _pageBasicInfo.Controls.Add(appCard);
        var appLabel = Loc.T("軟體版本");
        _infoAppVersionVal = AddInfoRow(appCard, appLabel, 16, 16, ComputeInfoValueX(16, appLabel));
        _infoAppVersionVal.Text = AppUpdater.GetCurrentVersionText();
    }

    /// <summary>
    /// The panel's BackColor matches the painted fill. The 0.5 offset and −1 size keep the
    /// one-pixel rounded border, radius 12, inside the panel bounds.
    /// </summary>
    private static Panel CreateCardPanel(int x, int y, int w, int h)
    {
        var panel = new Panel
        {
            Location = new Point(x, y),
            Size = new Size(w, h),
               BackColor = ColorCardBg,
           };
          panel.Paint += (_, e) =>
          {
              var graphics = e.Graphics;
              graphics.SmoothingMode = SmoothingMode.AntiAlias;
              var rect = new RectangleF(0.5f, 0.5f, panel.Width - 1, panel.Height - 1);
              using var fill = new SolidBrush(ColorCardBg);
              using var border = new Pen(ColorCardBorder);
              UiKit.FillRoundedRect(graphics, fill, rect, 12f);
              UiKit.DrawRoundedRect(graphics, border, rect, 12f);
          };
        return panel;
    }

    /// <summary>
    /// Adds a muted caption and a bold accent value on the same row. It returns the value label so
    /// callers can update it later.
    /// </summary>
    private static Label AddInfoRow(Panel parent, string label, int x, int y, int valueX)
    {
        var lbl = new Label
        {
            Text = label,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = ColorTextMuted,
            AutoSize = true,
            Location = new Point(x, y),
        };
        var val = new Label
        {
            Text = "--",
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
              ForeColor = ColorBrandAccent,
              AutoSize = true,
                  Location = new Point(valueX, y),
              };
          parent.Controls.Add(lbl);
          parent.Controls.Add(val);
          return val;
      }

    // 計算唯一的「值欄」X 座標：以 labels 中最寬的標籤為基準，加上固定間距。
    private static int ComputeInfoValueX(int x, params string[] labels)
    {
        // Uses the same font as the AddInfoRow captions, so the measured widths match what is
        // drawn.
        using var font = new Font("Segoe UI", 10.5f);
        int maxLabelWidth = 0;
        foreach (var label in labels)
        {
            int w = TextRenderer.MeasureText(label, font).Width;
            if (w > maxLabelWidth)
            {
                maxLabelWidth = w;
            }
        }

        // For example, a widest label of 120 px gives max(150, 136) = 150, so the column is at
        // x+150. A 170 px label pushes it to x+186.
        return x + Math.Max(150, maxLabelWidth + 16);
    }

    /// <summary>
    /// Lays out the self-test options with an Apply button under the card, then a second section
    /// with the beeper and power toggle buttons side by side.
    /// </summary>
    private void BuildPageDeviceControl()
    {
        int y = PageX, cardW = 879;

        var testHeader = CreateSectionHeader(Loc.T("UPS 自測"));
        testHeader.Location = new Point(PageX, y);
        _pageDeviceControl.Controls.Add(testHeader);
        y += testHeader.Height + 10;

        var testCard = CreateCardPanel(PageX, y, cardW, 150);
        _pageDeviceControl.Controls.Add(testCard);

        _radioTest10s = new RadioButton { Text = Loc.T("UPS 自我測試 10 秒鐘"), Checked = true, AutoSize = true, Location = new Point(16, 14), Font = new Font("Segoe UI", 10.5f) };
        testCard.Controls.Add(_radioTest10s);
        _radioTestMinutes = new RadioButton { Text = Loc.T("UPS 自我測試(1-99):"), AutoSize = true, Location = new Point(16, 44), Font = new Font("Segoe UI", 10.5f) };
        testCard.Controls.Add(_radioTestMinutes);
        // Limits the minute count to 1–99, starting at 10, matching the range in the option's
        // text.
        _numTestMinutes = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 10, Size = new Size(56, 24), Location = new Point(220, 42) };
        testCard.Controls.Add(_numTestMinutes);
        var minuteUnit = new Label { Text = Loc.T("分鐘"), Font = new Font("Segoe UI", 10.5f), ForeColor = ColorTextMuted, AutoSize = true, Location = new Point(282, 46) };
        testCard.Controls.Add(minuteUnit);
        _radioTestUntilLow = new RadioButton { Text = Loc.T("UPS 自我測試到電池低電壓"), AutoSize = true, Location = new Point(16, 74), Font = new Font("Segoe UI", 10.5f) };
        testCard.Controls.Add(_radioTestUntilLow);
        _radioCancelTest = new RadioButton { Text = Loc.T("UPS 取消自測"), AutoSize = true, Location = new Point(16, 104), Font = new Font("Segoe UI", 10.5f) };
        testCard.Controls.Add(_radioCancelTest);

        var btnApplyTest = new Button { Text = Loc.T("套用"), Size = new Size(120, 32), Location = new Point(cardW - 120, testCard.Bottom + 14) };
        btnApplyTest.FlatStyle = FlatStyle.Flat;
        btnApplyTest.BackColor = ColorBrandAccent;
        btnApplyTest.ForeColor = Color.White;
        btnApplyTest.Cursor = Cursors.Hand;
        btnApplyTest.FlatAppearance.BorderSize = 0;
        // The handlers await the async operations, so exceptions surface in the event handler
        // rather than being silently dropped.
        btnApplyTest.Click += async (_, _) => await ApplySelectedTestAsync();
        UiKit.ApplyRoundedRegion(btnApplyTest, 8f);
        // Each rounded button is recorded with its radius in _roundedButtons alongside getting its
        // rounded region.
        _roundedButtons.Add((btnApplyTest, 8f));
        _pageDeviceControl.Controls.Add(btnApplyTest);

        // The Apply button takes 14 + 32 px below the card; the next header starts 14 px under it.
        y += testCard.Height + 60;

        var otherHeader = CreateSectionHeader(Loc.T("其他"));
        otherHeader.Location = new Point(PageX, y);
        _pageDeviceControl.Controls.Add(otherHeader);
        y += otherHeader.Height + 10;

          _btnToggleBeeper = new Button { Text = Loc.T("切換蜂鳴器"), Size = new Size(250, 32), Location = new Point(PageX, y) };
          _btnToggleBeeper.FlatStyle = FlatStyle.Flat;
          _btnToggleBeeper.BackColor = ColorSecondaryButton;
          _btnToggleBeeper.ForeColor = Color.White;
          _btnToggleBeeper.Cursor = Cursors.Hand;
          _btnToggleBeeper.FlatAppearance.BorderSize = 0;
          // While disabled, WinForms would draw the caption greyed. This handler paints it again
          // in white, centred, so it stays readable on the coloured background.
          _btnToggleBeeper.Paint += (_, e) =>
          {
              if (_btnToggleBeeper.Enabled)
              {
                  return;
              }

              using var textBrush = new SolidBrush(Color.White);
              using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
              e.Graphics.DrawString(_btnToggleBeeper.Text, _btnToggleBeeper.Font, textBrush, _btnToggleBeeper.ClientRectangle, sf);
          };
          _btnToggleBeeper.Click += async (_, _) => await ToggleBeeperAsync();
          UiKit.ApplyRoundedRegion(_btnToggleBeeper, 8f);
          _roundedButtons.Add((_btnToggleBeeper, 8f));
          _pageDeviceControl.Controls.Add(_btnToggleBeeper);
          // Sits 6 px under the beeper button, empty and hidden until something sets its text.
          _lblBeeperStatus = new Label { Text = "", AutoSize = true, Location = new Point(PageX, y + _btnToggleBeeper.Height + 6), ForeColor = ColorDangerRed, Font = new Font("Segoe UI", 10), Visible = false };
          _pageDeviceControl.Controls.Add(_lblBeeperStatus);

          // Starts at x 290, clear of the 250 px beeper button, and shares its row y.
          _btnTogglePower = new Button { Text = Loc.T("關閉 UPS"), Size = new Size(190, 32), Location = new Point(290, y) };
          _btnTogglePower.FlatStyle = FlatStyle.Flat;
          _btnTogglePower.BackColor = ColorBrandAccent;
          _btnTogglePower.ForeColor = Color.White;
          _btnTogglePower.Cursor = Cursors.Hand;
          _btnTogglePower.FlatAppearance.BorderSize = 0;
          _btnTogglePower.Paint += (_, e) =>
          {
              if (_btnTogglePower.Enabled)
              {
                  return;
              }

              using var textBrush = new SolidBrush(Color.White);
              using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
              e.Graphics.DrawString(_btnTogglePower.Text, _btnTogglePower.Font, textBrush, _btnTogglePower.ClientRectangle, sf);
          };
          _btnTogglePower.Click += async (_, _) => await TogglePowerAsync();
          UiKit.ApplyRoundedRegion(_btnTogglePower, 8f);
          _roundedButtons.Add((_btnTogglePower, 8f));
          _pageDeviceControl.Controls.Add(_btnTogglePower);
      }

    /// <summary>
    /// Returns false when the output voltage is null. Only a reported voltage below
    /// PowerOffVoltageThreshold counts as powered off.
    /// </summary>
    private static bool IsUpsPoweredOff(UpsStatus status)
    {
        return status.OutputVoltage is { } ov && ov < PowerOffVoltageThreshold;
    }
}
