/*
 * Builds and drives the three history views on the main form: a hover readout over the metrics
 * chart, a calendar with a per-day event list, and a self-test list whose selected row plots
 * battery percent for the matching test run. LoadHistoryData is the entry point. It turns the
 * range combo box into a time window, then calls LoadHistoryChart, re-queries the calendar's
 * displayed month, which also refills the day list, and loads the self-test log. The event page
 * caches one month of events in _historyMonthEvents and filters that cache for each selected day.
 * Self-test rows keep their timestamp in Tag, and the chart uses it to find a recorded test run
 * and query its metrics. Both lists copy selected rows as tab-separated text and select all rows
 * from a context menu or with Ctrl+C and Ctrl+A.
 */
using ScottPlot;
using ScottPlot.Plottables;
using UpsMonitor.Core;
using System.Text.RegularExpressions;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Label = System.Windows.Forms.Label;


namespace UpsMonitor;

public partial class MainForm : Form
{
    // ===== 歷史紀錄 Page =====
    // Hovering over the chart shows a floating box near the pointer with the time and the visible data
    private void OnHistoryPlotMouseMove(object sender, MouseEventArgs e)
    {
        // With no loaded points, the lookup below would end with an index of -1, so the box and
        // line are hidden instead.
        if (_historyCurrentXs.Length == 0)
        {
            HideHistoryHoverInfo();
            return;
        }

        Coordinates coords = _historyFormsPlot.Plot.GetCoordinates(
            new Pixel(e.X, e.Y));
        // Find the nearest X (time) coordinate, may be either side since it is float coordinate; binary search first
        int idx = Array.BinarySearch(_historyCurrentXs, coords.X);
        if (idx < 0)
        {
            // Example: xs = {10, 20, 30} and X = 24 give insertion point 2, and 24-20=4 < 30-24=6,
            // so idx drops to 1. X = 35 clamps to the last index 2, and X = 5 stays at 0.
            idx = ~idx; // idx is the insertion point at this point
            if (idx >= _historyCurrentXs.Length)
            {
                idx = _historyCurrentXs.Length - 1;
            }
            else if (idx > 0 &&
                     coords.X - _historyCurrentXs[idx - 1] < _historyCurrentXs[idx] - coords.X)
            {
                idx--;
            }
        }
        // Relies on _historyCurrentRecords matching _historyCurrentXs index for index.
        MetricRecord record = _historyCurrentRecords[idx];

        // Vertical line at this point
        if (_historyHoverLine != null)
        {
            _historyHoverLine.X = _historyCurrentXs[idx];
            _historyHoverLine.IsVisible = true;
        }

        // Generate text based on hidden states of each data column (hidden columns not shown)
        List<string> lines = new() { record.Timestamp.ToString("yyyy-MM-dd HH:mm:ss") };
        // Visibility is keyed by the localized series label, and a missing key counts as hidden. A
        // null value also drops its line, so the box can end up showing only the timestamp.
        if (_historySeriesVisible.TryGetValue(Loc.T("輸入電壓 (V)"), out bool inputShown) && inputShown && record.InputVoltage.HasValue)
            lines.Add($"{Loc.T("輸入電壓")}: {record.InputVoltage:0.0} V");
        if (_historySeriesVisible.TryGetValue(Loc.T("輸出電壓 (V)"), out bool outputShown) && outputShown && record.OutputVoltage.HasValue)
            lines.Add($"{Loc.T("輸出電壓")}: {record.OutputVoltage:0.0} V");
        // Battery percent is estimated from the recorded battery voltage. A null estimate skips
        // the line.
        double? batteryPercent = EstimateBatteryPercent(record.BatteryVoltage);
        if (_historySeriesVisible.TryGetValue(Loc.T("電池容量 (%)"), out bool batteryShown) && batteryShown && batteryPercent.HasValue)
            lines.Add($"{Loc.T("電池容量")}: {batteryPercent:0}%");
        if (_historySeriesVisible.TryGetValue(Loc.T("負載 (%)"), out bool loadShown) && loadShown && record.LoadPercent.HasValue)
            lines.Add($"{Loc.T("負載")}: {record.LoadPercent}%");
        string text = string.Join("\n", lines);

        // Adjust box size to text, default above and to the right of the point, flip when near an edge
        Size textSize = TextRenderer.MeasureText(text, Font);
        // The extra 24 and 16 pixels match the label's 12+12 horizontal and 8+8 vertical padding,
        // so the measured text fits inside the docked label.
        _historyHoverBox.Size = new Size(textSize.Width + 24, textSize.Height + 16);
        // Example: pointer at (700, 30), box 150x60, plot 800 wide. boxX = 716 overflows (866 >
        // 800), so it flips to 534. boxY = -42 is above the top, so it moves below the pointer to
        // 46.
        int boxX = e.X + 16;
        int boxY = e.Y - _historyHoverBox.Height - 12;
        if (boxX + _historyHoverBox.Width > _historyFormsPlot.Width)
        {
            boxX = e.X - _historyHoverBox.Width - 16;
        }
        if (boxY < 0)
        {
            boxY = e.Y + 16;
        }
        _historyHoverBox.Location = new Point(boxX, boxY);
        // The label is created on the first hover and reused afterwards; only its text changes.
        if (_historyHoverBox.Controls.Count == 0)
        {
            Label lbl = new()
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 8, 12, 8),
                ForeColor = Color.FromArgb(50, 50, 50)
            };
            _historyHoverBox.Controls.Add(lbl);
        }
        ((Label)_historyHoverBox.Controls[0]).Text = text;

        _historyHoverBox.Visible = true;
        _historyHoverBox.Invalidate();
        // Redrawing the plot is what makes the moved vertical line appear.
        _historyFormsPlot.Refresh();
    }

    private void HideHistoryHoverInfo()
    {
        _historyHoverBox.Visible = false;
        // A redraw is needed only when there is a hover line to hide.
        if (_historyHoverLine != null)
        {
            _historyHoverLine.IsVisible = false;
            _historyFormsPlot.Refresh();
        }
    }

    // Page 2 - History Events: calendar on the left, day title and event list on the right
    private void BuildPageHistoryEvents()
    {
        const int contentWidth = 879;
        const int calendarWidth = 300;
        const int calendarHeight = 340;
        // Places the event list one PageX margin to the right of the calendar.
        const int rightListX = PageX + calendarWidth + PageX;
        int rightListWidth = contentWidth - calendarWidth - PageX;

        _historyCalendar.Size = new Size(calendarWidth, calendarHeight);
        _historyCalendar.Location = new Point(PageX, PageX);
        // Picking a day refilters the cached month. Changing the month re-queries the logger,
        // which also refreshes the day list.
        _historyCalendar.SelectedDateChanged += (_, _) => RefreshHistoryEventsForSelectedDay();
        _historyCalendar.DisplayedMonthChanged += (_, _) => RefreshHistoryCalendarMonth();
        _pageHistoryEvents.Controls.Add(_historyCalendar);

        _historyEventsDayLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _historyEventsDayLabel.ForeColor = ColorTextPrimary;
        _historyEventsDayLabel.AutoSize = true;
        _historyEventsDayLabel.Location = new Point(rightListX, 28);
        _pageHistoryEvents.Controls.Add(_historyEventsDayLabel);

        // Column width = header width, then the content column takes the remaining space
        const int timeColumnHeaderPadding = 20;
        const int categoryColumnHeaderPadding = 40;
        const int contentColumnMinWidth = 150;
        // The list is not on the form yet; it draws with the form's font, which it inherits.
        Font headerFont = Font;
        string tTime = Loc.T("時間");
        string tCategory = Loc.T("分類");
        string tContent = Loc.T("內容");
        // The time column is sized from a sample timestamp in the same format as the rows, not
        // from its header, with a floor of 130 pixels.
        int timeColumnWidth = Math.Max(130, TextRenderer.MeasureText("2026-07-30 12:34:56", headerFont).Width + timeColumnHeaderPadding);
        int categoryColumnWidth = Math.Max(90, TextRenderer.MeasureText(tCategory, headerFont).Width + categoryColumnHeaderPadding);
        // The content column takes what remains of the list width, less 4 pixels. Its 150-pixel
        // floor can push the total past the list width, which then scrolls horizontally.
        int contentColumnWidth = Math.Max(contentColumnMinWidth, rightListWidth - timeColumnWidth - categoryColumnWidth - 4);
        _historyLvEvents.Columns.Add(tTime, timeColumnWidth);
        _historyLvEvents.Columns.Add(tCategory, categoryColumnWidth);
        _historyLvEvents.Columns.Add(tContent, contentColumnWidth);
        _historyLvEvents.Location = new Point(rightListX, 60);
        _historyLvEvents.Size = new Size(rightListWidth, 304);

        ToolStripMenuItem copyItem = new(Loc.T("複製"));
        copyItem.Click += (_, _) => CopySelectedHistoryEvents();
        ToolStripMenuItem selectAllItem = new(Loc.T("全選"));
        selectAllItem.Click += (_, _) => SelectAllHistoryEvents();
        _historyEventsContextMenu.Items.Add(copyItem);
        _historyEventsContextMenu.Items.Add(selectAllItem);
        _historyLvEvents.ContextMenuStrip = _historyEventsContextMenu;
        // Mirrors the context menu. Marking the key as handled keeps the ListView's default
        // handling of these keys from also running.
        _historyLvEvents.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.C) { CopySelectedHistoryEvents(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.A) { SelectAllHistoryEvents(); e.Handled = true; }
        };
        _pageHistoryEvents.Controls.Add(_historyLvEvents);
    }

    private void RefreshHistoryCalendarMonth()
    {
        if (_dataLogger == null)
            return;

        DateTime monthStart = _historyCalendar.DisplayedMonth;
        // The month ends one second before monthStart plus one month, so the query covers the
        // whole displayed month.
        DateTime monthEnd = monthStart.AddMonths(1).AddSeconds(-1);
        // At most 5000 events are fetched for the month. Both the calendar marks and every day
        // list come from this cached result.
        _historyMonthEvents = _dataLogger.QueryEvents(monthStart, monthEnd, 5000);
        _historyCalendar.SetDaysWithEvents(_historyMonthEvents.Select(e => e.Timestamp.Date).Distinct());
        RefreshHistoryEventsForSelectedDay();
    }

    private void RefreshHistoryEventsForSelectedDay()
    {
        // The list is cleared before the null check, so with no selected day it stays empty and
        // the day label keeps its previous text.
        _historyLvEvents.Items.Clear();
        DateTime? selected = _historyCalendar.SelectedDate;
        if (selected == null)
            return;

        _historyEventsDayLabel.Text = Loc.CurrentLanguage switch
        {
            "en" => $"Events on {selected.Value:yyyy/MM/dd}",
            "es" => $"Eventos del {selected.Value:yyyy/MM/dd}",
            _ => $"{selected.Value:yyyy/MM/dd} 的事件記錄"
        };
        // Only events in the cached month result are considered; nothing is queried here.
        foreach (EventRecord evt in _historyMonthEvents.Where(e => e.Timestamp.Date == selected.Value.Date))
        {
            ListViewItem item = new ListViewItem(evt.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(evt.Category);
            item.SubItems.Add(evt.Message);
            _historyLvEvents.Items.Add(item);
        }

        // The "內容" column fills the remaining width, or widens to fit the longest message
        const int contentColumnMinWidth = 150;
        const int contentColumnWidthPadding = 20;
        int headerContentColumnWidth = Math.Max(contentColumnMinWidth,
            _historyLvEvents.Width - _historyLvEvents.Columns[0].Width - _historyLvEvents.Columns[1].Width - 4);
        // Widest message plus 20 pixels of padding, or 0 for an empty list so the header-based
        // width wins.
        int maxContentWidth = _historyLvEvents.Items.Count > 0
            ? _historyLvEvents.Items.Cast<ListViewItem>().Max(item =>
                TextRenderer.MeasureText(item.SubItems[2].Text, _historyLvEvents.Font).Width) + contentColumnWidthPadding
            : 0;
        // Example: a header-based width of 300 and a longest message of 420 give a content column
        // of 420.
        _historyLvEvents.Columns[2].Width = Math.Max(headerContentColumnWidth, maxContentWidth);
    }

    // 複製 選中的歷史事件 Clipboard
    private void CopySelectedHistoryEvents()
    {
        // With nothing selected the clipboard is left untouched.
        if (_historyLvEvents.SelectedItems.Count == 0) return;
        // Each selected row becomes its cell texts joined by tabs, and rows are joined by
        // newlines, so a paste into a spreadsheet splits into cells.
        IEnumerable<string> lines = _historyLvEvents.SelectedItems.Cast<ListViewItem>()
            .Select(item => string.Join("\t", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(si => si.Text)));
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    // 全選 History-event List
    private void SelectAllHistoryEvents()
    {
        foreach (ListViewItem item in _historyLvEvents.Items)
            item.Selected = true;
    }

    // Page 3 - Self-test: table on the left showing time + event content, chart on the right of the battery level (%) changes during the test
    private void BuildPageHistorySelfTest()
    {
        const int pageWidth = 879;
        const int leftListWidth = 340;
        const int topMargin = PageX;
        const int panelGap = 20;
        const int panelHeight = 500;
        int chartLeft = PageX + leftListWidth + panelGap;
        // With these constants chartWidth is 879-340-20 = 519, so the 200-pixel floor does not
        // apply.
        int chartWidth = Math.Max(200, pageWidth - leftListWidth - panelGap);

        // 左邊 time + Content list
        Font headerFont = Font;
        const int selfTestTimeColumnHeaderPadding = 20;
        string tTime = Loc.T("時間");
        string tContent = Loc.T("內容");
        int timeColumnWidth = Math.Max(120, TextRenderer.MeasureText("2026-07-30 12:34:56", headerFont).Width + selfTestTimeColumnHeaderPadding);
        // Example: a 130-pixel time column leaves 340-130-24 = 186 for content, above the
        // 100-pixel floor.
        int contentColumnWidth = Math.Max(100, leftListWidth - timeColumnWidth - 24);
        _historyLvSelfTest.Columns.Add(tTime, timeColumnWidth);
        _historyLvSelfTest.Columns.Add(tContent, contentColumnWidth);
        _historyLvSelfTest.Location = new Point(PageX, topMargin);
        _historyLvSelfTest.Size = new Size(leftListWidth, panelHeight);
        // Each selection change redraws the chart for the first selected row.
        _historyLvSelfTest.SelectedIndexChanged += (_, _) => RefreshSelfTestChartForSelection();

        ToolStripMenuItem copyItem = new(Loc.T("複製"));
        copyItem.Click += (_, _) => CopySelectedHistorySelfTest();
        ToolStripMenuItem selectAllItem = new(Loc.T("全選"));
        selectAllItem.Click += (_, _) => SelectAllHistorySelfTest();
        _historySelfTestContextMenu.Items.Add(copyItem);
        _historySelfTestContextMenu.Items.Add(selectAllItem);
        _historyLvSelfTest.ContextMenuStrip = _historySelfTestContextMenu;
        _historyLvSelfTest.KeyDown += (_, e) =>
        {
            if (e.Control && e.KeyCode == Keys.C) { CopySelectedHistorySelfTest(); e.Handled = true; }
            else if (e.Control && e.KeyCode == Keys.A) { SelectAllHistorySelfTest(); e.Handled = true; }
        };
        _pageHistorySelfTest.Controls.Add(_historyLvSelfTest);

        _selfTestChartPanel.Location = new Point(chartLeft, topMargin);
        _selfTestChartPanel.Size = new Size(chartWidth, panelHeight);
        _selfTestChartLabel.Text = Loc.T("點選左邊一筆自我測試紀錄,顯示該次測試的電池容量變化曲線");
        _selfTestChartPanel.Controls.Add(_selfTestFormsPlot);
        _selfTestChartPanel.Controls.Add(_selfTestChartLabel);
        _pageHistorySelfTest.Controls.Add(_selfTestChartPanel);
    }

    // 複製 選中的自我測試事件 Clipboard
    private void CopySelectedHistorySelfTest()
    {
        // With nothing selected the clipboard is left untouched.
        if (_historyLvSelfTest.SelectedItems.Count == 0) return;
        IEnumerable<string> lines = _historyLvSelfTest.SelectedItems.Cast<ListViewItem>()
            .Select(item => string.Join("\t", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(si => si.Text)));
        Clipboard.SetText(string.Join(Environment.NewLine, lines));
    }

    // 全選 Self-test-event List
    private void SelectAllHistorySelfTest()
    {
        foreach (ListViewItem item in _historyLvSelfTest.Items)
            item.Selected = true;
    }

    private TimeSpan SelectedHistoryRangeSpan()
    {
        // Index 0 to 3 map to 1 hour, 24 hours, 7 days and 30 days. Any other index, including -1
        // when nothing is selected, falls back to 24 hours.
        return _historyCmbRange.SelectedIndex switch
        {
            0 => TimeSpan.FromHours(1),
            1 => TimeSpan.FromHours(24),
            2 => TimeSpan.FromDays(7),
            3 => TimeSpan.FromDays(30),
            _ => TimeSpan.FromHours(24)
        };
    }

    private void LoadHistoryData()
    {
        if (_dataLogger == null)
            return;
        DateTime now = DateTime.Now;
        // The window ends at the current local time.
        DateTime start = now - SelectedHistoryRangeSpan();
        LoadHistoryChart(start, now);
        // The calendar follows its own displayed month, not the selected range.
        RefreshHistoryCalendarMonth();
        LoadHistorySelfTestLog(start, now);
    }

    // Match whether an event is a self-test event (covers the 自我測試 and 排程自我測試 categories)
    private static bool IsSelfTestEventCategory(string category) =>
        category == Loc.T("自我測試") || category == Loc.T("排程自我測試");

    // Whether the message records a cancelled self-test
    private static bool IsCancelTestMessage(string message) =>
        message.Contains("取消自測") || message.IndexOf("Cancel self-test", StringComparison.OrdinalIgnoreCase) >= 0;

    // Content column simplifies "place test duration" into for example '10 秒測試';
    // if it is a battery-dead test add '測試電池到低電壓';
    // otherwise keep the original
    private static string SimplifySelfTestContent(string message)
    {
        // Rules are tried in order and the first match wins. "10 Second" or "10-segundo" become
        // the 10-second label. "10 分鐘" fails this rule because it needs a seconds word, and falls
        // through to the minutes rule.
        if (Regex.IsMatch(message, @"10[\s-]*(秒|Second|segundo)", RegexOptions.IgnoreCase))
            return Loc.T("10 秒測試");
        // Example: "run 3 minute test" captures "3" and becomes "3-Minute Test" when the language
        // is English.
        Match match = Regex.Match(message, @"(\d+)\s*(分鐘|minute|minuto)", RegexOptions.IgnoreCase);
        if (match.Success)
        {
            string minutes = match.Groups[1].Value;
            return Loc.CurrentLanguage switch
            {
                "en" => $"{minutes}-Minute Test",
                "es" => $"Prueba de {minutes} Minutos",
                _ => $"{minutes} 分鐘測試"
            };
        }
        // Low-voltage wording is checked in Chinese, English and Spanish. Any message matching
        // none of the rules is shown unchanged.
        if (message.Contains("低電壓") || message.IndexOf("battery-low", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("batería baja", StringComparison.OrdinalIgnoreCase) >= 0)
            return Loc.T("測試電池到低電壓");
        return message;
    }

    private void LoadHistorySelfTestLog(DateTime from, DateTime to)
    {
        if (_dataLogger == null) return;
        _historyLvSelfTest.Items.Clear();
        // The 500-event cap applies before the category and cancel filters, so busy ranges can
        // yield fewer self-test rows.
        List<EventRecord> logs = _dataLogger.QueryEvents(from, to, 500)
            .Where(evt => IsSelfTestEventCategory(evt.Category) && !IsCancelTestMessage(evt.Message))
            .ToList();
        foreach (EventRecord evt in logs)
        {
            ListViewItem item = new(evt.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(SimplifySelfTestContent(evt.Message));
            // The chart lookup reads this DateTime back to locate the test run.
            item.Tag = evt.Timestamp;
            _historyLvSelfTest.Items.Add(item);
        }
        // The list was just cleared and has no selection, so this resets the chart to its prompt.
        RefreshSelfTestChartForSelection();
    }

    // Show battery level (%) line chart over time during selected test
    private void RefreshSelfTestChartForSelection()
    {
        if (_dataLogger == null) return;
        Plot plot = _selfTestFormsPlot.Plot;
        plot.Clear();
        // Clears axis rules left over from the previous plot before anything new is drawn.
        plot.Axes.Rules.Clear();

        if (_historyLvSelfTest.SelectedItems.Count == 0 ||
            _historyLvSelfTest.SelectedItems[0].Tag is not DateTime eventTime)
        {
            _selfTestChartLabel.Text = Loc.T("點選左邊一筆自我測試紀錄,顯示該次測試的電池容量變化曲線");
            _selfTestFormsPlot.Refresh();
            return;
        }

        // Look up test runs within two minutes of the event and take the one starting closest to it
        List<SelfTestRun> runs = _dataLogger.QuerySelfTestRuns(
            eventTime.AddMinutes(-2), eventTime.AddMinutes(2));
        // Example: an event at 10:00:30 with runs starting at 09:59:10 and 10:00:50 is 80 s and 20
        // s from each, so the later run is chosen. Outside the two-minute window no run is found.
        SelfTestRun run = runs.OrderBy(r => Math.Abs((r.StartTime - eventTime).TotalSeconds))
            .FirstOrDefault();

        if (run == null)
        {
            _selfTestChartLabel.Text = Loc.T("這筆紀錄沒有對應的測試曲線資料");
            plot.Title(Loc.T("沒有測試曲線資料"));
            _selfTestFormsPlot.Refresh();
            return;
        }

        // Metrics come from the run's own start-to-end window, not the event time.
        List<MetricRecord> records = _dataLogger.QueryMetrics(run.StartTime, run.EndTime);
        TimeSpan duration = run.EndTime - run.StartTime;
        _selfTestChartLabel.Text = Loc.CurrentLanguage switch
        {
            "en" => $"Test at {run.StartTime:yyyy/MM/dd HH:mm:ss} · duration {duration.TotalSeconds:0}s",
            "es" => $"Prueba el {run.StartTime:yyyy/MM/dd HH:mm:ss} · duración {duration.TotalSeconds:0}s",
            _ => $"測試時間:{run.StartTime:yyyy/MM/dd HH:mm:ss} · 持續 {duration.TotalSeconds:0} 秒"
        };

        if (records.Count == 0)
        {
            plot.Title(Loc.T("這段測試期間沒有數據記錄"));
            _selfTestFormsPlot.Refresh();
            return;
        }

        // Tests longer than 60 seconds use minutes on the X axis; shorter ones use seconds
        bool useMinutes = duration.TotalSeconds > 60;
        double[] xs = records
            .Select(r => (r.Timestamp - run.StartTime).TotalSeconds)
            .Select(sec => useMinutes ? sec / 60 : sec)
            .ToArray();
        double?[] batteryPercents = records
            .Select(r => EstimateBatteryPercent(r.BatteryVoltage))
            .ToArray();

        // Points use time elapsed since the run started, so every test's curve begins near zero on
        // the X axis.
        Scatter batterySeries = AddHistorySeries(plot, xs, batteryPercents, Loc.T("電池容量 (%)"));
        batterySeries.Color = ScottPlot.Color.FromColor(ColorDangerRed);
        batterySeries.MarkerSize = 4;

        plot.XLabel(useMinutes ? Loc.T("經過分鐘 (min)") : Loc.T("經過秒數 (s)"));
        plot.YLabel(Loc.T("電池容量 (%)"));
        plot.Title(Loc.T("自我測試 - 電池容量變化"));
        plot.Legend.IsVisible = false;
        // The axes are fitted to the plotted data after the axis rules were cleared earlier.
        plot.Axes.AutoScale();
        _selfTestFormsPlot.Refresh();
    }
}
