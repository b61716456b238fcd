/*
 * Builds two pages of the main form: a chart of logged UPS metrics over a time range, and a list
 * of scheduled power and self-test tasks. LoadHistoryChart queries the data logger and plots four
 * series, with voltages on the left axis and load and battery on one shared right axis. It then
 * sets view limits and builds clickable legend chips whose visibility survives reloads through
 * _historySeriesVisible. On the schedule page, the add, delete and check-toggle handlers each
 * change _scheduleStore and save it. RefreshScheduleList rebuilds the list while
 * _suppressScheduleCheckEvents is set, so the rebuild itself causes no saves.
 */
#nullable enable
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using HidSharp;
using ScottPlot;
using UpsMonitor.Core;
using Color = System.Drawing.Color;
using Label = System.Windows.Forms.Label;
using AxisRules = ScottPlot.AxisRules;

namespace UpsMonitor;

public partial class MainForm : Form
{
    /// <summary>
    /// Replaces the whole chart with the records between from and to. It caches the records and
    /// their X values for the view code, and rebuilds the custom legend each time.
    /// </summary>
    private void LoadHistoryChart(DateTime from, DateTime to)
    {
        // Without a logger the chart is left exactly as it was.
        if (_dataLogger is null) return;
        var records = _dataLogger.QueryMetrics(from, to);

        var plot = _historyFormsPlot.Plot;
        // Plottables and axis rules are cleared before anything is added;
        // ApplyHistoryChartDefaultView adds the boundaries again for the new data.
        plot.Clear();
        plot.Axes.Rules.Clear();

        // 移除舊的legend面板
        foreach (var old in _historyLegendPanel.Controls.OfType<Panel>().ToList())
        {
            // Controls are snapshotted with ToList first, because removing while enumerating the
            // live collection would change it. Only Panel children (the chips) are removed, so the
            // range label, combo box and button stay.
            _historyLegendPanel.Controls.Remove(old);
            old.Dispose();
        }

        // Clear() dropped the old hover line from the plot, so the stale reference is reset before
        // any early return.
        _historyHoverLine = null;
        HideHistoryHoverInfo();

        if (records.Count == 0)
        {
            // Emptying both caches lets ApplyHistoryChartDefaultView and other readers see that
            // there is no data. With no chips, the range controls go back to the left edge.
            _historyCurrentRecords = [];
            _historyCurrentXs = Array.Empty<double>();
            plot.Title(Loc.T("這段時間沒有數據記錄"));
            RepositionHistoryRangeControls(PageX);
            _historyFormsPlot.Refresh();
            return;
        }

        // ToOADate gives days as a double, with the time of day as the fraction, so noon adds 0.5.
        // One X unit is one day, and xs[i] lines up with records[i].
        var xs = records.Select(r => r.Timestamp.ToOADate()).ToArray();
        _historyCurrentRecords = records;
        _historyCurrentXs = xs;

        // 左Y軸：電壓
        var inputVPlot = AddHistorySeries(plot, xs, records.Select(r => r.InputVoltage).ToArray(), Loc.T("輸入電壓 (V)"));
        // Both voltage series keep the default left axis.
        var outputVPlot = AddHistorySeries(plot, xs, records.Select(r => r.OutputVoltage).ToArray(), Loc.T("輸出電壓 (V)"));

        // 右Y軸：負載 + 電池
        if (_historyRightAxis is null)
        {
            // The right axis is created only on the first load and stored. Later loads reuse that
            // same axis object.
            var rightAxis = plot.Axes.AddRightAxis();
            rightAxis.LabelText = Loc.T("負載 / 電池容量 (%)");
            _historyRightAxis = rightAxis;
        }

        // The int? load is widened to double?, so a missing reading stays null and
        // AddHistorySeries turns it into NaN.
        var loadPlot = AddHistorySeries(plot, xs, records.Select(r => r.LoadPercent is int l ? (double?)l : null).ToArray(), Loc.T("負載 (%)"));
        loadPlot.Axes.YAxis = _historyRightAxis;
        loadPlot.LinePattern = LinePattern.Dashed;

        // Battery percent is not stored; it is computed for each record from BatteryVoltage by
        // EstimateBatteryPercent.
        var battPlot = AddHistorySeries(plot, xs, records.Select(r => EstimateBatteryPercent(r.BatteryVoltage)).ToArray(), Loc.T("電池容量 (%)"));
        battPlot.Axes.YAxis = _historyRightAxis;
        battPlot.LinePattern = LinePattern.DenselyDashed;

        // Formats the bottom ticks as dates, which matches the OA-date X values.
        plot.Axes.DateTimeTicksBottom();
        plot.YLabel(Loc.T("電壓 (V)"));
        plot.Title(Loc.T("UPS 歷史數據"));

        // Legend 我們自己用 panel 繪製
        plot.Legend.IsVisible = false;

        // Runs after every series is added and _historyCurrentXs is set, because it autoscales and
        // takes its X bounds from those values.
        ApplyHistoryChartDefaultView();

        // The chip order lists battery before load, unlike the order the series were added.
        BuildHistoryLegendChips([
            (inputVPlot, Loc.T("輸入電壓 (V)")),
            (outputVPlot, Loc.T("輸出電壓 (V)")),
            (battPlot, Loc.T("電池容量 (%)")),
            (loadPlot, Loc.T("負載 (%)")),
        ]);

        // 滑鼠懸停用的垂直線,先建好並隱藏
        _historyHoverLine = plot.Add.VerticalLine(xs[0]);
        _historyHoverLine.IsVisible = false;
        _historyHoverLine.Color = ScottPlot.Color.FromColor(Color.FromArgb(160, 160, 160));
        _historyHoverLine.LinePattern = LinePattern.Dotted;
        _historyHoverLine.LineWidth = 1;

        _historyFormsPlot.Refresh();
    }

    /// <summary>設定歷史圖表的預設顯示範圍,並限制左/右Y軸與X軸可拖曳、縮放的最大範圍。</summary>
    private void ApplyHistoryChartDefaultView()
    {
        var plot = _historyFormsPlot.Plot;
        // With no data, no boundary rules are added; the axes are only autoscaled.
        if (_historyCurrentXs.Length == 0)
        {
            plot.Axes.AutoScale();
            _historyFormsPlot.Refresh();
            return;
        }

        // Clears the rules first so repeated calls do not stack up boundaries.
        plot.Axes.Rules.Clear();
        plot.Axes.AutoScale();

        // The padding is in OA days, so 3650 is about ten years each side. Data from x=45000 to
        // 45001 may be panned over 41350 to 48651.
        double xPadding = 3650; // 約10年前後padding
        double xMin = _historyCurrentXs.Min() - xPadding;
        double xMax = _historyCurrentXs.Max() + xPadding;

        if (_ratedVoltage is { } rated)
        {
            // The left range follows the rated voltage: 110 V gives 85.03 to 150.04 V, and 220 V
            // gives 170.06 to 300.08 V. The boundary equals the starting view, so the user cannot
            // pan or zoom beyond it.
            double upperV = rated * 1.364;
            double lowerV = rated * 0.773;
            plot.Axes.SetLimitsY(lowerV, upperV);
            plot.Axes.Rules.Add(new AxisRules.MaximumBoundary(plot.Axes.Bottom, plot.Axes.Left,
                new AxisLimits(xMin, xMax, lowerV, upperV)));
        }
        else
        {
            // With no rated voltage, a fixed 0 to 250 V range is used for both the view and the
            // boundary.
            plot.Axes.SetLimitsY(0, 250);
            plot.Axes.Rules.Add(new AxisRules.MaximumBoundary(plot.Axes.Bottom, plot.Axes.Left,
                new AxisLimits(xMin, xMax, 0, 250)));
        }

        // Only LoadHistoryChart makes _historyCurrentXs non-empty, and it creates the right axis
        // first, so the ! holds here. The view starts at -5 to 105, giving 5 points of margin
        // around 0 to 100. The boundary lets the user zoom out up to 150.
        plot.Axes.SetLimitsY(-5, 105, _historyRightAxis!);
        plot.Axes.Rules.Add(new AxisRules.MaximumBoundary(plot.Axes.Bottom, _historyRightAxis!,
            new AxisLimits(xMin, xMax, -5, 150)));
        _historyFormsPlot.Refresh();
    }

    /// <summary>
    /// Lays out one chip per series from left to right, starting at x=10.
    /// </summary>
    private void BuildHistoryLegendChips((ScottPlot.Plottables.Scatter Plot, string Label)[] series)
    {
        int x = 10;
        foreach (var (scatterPlot, label) in series)
        {
            // A label not seen before starts visible; otherwise the stored state is used. The key
            // is the localized label text, so a series hidden before a reload stays hidden.
            bool visible = !_historySeriesVisible.TryGetValue(label, out bool v) || v;
            _historySeriesVisible[label] = visible;
            scatterPlot.IsVisible = visible;

            var color = scatterPlot.Color.ToSDColor();
            Panel? chip = null;
            // chip is declared first so the lambda can capture the variable and read the finished
            // panel when it is clicked.
            chip = CreateHistoryLegendChip(label, color, visible, () =>
            {
                // Tag儲存顯示/隱藏狀態
                bool newVisible = !((bool)(chip!.Tag ?? true));
                chip.Tag = newVisible;
                scatterPlot.IsVisible = newVisible;
                _historySeriesVisible[label] = newVisible;
                // Invalidating the chip repaints its dot in grey or in the series color.
                chip.Invalidate();
                _historyFormsPlot.Refresh();
            });
            chip.Location = new Point(x, 10);
            _historyLegendPanel.Controls.Add(chip);
            // Chips are spaced 8 px apart, so x ends 8 px past the last chip.
            x += chip.Width + 8;
        }

        // 依圖例實際寬度把範圍選擇控制項往右移,避免被圖例覆蓋
        RepositionHistoryRangeControls(x + 16);
    }

    /// <summary>
    /// Each control is placed from the one before it: the label at x, the combo 8 px after the
    /// label's width, and the button 12 px after the combo's right edge.
    /// </summary>
    private void RepositionHistoryRangeControls(int x)
    {
        _historyLblRange.Location = new Point(x, 21);
        _historyCmbRange.Location = new Point(x + _historyLblRange.Width + 8, 16);
        _historyBtnRefresh.Location = new Point(_historyCmbRange.Right + 12, 10);
    }

    /// <summary>
    /// The chip is 40 px wider than its text to leave room for the dot at x=12 and the label at
    /// x=28.
    /// </summary>
    private Panel CreateHistoryLegendChip(string label, Color color, bool initiallyVisible, Action onToggle)
    {
        // DoubleBufferedPanel避免重繪時閃爍
        var panel = new DoubleBufferedPanel
        {
            Size = new Size(TextRenderer.MeasureText(label, HistoryChipFont).Width + 40, 40),
            Cursor = Cursors.Hand,
            Tag = initiallyVisible // true=圖表上顯示這條,false=隱藏中
        };
        var dot = new Panel
        {
            Size = new Size(10, 10),
            Location = new Point(12, 10),
            Cursor = Cursors.Hand
        };
        dot.Paint += (_, e) =>
        {
            // Tag is read at paint time, and anything other than an explicit false counts as
            // shown.
            bool isShown = panel.Tag as bool? != false;
            using var brush = new SolidBrush(isShown ? color : Color.LightGray);
            // A 9×9 ellipse fits inside the 10×10 dot panel.
            e.Graphics.FillEllipse(brush, 0, 0, 9, 9);
        };

        var lbl = new Label
        {
            Text = label,
            Font = HistoryChipFont,
            AutoSize = true,
            Location = new Point(28, 12),
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(70, 70, 70),
            Cursor = Cursors.Hand
        };

        // chip重畫時連帶重畫色塊
        panel.Paint += (_, _) => dot.Invalidate();

        // WinForms clicks do not bubble up to the parent, so the same handler is attached to the
        // panel, the dot and the label.
        void Toggle(object? s, EventArgs e) => onToggle();
        panel.Click += Toggle;
        dot.Click += Toggle;
        lbl.Click += Toggle;

        panel.Controls.Add(dot);
        panel.Controls.Add(lbl);
        return panel;
    }

    /// <summary>
    /// Null values become NaN because the scatter takes a double[]. MarkerSize 0 leaves only the
    /// line.
    /// </summary>
    private static ScottPlot.Plottables.Scatter AddHistorySeries(Plot plot, double[] xs, double?[] ys, string legendText)
    {
        var doubles = ys.Select(y => y ?? double.NaN).ToArray();
        var sc = plot.Add.Scatter(xs, doubles);
        sc.LegendText = legendText;
        sc.LineWidth = 1.5f;
        sc.MarkerSize = 0; // 只畫線,不畫點
        return sc;
    }

    private void BuildPageSchedule()
    {
        // The page is laid out from top to bottom; y holds the next free vertical position.
        int y = PageX;
        int contentWidth = 879;
        // The page is not on the form yet, so without this the PreferredSize widths below would be
        // measured in the default font, narrower than the form font the controls are drawn in. The
        // time labels are measured before they are on the page, so they use TextRenderer instead.
        _pageSchedule.Font = Font;

        var header = CreateSectionHeader(Loc.T("排程"));
        header.Location = new Point(PageX, y);
        _pageSchedule.Controls.Add(header);
        y += header.Height + 10;

        _lvScheduleTasks.Location = new Point(PageX, y);
        _lvScheduleTasks.Size = new Size(contentWidth, 260);
        var headerFont = _lvScheduleTasks.Font;
        string colEnabled = Loc.T("啟用"), colType = Loc.T("類型"), colDays = Loc.T("星期");
        // Each column is at least its fixed minimum, or its header text width plus 24 px padding,
        // whichever is wider.
        int widthEnabled = Math.Max(50, TextRenderer.MeasureText(colEnabled, headerFont).Width + 24);
        int widthType = Math.Max(70, TextRenderer.MeasureText(colType, headerFont).Width + 24);
        int widthDays = Math.Max(90, TextRenderer.MeasureText(colDays, headerFont).Width + 24);
        // The details column takes what is left, at least 150 px. With the 50, 70 and 90 minimums
        // that is 879-210-4 = 665.
        int widthDetails = Math.Max(150, contentWidth - widthEnabled - widthType - widthDays - 4);
        _lvScheduleTasks.Columns.Add(colEnabled, widthEnabled);
        _lvScheduleTasks.Columns.Add(colType, widthType);
        _lvScheduleTasks.Columns.Add(colDays, widthDays);
        _lvScheduleTasks.Columns.Add(Loc.T("詳細資訊"), widthDetails);
        _lvScheduleTasks.ItemCheck += (_, e) =>
        {
            // Ignores the check events that happen while RefreshScheduleList refills the list.
            if (_suppressScheduleCheckEvents) return;
            if (e.Index < 0 || e.Index >= _lvScheduleTasks.Items.Count) return;
            var tag = _lvScheduleTasks.Items[e.Index].Tag;
            // ItemCheck fires before the check state changes, so the new state comes from
            // e.NewValue and not from the item.
            if (tag is ScheduledPowerTask tPower)
                tPower.Enabled = e.NewValue == CheckState.Checked;
            else if (tag is ScheduledSelfTestTask tTest)
                tTest.Enabled = e.NewValue == CheckState.Checked;
            // The store is saved on every toggle, even when the Tag is neither task type.
            _scheduleStore.Save();
        };
        _pageSchedule.Controls.Add(_lvScheduleTasks);
        y += _lvScheduleTasks.Height + 14;

        var btnDel = new Button
        {
            Text = Loc.T("刪除選取的排程"),
            Size = new Size(220, 30),
            Location = new Point(PageX, y),
            FlatStyle = FlatStyle.Flat,
            BackColor = ColorSecondaryButton,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        btnDel.FlatAppearance.BorderSize = 0;
        btnDel.Click += (_, _) => DeleteSelectedSchedule();
        UiKit.ApplyRoundedRegion(btnDel);
        _roundedButtons.Add((btnDel, 8));
        _pageSchedule.Controls.Add(btnDel);

        var lblInfo = new Label
        {
            Text = Loc.T("提醒:排程只有在程式開著、UPS 連線中的當下才會觸發關機;\n") + Loc.T("恢復供電是 UPS 自己內部計時,不需要程式當時還連線著。"),
            Font = new Font("Segoe UI", 10),
            ForeColor = ColorTextMuted,
            AutoSize = false
        };
        // An indent of 236 places the notice 16 px to the right of the 220 px delete button that
        // starts at PageX.
        int infoIndent = 236;
        int infoMaxWidth = contentWidth - infoIndent;
        int infoHeight = MeasureWrappedHeight(lblInfo.Text, lblInfo.Font, infoMaxWidth);
        lblInfo.Size = new Size(infoMaxWidth, infoHeight);
        lblInfo.Location = new Point(PageX + infoIndent, y - 2);
        _pageSchedule.Controls.Add(lblInfo);
        // The row is at least 30 px tall, the button's height, even when the wrapped text is
        // shorter.
        y += Math.Max(30, infoHeight) + 2;

        var newHeader = CreateSectionHeader(Loc.T("新增排程"));
        newHeader.Location = new Point(PageX, y);
        _pageSchedule.Controls.Add(newHeader);
        y += newHeader.Height + 14;

        var lblDays = new Label { Text = Loc.T("重複星期:"), AutoSize = true, Location = new Point(PageX, y + 2) };
        _pageSchedule.Controls.Add(lblDays);
        // The day boxes run across the row, each starting 14 px after the previous box's preferred
        // width. Index i in _scheduleDayChecks matches ScheduleDayOrder[i] in the add handlers.
        int dayX = PageX + lblDays.PreferredSize.Width + 12;
        for (int i = 0; i < 7; i++)
        {
            _scheduleDayChecks[i] = new CheckBox
            {
                Text = ScheduleDayLabels[i],
                AutoSize = true,
                Location = new Point(dayX, y)
            };
            _pageSchedule.Controls.Add(_scheduleDayChecks[i]);
            dayX += _scheduleDayChecks[i].PreferredSize.Width + 14;
        }
        y += 40;

        var lblShutdown = new Label { Text = Loc.T("關機時間:"), AutoSize = true, Location = new Point(PageX, y + 4) };
        int shutdownControlX = PageX + TextRenderer.MeasureText(lblShutdown.Text, Font).Width + 12;
        _dtpScheduleShutdown.Location = new Point(shutdownControlX, y);
        _dtpScheduleShutdown.Size = new Size(100, 24);
        // Only TimeOfDay is read later, so the date part of these defaults (18:00 and 08:00 below)
        // does not matter.
        _dtpScheduleShutdown.Value = DateTime.Today.AddHours(18);

        // PageX is also used here as the horizontal gap between the shutdown picker and the
        // restore label.
        int restoreLabelX = shutdownControlX + _dtpScheduleShutdown.Width + PageX;
        var lblRestore = new Label { Text = Loc.T("恢復時間:"), AutoSize = true, Location = new Point(restoreLabelX, y + 4) };
        int restoreControlX = restoreLabelX + TextRenderer.MeasureText(lblRestore.Text, Font).Width + 12;
        _dtpScheduleRestore.Location = new Point(restoreControlX, y);
        _dtpScheduleRestore.Size = new Size(100, 24);
        _dtpScheduleRestore.Value = DateTime.Today.AddHours(8);

        _pageSchedule.Controls.Add(lblShutdown);
        _pageSchedule.Controls.Add(_dtpScheduleShutdown);
        _pageSchedule.Controls.Add(lblRestore);
        _pageSchedule.Controls.Add(_dtpScheduleRestore);
        y += 38;

        // 第二種排程:自我測試
        var lblSelfTest = new Label { Text = Loc.T("測試時間:"), AutoSize = true, Location = new Point(PageX, y + 4) };
        int selfTestTimeX = PageX + TextRenderer.MeasureText(lblSelfTest.Text, Font).Width + 12;
        _dtpSelfTestTime.Location = new Point(selfTestTimeX, y);
        _dtpSelfTestTime.Size = new Size(100, 24);
        _dtpSelfTestTime.Value = DateTime.Today.AddHours(9);
        _pageSchedule.Controls.Add(lblSelfTest);
        _pageSchedule.Controls.Add(_dtpSelfTestTime);
        y += 34;

        _radioSelfTest10s.Text = Loc.T("10 秒測試");
        _radioSelfTest10s.AutoSize = true;
        _radioSelfTest10s.Location = new Point(PageX, y + 4);
        _pageSchedule.Controls.Add(_radioSelfTest10s);
        // As above, PageX is also the gap between the two radio buttons.
        int minLabelX = PageX + _radioSelfTest10s.PreferredSize.Width + PageX;
        _radioSelfTestMinutes.Text = Loc.T("測試(分鐘):");
        _radioSelfTestMinutes.AutoSize = true;
        _radioSelfTestMinutes.Location = new Point(minLabelX, y + 4);
        _pageSchedule.Controls.Add(_radioSelfTestMinutes);
        int minControlX = minLabelX + _radioSelfTestMinutes.PreferredSize.Width + 12;
        _numSelfTestMinutes.Size = new Size(56, 24);
        _numSelfTestMinutes.Location = new Point(minControlX, y);
        _pageSchedule.Controls.Add(_numSelfTestMinutes);
        y += 40;

        var btnAdd = new Button
        {
            Text = Loc.T("新增排程"),
            Size = new Size(190, 30),
            Location = new Point(PageX, y),
            FlatStyle = FlatStyle.Flat,
            BackColor = ColorBrandAccent,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        btnAdd.FlatAppearance.BorderSize = 0;
        btnAdd.Click += (_, _) => AddScheduleTask();
        UiKit.ApplyRoundedRegion(btnAdd);
        _roundedButtons.Add((btnAdd, 8));
        _pageSchedule.Controls.Add(btnAdd);

        // This button uses an absolute x of 230 rather than an offset from PageX.
        var btnAddSelfTest = new Button
        {
            Text = Loc.T("新增自我測試排程"),
            Size = new Size(260, 30),
            Location = new Point(230, y),
            FlatStyle = FlatStyle.Flat,
            BackColor = ColorSecondaryButton,
            ForeColor = Color.White,
            Cursor = Cursors.Hand
        };
        btnAddSelfTest.FlatAppearance.BorderSize = 0;
        btnAddSelfTest.Click += (_, _) => AddSelfTestSchedule();
        UiKit.ApplyRoundedRegion(btnAddSelfTest);
        _roundedButtons.Add((btnAddSelfTest, 8));
        _pageSchedule.Controls.Add(btnAddSelfTest);
        y += 42;

        var hintFont = new Font("Segoe UI", 10);
        string hintText = Loc.T("範例:勾選週一到週五、關機時間設 18:00、恢復時間設 08:00,代表每天晚上 18:00 關機,\n隔天早上 08:00 自動恢復供電(恢復時間比關機時間早,代表是隔天)。");
        var lblHint = new Label
        {
            Text = hintText,
            Font = hintFont,
            ForeColor = ColorTextMuted,
            AutoSize = false,
            Size = new Size(contentWidth, MeasureWrappedHeight(hintText, hintFont, contentWidth) + 4),
            Location = new Point(PageX, y)
        };
        _pageSchedule.Controls.Add(lblHint);

        // Fills the list from the store once the page is built.
        RefreshScheduleList();
    }

    private void AddSelfTestSchedule()
    {
        // The same weekday boxes are shared by both task types. Checked boxes map by index to
        // ScheduleDayOrder entries.
        var days = ScheduleDayOrder.Where((_, i) => _scheduleDayChecks[i].Checked).ToList();
        // A task with no weekdays is refused, and nothing is saved.
        if (days.Count == 0)
        {
            MessageBox.Show(this, Loc.T("請至少勾選一個星期幾。"), Loc.T("無法新增排程"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var task = new ScheduledSelfTestTask
        {
            Enabled = true,
            Days = days,
            TestTime = _dtpSelfTestTime.Value.TimeOfDay,
            TestType = _radioSelfTestMinutes.Checked ? ScheduledSelfTestType.Minutes : ScheduledSelfTestType.BatteryTest,
            TestMinutes = (int)TypedValue(_numSelfTestMinutes)
        };
        _scheduleStore.SelfTestTasks.Add(task);
        _scheduleStore.Save();
        RefreshScheduleList();
    }

    private void AddScheduleTask()
    {
        var days = ScheduleDayOrder.Where((_, i) => _scheduleDayChecks[i].Checked).ToList();
        if (days.Count == 0)
        {
            MessageBox.Show(this, Loc.T("請至少勾選一個星期幾。"), Loc.T("無法新增排程"),
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var task = new ScheduledPowerTask
        {
            Enabled = true,
            Days = days,
            ShutdownTime = _dtpScheduleShutdown.Value.TimeOfDay,
            RestoreTime = _dtpScheduleRestore.Value.TimeOfDay
        };
        _scheduleStore.Tasks.Add(task);
        _scheduleStore.Save();
        RefreshScheduleList();
    }

    private void DeleteSelectedSchedule()
    {
        // The selection is copied before the store changes, because RefreshScheduleList later
        // clears the items. Tasks are removed from the store by reference through each item's Tag.
        var selected = _lvScheduleTasks.SelectedItems.Cast<ListViewItem>().ToList();
        // With nothing selected, the store is not saved.
        if (selected.Count == 0) return;
        foreach (var item in selected)
        {
            if (item.Tag is ScheduledPowerTask task)
                _scheduleStore.Tasks.Remove(task);
            else if (item.Tag is ScheduledSelfTestTask test)
                _scheduleStore.SelfTestTasks.Remove(test);
        }
        _scheduleStore.Save();
        RefreshScheduleList();
    }

    private void RefreshScheduleList()
    {
        // Power tasks are listed first and self-tests after them. Each item's Tag holds the task
        // object itself, which the ItemCheck and delete handlers read back.
        _suppressScheduleCheckEvents = true;
        _lvScheduleTasks.Items.Clear();
        foreach (var task in _scheduleStore.Tasks)
        {
            // The first column has no text; its checkbox shows Enabled.
            var item = new ListViewItem("") { Checked = task.Enabled, Tag = task };
            item.SubItems.Add(Loc.T("排程開關機"));
            item.SubItems.Add(task.DaysDisplayText());
            item.SubItems.Add(Loc.T("關機:") + FormatScheduleTime(task.ShutdownTime) + " " + Loc.T("開機:") + FormatScheduleTime(task.RestoreTime));
            _lvScheduleTasks.Items.Add(item);
        }
        foreach (var test in _scheduleStore.SelfTestTasks)
        {
            var item = new ListViewItem("") { Checked = test.Enabled, Tag = test };
            item.SubItems.Add(Loc.T("自我測試"));
            item.SubItems.Add(test.DaysDisplayText());
            item.SubItems.Add(Loc.T("測試:") + FormatScheduleTime(test.TestTime) + " " + test.TestTypeDisplayText());
            _lvScheduleTasks.Items.Add(item);
        }
        _suppressScheduleCheckEvents = false;
    }

    /// <summary>
    /// Shows a time of day on a 24-hour clock, so 8 hours becomes "08:00" and 18h30m becomes
    /// "18:30".
    /// </summary>
    private static string FormatScheduleTime(TimeSpan t) => DateTime.Today.Add(t).ToString("HH:mm");
}
