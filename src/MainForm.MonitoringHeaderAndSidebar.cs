/*
 * Covers the monitoring side of the main form: it turns each UPS status snapshot into logged
 * metrics, logged state changes, threshold alerts and email notices, fires scheduled power and
 * self-test tasks, and rebuilds the event log text box. Edge detection depends on fields that hold
 * the previous snapshot and the previous alert flags, so each handler compares the new status with
 * the last one and then overwrites that state. A null _dataLogger turns logging off and a null
 * _transport turns the schedule checks off. The rest builds the header controls and the sidebar
 * navigation, and the sub-pages and top-level pages must exist before they are collected into the
 * lookup structures used for switching.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using UpsMonitor.Logging;
using UpsMonitor.Protocols;

namespace UpsMonitor;
public partial class MainForm
{
    /// <summary>
    /// Rebuilds the read-only event log box from events in the last 24 hours, newest first, one
    /// line per event with a second-resolution timestamp.
    /// </summary>
    private void RefreshEventLogPanel()
    {
        if (_dataLogger == null)
            return;
        var events = _dataLogger.QueryEvents(DateTime.Now.AddDays(-1), DateTime.Now, 20);
        // Assigning Text resets the caret and selection, so they are saved first and put back only
        // when the user has focus in the box.
        var selectionStart = _txtEventLog.SelectionStart;
        var selectionLength = _txtEventLog.SelectionLength;
        var preserveFocusHighlight = _txtEventLog.Focused;
        _txtEventLog.Text = string.Join(Environment.NewLine, events
            .OrderByDescending(e => e.Timestamp)
            .Select(evt => $"{evt.Timestamp:yyyy/MM/dd HH:mm:ss}  {evt.Message}"));
        if (preserveFocusHighlight)
        {
            // The start is clamped because the new text can be shorter than the old one: a
            // selection at 500 with 300 characters of new text starts at 300.
            _txtEventLog.SelectionStart = Math.Min(selectionStart, _txtEventLog.TextLength);
            _txtEventLog.SelectionLength = selectionLength;
        }
    }

    /// <summary>
    /// Fires each enabled power task whose weekday matches and whose shutdown time falls in the
    /// minute ending at now; tasks run one after another, each awaited in turn.
    /// </summary>
    private async Task CheckScheduledPowerAsync(DateTime now)
    {
        if (_transport == null)
            return;

        foreach (var task in _scheduleStore.Tasks)
        {
            if (!task.Enabled || !task.Days.Contains(now.DayOfWeek))
                continue;
            // A null LastTriggeredDate compares as not equal, so a task that has never fired
            // passes this check.
            if (task.LastTriggeredDate?.Date == now.Date)
                continue;

            // Window example: ShutdownTime 22:30 and now 22:30:40 gives 40 s, which fires;
            // 22:31:05 gives 65 s, which is skipped, so a check that misses the whole minute
            // misses that day. The subtraction does not wrap at midnight.
            var timeDifference = now.TimeOfDay - task.ShutdownTime;
            if (timeDifference < TimeSpan.Zero || timeDifference > TimeSpan.FromMinutes(1))
                continue;

            await TriggerScheduledPowerAsync(task, now);
        }
    }

    /// <summary>
    /// Adds the time to today's midnight and prints it as 24-hour hours and minutes; a span past 24
    /// h rolls over, so 25:15 prints 01:15.
    /// </summary>
    private static string FormatTimeOfDay(TimeSpan time)
    {
        var dt = DateTime.Today.Add(time);
        return dt.ToString("HH:mm");
    }

    /// <summary>
    /// Same day, once-per-day and one-minute window rules as the power check, applied to self-test
    /// tasks and their TestTime.
    /// </summary>
    private async Task CheckScheduledSelfTestAsync(DateTime now)
    {
        if (_transport == null)
            return;

        foreach (var task in _scheduleStore.SelfTestTasks)
        {
            if (!task.Enabled || !task.Days.Contains(now.DayOfWeek))
                continue;
            if (task.LastTriggeredDate?.Date == now.Date)
                continue;

            var timeDifference = now.TimeOfDay - task.TestTime;
            if (timeDifference < TimeSpan.Zero || timeDifference > TimeSpan.FromMinutes(1))
                continue;

            await TriggerScheduledSelfTestAsync(task, now);
        }
    }

    /// <summary>
    /// Marks the task as fired and saves before sending anything, so a failed command is not
    /// retried the same day.
    /// </summary>
    private async Task TriggerScheduledSelfTestAsync(ScheduledSelfTestTask task, DateTime now)
    {
        task.LastTriggeredDate = now.Date;
        _scheduleStore.Save();

        var reason = Loc.CurrentLanguage switch
        {
            "en" => $"Scheduled self-test triggered: {task.DaysDisplayText()} at {FormatTimeOfDay(task.TestTime)}, {task.TestTypeDisplayText()}",
            "es" => $"Autoprueba programada activada: {task.DaysDisplayText()} a las {FormatTimeOfDay(task.TestTime)}, {task.TestTypeDisplayText()}",
            _ => $"排程自我測試觸發:{task.DaysDisplayText()} {FormatTimeOfDay(task.TestTime)},{task.TestTypeDisplayText()}",
        };
        _dataLogger?.LogEvent(Loc.T("排程自我測試"), reason, now);
        RefreshEventLogPanel();

        // Battery tests go through the shared self-test path and return here, without the poll
        // timer restart or grace window set below.
        if (task.TestType == ScheduledSelfTestType.BatteryTest)
        {
            await TriggerSelfTestAsync();
            return;
        }

        // The transport is captured so that, after each await, a replaced or cleared _transport
        // can be detected and no message is shown for a connection that is gone.
        var transport = _transport;
        if (transport == null)
            return;

        try
        {
            await SendCommandLockedAsync(transport, MegatecCommands.TestForMinutes(task.TestMinutes), 2000);
            if (!ReferenceEquals(_transport, transport))
                return;
            ShowMessage(reason);
        }
        catch (TimeoutException)
        {
            if (!ReferenceEquals(_transport, transport))
                return;
            ShowMessage(reason);
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_transport, transport))
                return;
            ShowMessage(Loc.T("排程自我測試指令送出失敗: ") + ex.Message);
            _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("排程自我測試指令送出失敗: ") + ex.Message, now);
            RefreshEventLogPanel();
            // Other failures are shown and logged and then return, so no grace window is set.
            return;
        }

        // Stopping and starting a running timer restarts its interval, so the next poll is a full
        // interval away from the command.
        if (_pollTimer.Enabled)
        {
            _pollTimer.Stop();
            _pollTimer.Start();
        }
        // The grace end is the test length plus 15 s: a 10-minute test sent at 14:00:00 gives
        // 14:10:15.
        _selfTestGraceUntil = DateTime.Now.AddMinutes(task.TestMinutes).AddSeconds(15);
    }

    /// <summary>
    /// Logs a metric on the first call, on every call while a test runs, and otherwise only once
    /// MetricLogInterval has passed since the last logged one.
    /// </summary>
    private void LogMetricIfDue(UpsStatus status, DateTime now)
    {
        if (_dataLogger == null)
            return;

        if (!status.TestInProgress && _lastMetricLogTime.HasValue)
        {
            if (now - _lastMetricLogTime.Value < MetricLogInterval)
                return;
        }

        _dataLogger.LogMetric(status, now);
        _lastMetricLogTime = now;
    }

    /// <summary>
    /// Logs rising and falling edges of the status flags against the previous snapshot; the first
    /// call only stores the baseline, so nothing is logged for it.
    /// </summary>
    private void LogStatusTransitions(UpsStatus status, DateTime now)
    {
        if (_dataLogger == null)
            return;

        if (_previousStatus != null)
        {
            LogTransition(_previousStatus.UtilityFailImmediate, status.UtilityFailImmediate, Loc.T("市電中斷"), Loc.T("市電恢復"), now);

            // Email goes out only on the edge of a utility failure or its recovery, not on every
            // snapshot where it holds.
            if (!_previousStatus.UtilityFailImmediate && status.UtilityFailImmediate)
            {
                SendEmailNotificationFireAndForget(Loc.T("UPS 告警:市電中斷"), Loc.T("市電中斷,UPS 已切換為電池供電。"));
            }
            else if (_previousStatus.UtilityFailImmediate && !status.UtilityFailImmediate)
            {
                SendEmailNotificationFireAndForget(Loc.T("UPS 通知:市電恢復"), Loc.T("市電已恢復正常供電。"));
            }
            LogTransition(_previousStatus.BatteryLow, status.BatteryLow, Loc.T("電池低電量"), Loc.T("電池電量恢復正常"), now);
            LogTransition(_previousStatus.BypassActive, status.BypassActive, Loc.T("Bypass 啟動"), Loc.T("Bypass 解除"), now);
            LogTransition(_previousStatus.UpsFailed, status.UpsFailed, Loc.T("UPS 故障"), Loc.T("UPS 故障解除"), now);

            // A self-test run is logged only when its start was seen; a test already running at
            // the first snapshot never gets a start, so its end is not logged.
            if (!_previousStatus.TestInProgress && status.TestInProgress)
            {
                _selfTestRunStart = now;
            }
            else if (_previousStatus.TestInProgress && !status.TestInProgress && _selfTestRunStart.HasValue)
            {
                _dataLogger.LogSelfTestRun(_selfTestRunStart.Value, now);
                _selfTestRunStart = null;
            }
        }

        // Stored after every comparison so the next call compares against this snapshot.
        _previousStatus = status;
    }

    /// <summary>
    /// Logs onMessage for a false-to-true change and offMessage for true-to-false; an unchanged
    /// value logs nothing.
    /// </summary>
    private void LogTransition(bool before, bool after, string onMessage, string offMessage, DateTime now)
    {
        if (!before && after)
        {
            _dataLogger?.LogEvent(Loc.T("狀態變化"), onMessage, now);
        }
        else if (before && !after)
        {
            _dataLogger?.LogEvent(Loc.T("狀態變化"), offMessage, now);
        }
    }

    /// <summary>
    /// Works out each threshold flag, colours the dots, values and gauges, logs edges, shows one
    /// box for newly raised alerts and handles the critical battery voltage case, then stores the
    /// flags for the next call.
    /// </summary>
    private void UpdateThresholdWarnings(UpsStatus status, DateTime now)
    {
        string AlertText(string en, string es, string zh) => Loc.CurrentLanguage switch
        {
            "en" => en,
            "es" => es,
            _ => zh,
        };

        // A missing reading counts as not over the limit; limits are inclusive, so 80% load with
        // an 80% limit is high.
        var loadHigh = _settings.LoadWarningEnabled
            && status.OutputCurrentPercent.HasValue
            && status.OutputCurrentPercent.Value >= _settings.LoadWarningPercent;
        var tempHigh = _settings.TemperatureWarningEnabled
            && DisplayTemperature(status.Temperature) >= _settings.TemperatureWarningCelsius;
        var inputVoltageHigh = _settings.InputVoltageWarningEnabled
            && status.InputVoltage.HasValue
            && status.InputVoltage.Value >= _settings.InputVoltageWarningVolt;
        var outputVoltageHigh = _settings.OutputVoltageWarningEnabled
            && status.OutputVoltage.HasValue
            && status.OutputVoltage.Value >= _settings.OutputVoltageWarningVolt;
        var frequencyHigh = _settings.FrequencyWarningEnabled
            && status.InputFrequency.HasValue
            && status.InputFrequency.Value >= _settings.FrequencyWarningHz;
        // Battery charge is estimated from voltage and uses less-or-equal, so an estimate of 20
        // with a 20% limit is low.
        var batteryPercent = EstimateBatteryPercent(status.BatteryVoltage);
        var batteryCapacityLow = _settings.BatteryCapacityWarningEnabled
            && batteryPercent.HasValue
            && batteryPercent.Value <= _settings.BatteryCapacityWarningPercent;

        _dotLoadHigh.SetColor(loadHigh ? ColorAccentAmber : ColorDotInactive);
        _dotTempHigh.SetColor(tempHigh ? ColorAccentAmber : ColorDotInactive);
        _valLoad.ForeColor = loadHigh ? ColorAccentAmber : ColorTextPrimary;
        _valTemperature.ForeColor = tempHigh ? ColorAccentAmber : ColorTextPrimary;

        _gaugeLoad.ForceAlert = loadHigh;
        _gaugeTemperature.ForceAlert = tempHigh;
        _gaugeInputVoltage.ForceAlert = inputVoltageHigh;
        _gaugeOutputVoltage.ForceAlert = outputVoltageHigh;
        _gaugeFrequency.ForceAlert = frequencyHigh;
        _gaugeBatteryCapacity.ForceAlert = batteryCapacityLow;

        var newlyTriggeredAlerts = new List<string>();

        // Logs each edge and collects only the newly raised alerts, so one dialog lists them all
        // rather than one per alert.
        void TrackAlert(bool before, bool after, string onMessage, string offMessage)
        {
            LogTransition(before, after, onMessage, offMessage, now);
            if (!before && after)
                newlyTriggeredAlerts.Add(onMessage);
        }

        TrackAlert(_previousLoadHigh, loadHigh,
            AlertText($"Load exceeds {_settings.LoadWarningPercent}%", $"La carga supera el {_settings.LoadWarningPercent}%", $"負載超過 {_settings.LoadWarningPercent}%"),
            Loc.T("負載恢復正常"));
        TrackAlert(_previousTempHigh, tempHigh,
            AlertText($"Temperature exceeds {_settings.TemperatureWarningCelsius:0.#}°C", $"La temperatura supera {_settings.TemperatureWarningCelsius:0.#}°C", $"溫度超過 {_settings.TemperatureWarningCelsius:0.#}°C"),
            Loc.T("溫度恢復正常"));
        TrackAlert(_previousInputVoltageHigh, inputVoltageHigh,
            AlertText($"Input voltage exceeds {_settings.InputVoltageWarningVolt:0.#}V", $"El voltaje de entrada supera {_settings.InputVoltageWarningVolt:0.#}V", $"輸入電壓超過 {_settings.InputVoltageWarningVolt:0.#}V"),
            Loc.T("輸入電壓恢復正常"));
        TrackAlert(_previousOutputVoltageHigh, outputVoltageHigh,
            AlertText($"Output voltage exceeds {_settings.OutputVoltageWarningVolt:0.#}V", $"El voltaje de salida supera {_settings.OutputVoltageWarningVolt:0.#}V", $"輸出電壓超過 {_settings.OutputVoltageWarningVolt:0.#}V"),
            Loc.T("輸出電壓恢復正常"));
        TrackAlert(_previousFrequencyHigh, frequencyHigh,
            AlertText($"Input frequency exceeds {_settings.FrequencyWarningHz:0.#}Hz", $"La frecuencia de entrada supera {_settings.FrequencyWarningHz:0.#}Hz", $"輸入頻率超過 {_settings.FrequencyWarningHz:0.#}Hz"),
            Loc.T("輸入頻率恢復正常"));
        TrackAlert(_previousBatteryCapacityLow, batteryCapacityLow,
            AlertText($"Battery charge is below {_settings.BatteryCapacityWarningPercent}%", $"El nivel de carga de la batería está por debajo del {_settings.BatteryCapacityWarningPercent}%", $"電池容量低於 {_settings.BatteryCapacityWarningPercent}%"),
            Loc.T("電池容量恢復正常"));

        if (newlyTriggeredAlerts.Count > 0)
        {
            // The box is modal, so this method waits here and the previous flags are stored only
            // after it is dismissed.
            MessageBox.Show(
                this,
                string.Join(Environment.NewLine, newlyTriggeredAlerts),
                Loc.T("UPS 告警提醒"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        // The cutoff scales 11 V by the rated multiplier: a multiplier of 2 gives 22 V, and 21.9 V
        // counts as critical while 22.0 V does not.
        var batteryShutoffVoltage = 11d * GetRatedBatteryVoltageMultiplier();
        var batteryCritical = status.BatteryVoltage.HasValue && status.BatteryVoltage.Value < batteryShutoffVoltage;
        // Only the rising edge raises the message, a 5-second tray balloon, a log entry and an
        // email; recovery is only logged.
        if (batteryCritical && !_previousBatteryVoltageCritical)
        {
            var msg = Loc.T("電池電壓過低,請盡快關閉裝置或將 UPS 接上市電。");
            ShowMessage(msg);
            _trayIcon.ShowBalloonTip(5000, Loc.T("UPS 電池電壓過低警告"), msg, ToolTipIcon.Warning);
            _dataLogger?.LogEvent(Loc.T("狀態變化"), msg, now);
            SendEmailNotificationFireAndForget(Loc.T("UPS 電池電壓過低警告"), msg);
        }
        else if (!batteryCritical && _previousBatteryVoltageCritical)
        {
            _dataLogger?.LogEvent(Loc.T("狀態變化"), Loc.T("電池電壓恢復正常"), now);
        }

        // These become the before values for edge detection on the next call.
        _previousLoadHigh = loadHigh;
        _previousTempHigh = tempHigh;
        _previousInputVoltageHigh = inputVoltageHigh;
        _previousOutputVoltageHigh = outputVoltageHigh;
        _previousFrequencyHigh = frequencyHigh;
        _previousBatteryCapacityLow = batteryCapacityLow;
        _previousBatteryVoltageCritical = batteryCritical;
    }

    /// <summary>
    /// Lays out the header: logo or text fallback on the left, hero panel in the middle, and the
    /// right panel with connection status, buttons and event log.
    /// </summary>
    private void BuildHeader()
    {
        _picLogo.Location = new Point(22, 12);
        _picLogo.Size = new Size(150, 70);
        _picLogo.Visible = _logoImage != null;
        // Draws the logo scaled to fit and centred: a 300x70 image in the 150x70 box scales by 0.5
        // to 150x35 at y 17.5.
        _picLogo.Paint += (_, e) =>
        {
            if (_logoImage == null)
                return;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var scale = Math.Min(
                _picLogo.Width / (float)_logoImage.Width,
                _picLogo.Height / (float)_logoImage.Height);
            var width = _logoImage.Width * scale;
            var height = _logoImage.Height * scale;
            var x = (_picLogo.Width - width) / 2f;
            var y = (_picLogo.Height - height) / 2f;
            e.Graphics.DrawImage(_logoImage, x, y, width, height);
        };

        _lblLogoFallback.Text = "Contoso PowerLink";
        _lblLogoFallback.Font = new Font("Segoe UI", 19.5f, FontStyle.Bold | FontStyle.Italic);
        _lblLogoFallback.ForeColor = ColorBrandAccent;
        _lblLogoFallback.AutoSize = true;
        _lblLogoFallback.Location = new Point(22, 24);
        // Exactly one of the logo and the fallback label is visible, depending on whether a logo
        // image loaded.
        _lblLogoFallback.Visible = _logoImage == null;

        BuildHero();
        _heroPanel.Location = new Point(190, 25);
        _heroPanel.Size = new Size(420, 100);
        _headerPanel.Controls.Add(_heroPanel);

        _headerPanel.Controls.Add(_picLogo);
        _headerPanel.Controls.Add(_lblLogoFallback);

        _headerPanel.Controls.Add(_headerRightPanel);

        _headerPanel.Controls.Add(_headerBottomBorder);
        // Brought to the front so they draw above other header controls that may overlap them.
        _picLogo.BringToFront();
        _lblLogoFallback.BringToFront();

        _btnConnect.Text = Loc.T("連線");
        _btnConnect.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        _btnConnect.Size = new Size(130, 32);
        // Right-aligned with a 4 px margin, which reads _headerRightPanel.Width, so that panel
        // must be sized before this runs.
        _btnConnect.Location = new Point(_headerRightPanel.Width - _btnConnect.Width - 4, 4);
        _btnConnect.FlatStyle = FlatStyle.Flat;
        _btnConnect.FlatAppearance.BorderSize = 0;
        _btnConnect.BackColor = ColorBrandAccent;
        _btnConnect.ForeColor = Color.White;
        _btnConnect.Cursor = Cursors.Hand;
        UiKit.ApplyRoundedRegion(_btnConnect, 8f);
        // Each rounded button is recorded with its radius in _roundedButtons.
        _roundedButtons.Add((_btnConnect, 8f));

        _languageMenu.Items.Add("繁體中文", null, (_, _) => SwitchLanguage("zh"));
        _languageMenu.Items.Add("English", null, (_, _) => SwitchLanguage("en"));
        _languageMenu.Items.Add("Español", null, (_, _) => SwitchLanguage("es"));
        // Worked out once here and captured by the Paint handler, so the button shows the language
        // active when the header was built.
        var languageAbbrev = Loc.CurrentLanguage switch
        {
            "en" => "EN",
            "es" => "ES",
            _ => "中文",
        };

        // Empty text because the Paint handler draws the globe icon and the abbreviation itself.
        _btnLanguage.Text = "";
        _btnLanguage.Size = new Size(68, 32);
        _btnLanguage.Location = new Point(_btnConnect.Location.X - _btnLanguage.Width - 8, 4);
        _btnLanguage.FlatStyle = FlatStyle.Flat;
        _btnLanguage.FlatAppearance.BorderSize = 1;
        _btnLanguage.FlatAppearance.BorderColor = ColorCardBorder;
        _btnLanguage.BackColor = Color.White;
        _btnLanguage.ForeColor = Color.Black;
        _btnLanguage.Cursor = Cursors.Hand;
        _btnLanguage.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var midY = _btnLanguage.Height / 2f;
            const float globeCenterX = 17f;
            const float langGlobeRadius = 8f;
            using var strokePen = new Pen(Color.Black, 1.3f);
            // Globe centred at x 17, radius 8: an outer circle, a narrower ellipse for the
            // meridian and a line across for the equator.
            g.DrawEllipse(strokePen, globeCenterX - langGlobeRadius, midY - langGlobeRadius, langGlobeRadius * 2f, langGlobeRadius * 2f);
            g.DrawEllipse(strokePen, globeCenterX - langGlobeRadius / 2.4f, midY - langGlobeRadius, langGlobeRadius / 1.2f, langGlobeRadius * 2f);
            g.DrawLine(strokePen, globeCenterX - langGlobeRadius, midY, globeCenterX + langGlobeRadius, midY);

            using var abbrevFont = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            using var abbrevBrush = new SolidBrush(Color.Black);
            var textSize = g.MeasureString(languageAbbrev, abbrevFont);
            // The abbreviation starts 6 px past the globe's right edge at x 31 and is centred
            // vertically.
            var textX = globeCenterX + langGlobeRadius + 6f;
            g.DrawString(languageAbbrev, abbrevFont, abbrevBrush, textX, midY - textSize.Height / 2f);
        };
        // The menu opens just below the button's left edge.
        _btnLanguage.Click += (_, _) => _languageMenu.Show(_btnLanguage, new Point(0, _btnLanguage.Height));
        UiKit.ApplyRoundedRegion(_btnLanguage, 8f);
        _roundedButtons.Add((_btnLanguage, 8f));

        _dotConnection.DotColor = ColorDotInactive;
        _dotConnection.Location = new Point(8, 14);

        _lblConnectionStatus.Text = Loc.T("未連線");
        _lblConnectionStatus.Font = new Font("Segoe UI", 10f);
        _lblConnectionStatus.ForeColor = ColorTextMuted;
        _lblConnectionStatus.AutoSize = true;
        _lblConnectionStatus.Location = new Point(22, 10);

        _lblDeviceSub.Text = _connectedDeviceLabel;
        _lblDeviceSub.Font = new Font("Segoe UI", 9f);
        _lblDeviceSub.ForeColor = ColorTextMuted;
        _lblDeviceSub.AutoSize = true;
        _lblDeviceSub.Location = new Point(8, 32);

        _txtEventLog.Font = new Font("Segoe UI", 9.5f);
        _txtEventLog.BorderStyle = BorderStyle.FixedSingle;
        _txtEventLog.BackColor = Color.FromArgb(250, 250, 251);
        _txtEventLog.ForeColor = ColorTextPrimary;
        // Sits under the status row and spans the right panel's full width.
        _txtEventLog.Location = new Point(0, 32);
        _txtEventLog.Size = new Size(_headerRightPanel.Width, 104);
        _txtEventLog.Multiline = true;
        _txtEventLog.ReadOnly = true;
        _txtEventLog.ScrollBars = ScrollBars.Both;
        _txtEventLog.WordWrap = false;
        _txtEventLog.Cursor = Cursors.IBeam;
        // The box is read-only, so the caret is hidden every time it gains focus.
        _txtEventLog.GotFocus += (_, _) => UiKit.HideCaret(_txtEventLog);

        _headerRightPanel.Controls.Add(_txtEventLog);
        _headerRightPanel.Controls.Add(_lblConnectionStatus);
        _headerRightPanel.Controls.Add(_dotConnection);
        _headerRightPanel.Controls.Add(_btnConnect);
        _headerRightPanel.Controls.Add(_btnLanguage);
    }

    /// <summary>
    /// Registers the sidebar items, builds every page, maps keys to pages and shows the status page
    /// with its first sub-page.
    /// </summary>
    private void BuildSidebarAndPages()
    {
        // These keys must match the _topLevelPages keys below.
        _sidebarNav.AddTopLevelItem("current-status", Loc.T("當前狀態"), null);
        _sidebarNav.AddTopLevelItem("device-control", Loc.T("設備控制"), null);
        _sidebarNav.AddTopLevelItem("alert-thresholds", Loc.T("告警閾值"), null);
        _sidebarNav.AddTopLevelItem("schedule", Loc.T("排程設定"), null);
        _sidebarNav.AddTopLevelItem("shutdown-settings", Loc.T("關機設定"), null);
        _sidebarNav.AddTopLevelItem("email-settings", Loc.T("Email 通知設定"), null);
        _sidebarNav.AddTopLevelItem("history", Loc.T("歷史紀錄"), null);
        _sidebarNav.AddTopLevelItem("basic-info", Loc.T("基本資訊"), null);
        _sidebarNav.ItemSelected += SelectSidebarPage;

        _pageCurrentStatus.Controls.Add(_subPageHost);
        _pageCurrentStatus.Controls.Add(_subTabBar);

        _subTabBar.SelectedIndexChanged += (_, _) => SelectSubPage(_subTabBar.SelectedIndex);

        BuildPageDiagram();
        BuildPageGauges();
        BuildPageTrend();
        // Array order sets sub-page indexes; SelectSubPage treats index 2 as the trend page.
        _subPages = new[] { _pageDiagram, _pageGauges, _pageTrend };
        foreach (var page in _subPages)
            _subPageHost.Controls.Add(page);

        BuildPageBasicInfo();
        BuildPageDeviceControl();
        BuildPageAlertThresholds();
        BuildPageShutdownSettings();
        BuildPageEmailSettings();
        BuildPageHistory();
        BuildPageSchedule();

        // Top-level pages must be built above before they go into this map.
        _topLevelPages = new Dictionary<string, Panel>
        {
            ["current-status"] = _pageCurrentStatus,
            ["basic-info"] = _pageBasicInfo,
            ["device-control"] = _pageDeviceControl,
            ["schedule"] = _pageSchedule,
            ["alert-thresholds"] = _pageAlertThresholds,
            ["shutdown-settings"] = _pageShutdownSettings,
            ["email-settings"] = _pageEmailSettings,
            ["history"] = _pageHistory
        };
        foreach (var page in _topLevelPages.Values)
            _pageHost.Controls.Add(page);

        BuildMessage();

        // The status page and first sub-page are shown here directly.
        _sidebarNav.SetSelected("current-status");
        SelectSidebarPage("current-status");
        SelectSubPage(0);
    }

    /// <summary>
    /// Shows only the page for the key, so an unknown key hides them all; history data is reloaded
    /// each time that page is chosen.
    /// </summary>
    private void SelectSidebarPage(string key)
    {
        foreach (var pair in _topLevelPages)
            pair.Value.Visible = pair.Key == key;
        if (key == "history")
            LoadHistoryData();
    }

    /// <summary>
    /// Shows only the sub-page at the index, so an index out of range hides all; index 2 also
    /// refreshes the trend chart.
    /// </summary>
    private void SelectSubPage(int index)
    {
        for (var i = 0; i < _subPages.Length; i++)
            _subPages[i].Visible = i == index;
        if (index == 2)
            RefreshTrendChart();
    }
}
