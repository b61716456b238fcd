/*
 * Runs the form's startup sequence, polls the UPS for status, and fires scheduled
 * shutdown-and-restore commands, all on a partial MainForm whose fields the methods share.
 * PollAsync sends a status inquiry over the current transport and on success parses it, updates
 * the UI and runs the logging, threshold, schedule and auto-shutdown checks. On failure it sorts
 * the exception into a few cases that may reopen the transport, show and log a message, or
 * disconnect. Poll outcomes rest on timestamp fields that mark the start of failure streaks and
 * grace windows, and on _transport and _connectionEpoch, which tell a poll whether its connection
 * was replaced while it awaited. TriggerScheduledPowerAsync persists the trigger date before it
 * sends the shutdown command.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using HidSharp;

namespace UpsMonitor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Awaits the auto-reconnect, then starts a background task for USB selective suspend
        /// without waiting for it.
        /// </summary>
        private async void MainForm_Load(object? sender, EventArgs e)
        {
            if (Program.StartMinimizedToTray)
            {
                MinimizeToTray();
            }

            ActiveControl = _btnConnect;

            // Resetting each page's scroll position to the origin makes every page open scrolled
            // to the top.
            foreach (var panel in new[] { _pageDiagram, _pageGauges, _pageBasicInfo, _pageDeviceControl, _pageSchedule, _pageAlertThresholds, _pageShutdownSettings, _pageEmailSettings, _pageHistory })
            {
                panel.AutoScrollPosition = new Point(0, 0);
            }

            AppUpdater.CheckForUpdatesAsync(manual: false);

            await AutoReconnectIfDisconnectedAsync();

            // Fire-and-forget on the thread pool, so the form stays responsive and exceptions from
            // this task are not observed here. The event is logged only when the result is neither
            // Ok nor Disabled: a declined elevation gets its own message, and any other result
            // gets the generic failure message.
            _ = Task.Run(() =>
            {
                var result = UsbPowerManagement.EnsureDisabled();
                if (result == UsbSelectiveSuspendResult.Ok || result == UsbSelectiveSuspendResult.Disabled) return;

                var message = result == UsbSelectiveSuspendResult.UserDeclinedElevation
                    ? Loc.T("USB 選擇性暫停設定目前仍為啟用(使用者未授權提升權限)。")
                    : Loc.T("嘗試停用 USB 選擇性暫停設定失敗。");
                _dataLogger?.LogEvent(Loc.T("USB 電源管理"), message, DateTime.Now);
            });
        }

        /// <summary>
        /// Small round status light; SetColor stores the color and invalidates the control so
        /// OnPaint redraws it.
        /// </summary>
        private class DotIndicator : Panel
        {
            public Color DotColor { get; set; } = Color.Gray;

            public DotIndicator()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Size = new Size(10, 10);
                BackColor = Color.Transparent;
            }

            public void SetColor(Color color)
            {
                DotColor = color;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var brush = new SolidBrush(DotColor);
                // Subtracting one keeps the anti-aliased edge inside the client area; at the
                // default 10x10 the ellipse spans 0 to 9.
                e.Graphics.FillEllipse(brush, 0, 0, Width - 1, Height - 1);
            }
        }

        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }
        }

        /// <summary>
        /// Single poll cycle; it returns at once if no transport is open or another poll is still
        /// running.
        /// </summary>
        private async Task PollAsync()
        {
            // The captured transport is compared with _transport after each await; a mismatch
            // means a disconnect or reconnect happened meanwhile, and the result is dropped.
            var transportWhenStarted = _transport;
            if (transportWhenStarted is null || _pollInFlight) return;
            _pollInFlight = true;
            // The finally block clears _pollInFlight only if the epoch is unchanged, so a poll
            // from an older connection never clears the flag for a newer one.
            var epochWhenStarted = _connectionEpoch;
            try
            {
                UpsStatus? status = null;
                try
                {
                    _softFailureStreakStartedAt ??= DateTime.Now;
                    // The command's time budget is whatever remains of the reset threshold since
                    // the current failure streak began. For example, with a 10 s threshold and a
                    // streak that started 3 s ago, it gets 7 s; a negative remainder is clamped to
                    // zero.
                    var softFailureDeadline = _softFailureStreakStartedAt.Value.AddSeconds(ResetThresholdSeconds);
                    var remainingBudget = softFailureDeadline - DateTime.Now;
                    if (remainingBudget < TimeSpan.Zero) remainingBudget = TimeSpan.Zero;
                    var raw = await SendCommandLockedAsync(transportWhenStarted, MegatecCommands.StatusInquiry(), 0, remainingBudget);
                    if (_transport != transportWhenStarted) return;
                    status = UpsStatus.Parse(raw);
                    // A successful parse clears every failure streak and the connect grace window.
                    _consecutivePollFailures = 0;
                    _softFailureStreakStartedAt = null;
                    _hasResetSinceLastSuccess = false;
                    _noResponseStreakStartedAt = null;
                    _connectGraceUntil = null;
                    // The connected event is logged only on the first success after connecting.
                    if (!_firstPollSucceeded)
                    {
                        _dataLogger?.LogEvent(Loc.T("連線"), Loc.T("已連線"), DateTime.Now);
                        RefreshEventLogPanel();
                    }
                    _firstPollSucceeded = true;
                    _dotConnection.SetColor(ColorAccentGreen);
                    _lblConnectionStatus.Text = Loc.T("已連線");
                    _lblConnectionStatus.ForeColor = ColorAccentGreen;

                    var wasInBatteryLowTest = _batteryLowTestActive;
                    _batteryLowTestActive = status.TestInProgress;
                    // The start time is recorded only when TestInProgress turns on, and it is
                    // cleared when the test ends; the failure path grants grace for
                    // BatteryLowTestMaxGraceMinutes from this time.
                    if (_batteryLowTestActive && !wasInBatteryLowTest) _batteryLowTestStartedAt = DateTime.Now;
                    else if (!_batteryLowTestActive) _batteryLowTestStartedAt = null;

                    UpdateStatusUi(status);
                    _powerFlowPanel.UpdateStatus(status, _lblDeviceSub.Text);
                    ShowMessage(string.Empty);

                    // A single timestamp is used so every check judges the same instant.
                    var now = DateTime.Now;
                    LogMetricIfDue(status, now);
                    LogStatusTransitions(status, now);
                    UpdateThresholdWarnings(status, now);
                    await CheckScheduledPowerAsync(now);
                    await CheckScheduledSelfTestAsync(now);
                    CheckAutoShutdown(status);
                    CheckBrandLock();
                    RefreshEventLogPanel();

                    // The trend chart is redrawn only while sub-tab index 2 is selected and the
                    // status page is visible.
                    if (_subTabBar.SelectedIndex == 2 && _pageCurrentStatus.Visible) RefreshTrendChart();
                }
                catch (Exception ex)
                {
                    // Cancellation ends the poll without counting it as a failure.
                    if (ex is OperationCanceledException) return;
                    if (_transport != transportWhenStarted) return;
                    // A success clears the streak start, so a later step that throws starts a new one.
                    _softFailureStreakStartedAt ??= DateTime.Now;
                    // Inside the connect grace window, failures are neither shown nor counted.
                    // Once the streak reaches the reset threshold, the transport is reopened,
                    // reopen errors are swallowed, and the streak restarts.
                    if (_connectGraceUntil is { } connectGrace && DateTime.Now < connectGrace)
                    {
                        if (DateTime.Now - _softFailureStreakStartedAt!.Value >= TimeSpan.FromSeconds(ResetThresholdSeconds))
                        {
                            try { await ReopenTransportLockedAsync(transportWhenStarted); }
                            catch { }
                            if (_transport != transportWhenStarted) return;
                            _softFailureStreakStartedAt = DateTime.Now;
                            _hasResetSinceLastSuccess = true;
                        }
                        return;
                    }
                    // noDeviceFound is set from the exception text or, for the two HID transport
                    // types, when HidSharp lists no device with the same vendor and product IDs.
                    var noDeviceFound = ex.Message.Contains("裝置沒有連線");
                    if (!noDeviceFound && transportWhenStarted is UsbHidTransport hidTransport)
                    {
                        var (vendorId, productId) = (hidTransport.VendorId, hidTransport.ProductId);
                        if (!DeviceList.Local.GetHidDevices().Any(d => d.VendorID == vendorId && d.ProductID == productId)) noDeviceFound = true;
                    }
                    else if (!noDeviceFound && transportWhenStarted is IndexedStringUsbHidTransport indexedStringTransport)
                    {
                        var (vendorId, productId) = (indexedStringTransport.VendorId, indexedStringTransport.ProductId);
                        if (!DeviceList.Local.GetHidDevices().Any(d => d.VendorID == vendorId && d.ProductID == productId)) noDeviceFound = true;
                    }
                    var noAck = ex.Message.Contains("UPS No Ack");
                    var noEchoBack = ex.Message.Contains("請重新連接USB數據線");
                    var connectionClosedMidRead = ex.Message.Contains("沒有找到結尾的 <cr>");
                    // A missing device disconnects at once, bypassing all grace windows and
                    // counters.
                    if (noDeviceFound)
                    {
                        ShowMessage(Loc.T("連線失敗(請確認 UPS 的 USB 排線已正確插好)"));
                        _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("連線失敗(請確認 UPS 的 USB 排線已正確插好)"), DateTime.Now);
                        Disconnect(userInitiated: false);
                        return;
                    }
                    if (noEchoBack)
                    {
                        // An echo-back failure has its own streak and disconnects after
                        // NoResponseDisconnectThresholdSeconds of continuous failures; any other
                        // kind of error resets that streak.
                        _noResponseStreakStartedAt ??= DateTime.Now;
                        if (DateTime.Now - _noResponseStreakStartedAt.Value >= TimeSpan.FromSeconds(NoResponseDisconnectThresholdSeconds))
                        {
                            ShowMessage(Loc.T("讀取逾時,請重新連接USB數據線。"));
                            _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("讀取逾時,請重新連接USB數據線。"), DateTime.Now);
                            Disconnect(userInitiated: false);
                            return;
                        }
                    }
                    else
                    {
                        _noResponseStreakStartedAt = null;
                    }
                    // During a self-test grace window or a running battery-low test, failures are
                    // ignored entirely and do not add to the failure count.
                    if (_selfTestGraceUntil is { } selfTestGrace && DateTime.Now < selfTestGrace) return;
                    if (_batteryLowTestActive && _batteryLowTestStartedAt is { } testStarted && DateTime.Now - testStarted < TimeSpan.FromMinutes(BatteryLowTestMaxGraceMinutes)) return;

                    string? shownMessage = null;
                    // A connection closed mid-read skips the reopen and the message, but it still
                    // counts toward the auto-disconnect limit.
                    if (!connectionClosedMidRead)
                    {
                        // A reopen happens once the streak reaches ResetThresholdSeconds, and the
                        // streak then restarts. For example, with a 10 s threshold, continuous
                        // failures reopen the transport about every 10 s.
                        if (DateTime.Now - _softFailureStreakStartedAt!.Value >= TimeSpan.FromSeconds(ResetThresholdSeconds))
                        {
                            try { await ReopenTransportLockedAsync(transportWhenStarted); }
                            catch { }
                            if (_transport != transportWhenStarted) return;
                            _softFailureStreakStartedAt = DateTime.Now;
                            _hasResetSinceLastSuccess = true;
                        }
                        // Because the streak restarts after a reopen, the message delay is
                        // measured from the last reopen. If SoftFailureMessageThresholdSeconds is
                        // at least ResetThresholdSeconds, no message can appear.
                        var showTimeoutMessage = DateTime.Now - _softFailureStreakStartedAt!.Value >= TimeSpan.FromSeconds(SoftFailureMessageThresholdSeconds);
                        var message = noAck ? Loc.T("讀取失敗(請重新連線)")
                            : (noEchoBack ? Loc.T("讀取逾時,請重新連接USB數據線。")
                            : Loc.T("讀取失敗: ") + ex.Message);
                        shownMessage = showTimeoutMessage ? message : null;
                    }
                    if (shownMessage is not null)
                    {
                        ShowMessage(shownMessage);
                        _dataLogger?.LogEvent(Loc.T("錯誤"), shownMessage, DateTime.Now);
                    }
                    // Only a successful poll resets this count, so failures that reach here
                    // accumulate until the limit forces a disconnect.
                    _consecutivePollFailures++;
                    if (_consecutivePollFailures >= MaxConsecutivePollFailuresBeforeAutoDisconnect)
                    {
                        Disconnect(userInitiated: false);
                    }
                }
            }
            finally
            {
                if (_connectionEpoch == epochWhenStarted) _pollInFlight = false;
            }
        }

        private async Task TriggerScheduledPowerAsync(ScheduledPowerTask task, DateTime now)
        {
            // The trigger date is saved before the command is sent, so it persists even when the
            // send fails.
            task.LastTriggeredDate = now.Date;
            _scheduleStore.Save();

            // The delay is truncated to whole minutes and clamped to the range 1 to 9999; for
            // example, 0 becomes 1 and 12000 becomes 9999.
            var restoreDelayMinutes = Math.Max(1, (int)Math.Min(task.RestoreDelayMinutes(), 9999));
            // The message is localized inline: "en" and "es" have their own text, and any other
            // language falls back to Chinese.
            var message = Loc.CurrentLanguage switch
            {
                "en" => $"Scheduled power triggered: {task.DaysDisplayText()} shutdown at {FormatTimeOfDay(task.ShutdownTime)}, " +
                        $"expected to auto-restore power in {restoreDelayMinutes} minutes",
                "es" => $"Ciclo de energía programado activado: apagado {task.DaysDisplayText()} a las {FormatTimeOfDay(task.ShutdownTime)}, " +
                        $"se espera restablecer la energía automáticamente en {restoreDelayMinutes} minutos",
                _ => $"排程開關機觸發:{task.DaysDisplayText()} {FormatTimeOfDay(task.ShutdownTime)} 關機," +
                     $"預計 {restoreDelayMinutes} 分鐘後自動恢復供電",
            };
            _dataLogger?.LogEvent(Loc.T("排程開關機"), message, now);

            _trayIcon.ShowBalloonTip(5000, Loc.T("UPS 排程關機"), message, ToolTipIcon.Info);
            try
            {
                // The null-forgiving operator assumes a transport is open; if it is null, the
                // resulting exception is caught by the general handler below.
                await SendCommandLockedAsync(_transport!, MegatecCommands.ShutdownAndRestore(0.2, restoreDelayMinutes));
                ShowMessage(message);
                _shutdownWasSoftwareInitiated = true;
            }
            catch (TimeoutException)
            {
                ShowMessage(message);
                _shutdownWasSoftwareInitiated = true;
            }
            catch (Exception ex)
            {
                ShowMessage(Loc.T("排程關機指令送出失敗: ") + ex.Message);
                _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("排程關機指令送出失敗: ") + ex.Message, now);
            }
        }
    }
}
