/*
 * Sends UPS commands through one semaphore and turns each parsed UpsStatus into screen updates and
 * safety actions. SendCommandLockedAsync and ReopenTransportLockedAsync hold _transportLock, then
 * compare the transport they were given with the current _transport, so work for a replaced
 * connection is dropped. After a reset, VerifyAfterResetAsync installs a new handle as the
 * connection only once it has answered a status inquiry. UpdateStatusUi fills labels, gauges and
 * dots, settles pending beeper and power toggles, and picks the hero banner. CheckAutoShutdown and
 * TurnOffUpsOutputThenShutdownAsync share _shutdownPromptOpen, so only one warning and shutdown
 * sequence runs at a time.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UpsMonitor;

public partial class MainForm : Form
{
    /// <summary>
    /// Serialized command path. All MegaTec commands must go through here so they
    /// never interleave (concurrent commands desync the UPS's serial protocol and
    /// it gets stuck), and it enforces a minimum gap between two commands.
    /// </summary>
    private async Task<string> SendCommandLockedAsync(IUpsTransport transport, string command,
        int postDelayMs = 0, TimeSpan? giveUpAfter = null)
    {
        await _transportLock.WaitAsync();
        try
        {
            // Callers capture the transport when they start. If a reconnect has replaced
            // _transport while this call waited for the lock, the command is abandoned with
            // OperationCanceledException and is never sent to the old handle.
            if (!ReferenceEquals(_transport, transport))
                throw new OperationCanceledException("連線已變更,放棄這次指令。");

            var sinceLast = DateTime.Now - _lastCommandCompletedAt;
            // If MinInterCommandGapMs were 200 and the last command ended 50 ms ago, gap is 150
            // and the call waits 150 ms. After a long idle spell gap goes negative and no delay
            // happens.
            var gap = MinInterCommandGapMs - (int)sinceLast.TotalMilliseconds;
            if (gap > 0)
                await Task.Delay(gap);

            // Checked a second time because the delay yields, and a disconnect or reconnect can
            // complete while it runs.
            if (!ReferenceEquals(_transport, transport))
                throw new OperationCanceledException("連線已變更,放棄這次指令。");

            string response;
            try
            {
                // The blocking SendCommand runs on the thread pool so the UI thread keeps pumping
                // messages. giveUpAfter is passed to the transport unchanged.
                response = await Task.Run(() => transport.SendCommand(command, giveUpAfter));
            }
            finally
            {
                // The stamp is set in finally, so a command that throws or times out still counts
                // toward the spacing of the next one. Its exception still reaches the caller after
                // the outer finally releases the lock.
                _lastCommandCompletedAt = DateTime.Now;
            }

            // postDelayMs elapses while the lock is still held, so no other command can start
            // until it is over.
            if (postDelayMs > 0)
                await Task.Delay(postDelayMs);

            return response;
        }
        finally
        {
            _transportLock.Release();
        }
    }

    /// <summary>
    /// Tears down and rebuilds the transport's device handle, under the same
    /// lock, so the next poll/command uses the new handle.
    /// </summary>
    private async Task ReopenTransportLockedAsync(IUpsTransport transport)
    {
        // Holding the same lock means a reopen never overlaps a command in flight. A transport
        // that has already been replaced is left untouched, and the method returns quietly instead
        // of throwing as SendCommandLockedAsync does.
        await _transportLock.WaitAsync();
        try
        {
            if (!ReferenceEquals(_transport, transport)) return;

            transport.Disconnect();
            await Task.Delay(300);

            // Checked again after the 300 ms pause. If _transport changed during the pause, the
            // old transport stays disconnected and Connect is not called. An exception from
            // Connect propagates after the lock is released.
            if (!ReferenceEquals(_transport, transport)) return;
            transport.Connect();
        }
        finally
        {
            _transportLock.Release();
        }
    }

    /// <summary>
    /// Writes the UPS USB reset script and installs its scheduled task up front,
    /// rather than waiting for a hard reset to be needed later.
    /// </summary>
    private static void EnsureUsbResetTaskInstalled()
    {
        try
        {
            // The script is rewritten on every call. The task is installed only when
            // IsTaskInstalled reports it missing, so later calls do not reinstall it.
            UsbDeviceReset.WriteResetScript(UsbResetScriptPath);
            if (!UsbDeviceReset.IsTaskInstalled(UsbResetTaskName))
                UsbDeviceReset.InstallTaskElevated(UsbResetTaskName, UsbResetScriptPath);
        }
        catch
        {
            // Best-effort. If this fails (e.g. they say no to the UAC prompt)
            // the rest of the app still works, just without the auto-recovery.
        }
    }

    private async Task EscalateHardResetIfStuckAsync()
    {
    }

    /// <summary>
    /// Verifies the UPS answers again after a reset. Waits for the device to
    /// re-enumerate, then polls it on a fresh handle and only installs that
    /// handle as the real transport once it has answered a status inquiry.
    /// </summary>
    private async Task<string> VerifyAfterResetAsync(int vid, int pid)
    {
        // Give the device time to re-enumerate before polling it.
        await Task.Delay(TimeSpan.FromSeconds(ResetInitialWaitSeconds));

        // The budget starts only after the initial wait. The last attempt runs before the deadline
        // check, so the worst case is roughly the initial wait, plus the budget, plus one retry
        // gap, plus one attempt.
        var deadline = DateTime.Now.AddSeconds(ResetVerifyBudgetSeconds);
        // Holds the latest failure for the timeout message. It is always set by the time the
        // deadline branch runs, because that branch is reached only after the catch.
        Exception? lastError = null;

        // candidate and candidateConnected track one handle across passes. Once Connect succeeds,
        // the same handle is reused for each later inquiry instead of being reopened.
        UsbHidTransport? candidate = null;
        var candidateConnected = false;
        try
        {
            while (true)
            {
                // If a connection was established another way while this loop waited, verification
                // stops so it does not install a second transport over it. The finally block then
                // closes any candidate handle.
                if (_connected)
                    return "驗證中發現已經連上(可能使用者自己手動連線成功),不再繼續";

                try
                {
                    if (!candidateConnected)
                    {
                        // A fresh handle, independent of _transport.
                        candidate = new UsbHidTransport(vid, pid);
                        candidate.Connect();
                        // Set only after Connect returns, so a Connect that throws leaves it false
                        // and the handle is dropped in the catch.
                        candidateConnected = true;
                    }
                    // The parsed result is discarded; the reply serves only as proof the device
                    // answers. If the send or the parse throws, the pass counts as a failure and
                    // the opened handle is kept for the next pass.
                    UpsStatus.Parse(candidate!.SendCommand(MegatecCommands.StatusInquiry()));

                    // Install the real transport now that its replacement is proven.
                    var verified = candidate;
                    // Cleared before the handover so the finally block does not disconnect a
                    // handle that now belongs to the live connection.
                    candidate = null;
                    // X4 pads each id to four uppercase hex digits. For example, vid 0x1A2B with
                    // pid 0xC3 gives USB HID (VID_1A2B&PID_00C3).
                    await FinishConnectingAsync(verified, $"USB HID (VID_{vid:X4}&PID_{pid:X4})");
                    return "成功,已恢復監控";
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    // A handle that threw while being opened is not worth
                    // keeping; open a fresh one on the next pass.
                    if (!candidateConnected) candidate = null;
                }

                if (DateTime.Now >= deadline)
                    return $"逾時放棄(最後一次例外: {lastError.GetType().Name}: {lastError.Message})";

                await Task.Delay(TimeSpan.FromSeconds(ResetVerifyRetryGapSeconds));
            }
        }
        finally
        {
            // Runs on every exit path, including the early connected return and the timeout. It
            // closes any handle that was created but never handed over; after a successful
            // handover candidate is null and nothing is closed.
            candidate?.Disconnect();
        }
    }

    /// <summary>
    /// Polls every five seconds until _firstPollSucceeded is set. It stops as soon as _transport no
    /// longer refers to the transport it was started for, so a disconnect or reconnect ends the
    /// loop without a separate cancel signal.
    /// </summary>
    private async Task RunConnectQ1UntilSuccessAsync(IUpsTransport transport)
    {
        while (ReferenceEquals(_transport, transport))
        {
            await PollAsync();
            if (_firstPollSucceeded)
                return;

            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    private void CheckAutoShutdown(UpsStatus status)
    {
        // While a warning dialog is open or a shutdown is running, every further call returns
        // here.
        if (_shutdownPromptOpen) return;

        var batteryPercent = EstimateBatteryPercent(status.BatteryVoltage);
        // The monitor receives the status, the current time and the battery estimate derived from
        // voltage, and decides whether anything fires.
        var trigger = _autoShutdownMonitor.Evaluate(status, DateTime.Now, batteryPercent);
        if (trigger == ShutdownTrigger.NotTriggered) return;

        var isHibernate = _settings.ShutdownActionIsHibernate;
        string reason;
        // Any trigger other than LowBattery and BatteryPercent falls through to the default branch
        // and is worded as a power outage.
        switch (trigger)
        {
            case ShutdownTrigger.LowBattery:
                reason = isHibernate
                    ? Loc.T("電池電量過低,即將自動休眠以保護資料")
                    : Loc.T("電池電量過低,即將自動關機以保護資料");
                break;
            case ShutdownTrigger.BatteryPercent:
                // Messages that embed a settings value are built per language here rather than
                // through Loc.T. Any language other than en and es gets the Chinese text.
                reason = Loc.CurrentLanguage switch
                {
                    "en" => $"Battery charge is below {_settings.BatteryPercentShutdownThreshold}%. This computer will {(isHibernate ? "hibernate" : "shut down")} automatically to protect your data.",
                    "es" => $"El nivel de carga de la batería está por debajo del {_settings.BatteryPercentShutdownThreshold}%. Este equipo {(isHibernate ? "hibernará" : "se apagará")} automáticamente para proteger sus datos.",
                    _ => $"電池容量已低於 {_settings.BatteryPercentShutdownThreshold}%,即將自動{(isHibernate ? "休眠" : "關機")}以保護資料",
                };
                break;
            default: // PowerOutage
                // The :0 format prints the delay minutes with no decimals; a setting of 4.6 shows
                // as 5.
                reason = Loc.CurrentLanguage switch
                {
                    "en" => $"Utility power has been out for over {_settings.ShutdownDelayMinutes:0} minutes. This computer will {(isHibernate ? "hibernate" : "shut down")} automatically to protect your data.",
                    "es" => $"La energía eléctrica ha estado cortada por más de {_settings.ShutdownDelayMinutes:0} minutos. Este equipo {(isHibernate ? "hibernará" : "se apagará")} automáticamente para proteger sus datos.",
                    _ => $"市電已中斷超過 {_settings.ShutdownDelayMinutes:0} 分鐘,即將自動{(isHibernate ? "休眠" : "關機")}以保護資料",
                };
                break;
        }

        _dataLogger?.LogEvent(
            Loc.T("自動關機"),
            Loc.T("觸發關機警告: ") + reason,
            DateTime.Now);

        // The hidden window is restored before the balloon and the modal dialog, so the dialog
        // below has a visible owner.
        if (!Visible)
            RestoreFromTray();
        _trayIcon.ShowBalloonTip(5000,
            isHibernate ? Loc.T("UPS 自動休眠警告") : Loc.T("UPS 自動關機警告"),
            reason, ToolTipIcon.Warning);

        // The email goes out without being awaited, so sending it never delays the warning dialog.
        SendEmailNotificationFireAndForget(
            isHibernate ? Loc.T("UPS 自動休眠警告") : Loc.T("UPS 自動關機警告"), reason);

        // Set just before the modal dialog. ShowDialog runs a nested message loop, so timers keep
        // ticking, and any re-entrant call of this method returns at the first check instead of
        // stacking a second warning.
        _shutdownPromptOpen = true;
        var executeShutdown = false;
        try
        {
            using var warningForm = new ShutdownWarningForm(reason, _settings.ShutdownGraceSeconds, isHibernate);
            if (warningForm.ShowDialog(this) == DialogResult.OK)
            {
                executeShutdown = true;
                // The turn-off and shutdown run without being awaited. executeShutdown stays true,
                // so the finally block leaves the flag set, and TurnOffUpsOutputThenShutdownAsync
                // clears it when it finishes.
                _ = TurnOffUpsOutputThenShutdownAsync(reason);
                return;
            }

            ShowMessage(isHibernate ? Loc.T("使用者已取消本次自動休眠。") : Loc.T("使用者已取消本次自動關機。"));
            _dataLogger?.LogEvent(
                Loc.T("自動關機"),
                isHibernate ? Loc.T("使用者取消本次自動休眠") : Loc.T("使用者取消本次自動關機"),
                DateTime.Now);
        }
        finally
        {
            // If this poll's handling returned WITHOUT arming a shutdown (user
            // canceled), clear the flag so the still-unsafe condition can
            // prompt again instead of being silently ignored.
            // Skipped on DialogResult.OK: the async turn-off/shutdown owns that
            // flag from then on.
            if (!executeShutdown)
                _shutdownPromptOpen = false;
        }
    }

    /// <summary>
    /// If DisableUpsOutputOnCloseAsync throws, ExecuteShutdown is not reached. The flag is still
    /// cleared in finally, so a later trigger can prompt again.
    /// </summary>
    private async Task TurnOffUpsOutputThenShutdownAsync(string reason)
    {
        try
        {
            if (_settings.TurnOffUpsOutputOnShutdown)
                await DisableUpsOutputOnCloseAsync();

            ExecuteShutdown(reason);
        }
        finally
        {
            _shutdownPromptOpen = false;
        }
    }

    /// <summary>
    /// Does nothing once the lock has fired or when no grace deadline is set. A match clears the
    /// deadline and ends checking for good; with no match, another info query starts while the
    /// deadline lies ahead, and the lock fires once after it has passed.
    /// </summary>
    private void CheckBrandLock()
    {
        if (_brandLockTriggered || !_brandLockGraceUntil.HasValue) return;

        // The comparison ignores case, so any casing of IPS anywhere in the text matches. An empty
        // _upsVersionText, such as the one ResetMetricValues leaves behind, never matches.
        if (_upsVersionText.IndexOf("IPS", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            _brandLockGraceUntil = null;
            return;
        }

        // Still inside the grace period: keep re-querying in case a late
        // response arrives. Before the grace period ends, an empty/unparseable
        // response is not evidence of tampering.
        if (DateTime.Now < _brandLockGraceUntil.Value)
        {
            _ = QueryUpsInfoAsync();
            return;
        }

        // Both fields are updated before the modal MessageBox, so calls made during its message
        // loop return at the first check and the error is shown only once.
        _brandLockTriggered = true;
        _brandLockGraceUntil = null;

        var message = Loc.T("請使用本公司產品");
        MessageBox.Show(this, message, Loc.T("錯誤"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        _dataLogger?.LogEvent(Loc.T("錯誤"), message, DateTime.Now);
        Disconnect(userInitiated: true);
    }

    private void ExecuteShutdown(string reason)
    {
        var isHibernate = _settings.ShutdownActionIsHibernate;
        try
        {
            _dataLogger?.LogEvent(
                Loc.T("自動關機"),
                (isHibernate ? Loc.T("已執行真實休眠。觸發原因: ") : Loc.T("已執行真實關機。觸發原因: ")) + reason,
                DateTime.Now);

            // Hibernate runs shutdown /h. Otherwise it runs shutdown /s /t 0 with a localized
            // comment. Standard error is redirected so a failure message can be read back.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "shutdown",
                Arguments = isHibernate
                    ? "/h"
                    : Loc.T("/s /t 0 /c \"UPS 偵測到電力異常,自動安全關機\""),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
            };

            using var process = System.Diagnostics.Process.Start(psi);
            // Only a nonzero exit within 3000 ms is reported. If the process is still running
            // after that, or Start returns null, nothing is shown.
            if (process is not null && process.WaitForExit(3000) && process.ExitCode != 0)
            {
                // Reading to the end after the process has exited returns whatever the command
                // wrote to standard error.
                var error = process.StandardError.ReadToEnd().Trim();
                var message = isHibernate
                    ? Loc.T("執行自動休眠失敗(可能是本機尚未在電源選項啟用休眠功能): ") + error
                    : Loc.T("執行自動關機失敗: ") + error;
                ShowMessage(message);
                _dataLogger?.LogEvent(Loc.T("錯誤"), message, DateTime.Now);
            }
        }
        catch (Exception ex)
        {
            // Covers Start itself failing, for example when the executable cannot be launched. It
            // is reported on screen and in the log the same way as a nonzero exit code.
            var message = (isHibernate ? Loc.T("執行自動休眠失敗: ") : Loc.T("執行自動關機失敗: ")) + ex.Message;
            ShowMessage(message);
            _dataLogger?.LogEvent(Loc.T("錯誤"), message, DateTime.Now);
        }
    }

    private void UpdateStatusUi(UpsStatus status)
    {
        // A missing reading shows as --. Temperature is the exception: DisplayTemperature's result
        // is formatted directly, so that field always shows a number.
        _valInputVoltage.Text        = status.InputVoltage?.ToString("0.0") ?? "--";
        _valOutputVoltage.Text       = status.OutputVoltage?.ToString("0.0") ?? "--";
        _valLoad.Text                = status.OutputCurrentPercent?.ToString() ?? "--";
        _valFrequency.Text           = status.InputFrequency?.ToString("0.0") ?? "--";
        _valTemperature.Text         = DisplayTemperature(status.Temperature).ToString("0.0");
        // Computed once here and reused for the battery-capacity gauge below.
        var batteryPercent = EstimateBatteryPercent(status.BatteryVoltage);
        _valBatteryVoltage.Text      = status.BatteryVoltage?.ToString("0.0") ?? "--";

        UpdateTrendCardValues(status);

        _gaugeInputVoltage.SetValue(status.InputVoltage);
        _gaugeOutputVoltage.SetValue(status.OutputVoltage);
        // The load value is converted to double? for the gauge, and a missing value stays null.
        _gaugeLoad.SetValue(status.OutputCurrentPercent is { } loadVal ? loadVal : (double?)null);
        _gaugeFrequency.SetValue(status.InputFrequency);
        _gaugeTemperature.SetValue(DisplayTemperature(status.Temperature));
        _gaugeBatteryCapacity.SetValue(batteryPercent);

        _dotUtilityFail.SetColor(status.UtilityFailImmediate ? ColorDangerRed : ColorDotInactive);
        _dotBatteryLow.SetColor(status.BatteryLow ? ColorDangerRed : ColorDotInactive);
        _dotBypass.SetColor(status.BypassActive ? ColorAccentAmber : ColorDotInactive);
        _dotFailed.SetColor(status.UpsFailed ? ColorDangerRed : ColorDotInactive);
        _dotTest.SetColor(status.TestInProgress ? ColorAccentAmber : ColorDotInactive);
        _dotBeeper.SetColor(status.BeeperOn ? ColorAccentGreen : ColorDotInactive);

        // Resolve the pending beeper toggle once the device's own report
        // reflects a changed state.
        if (_beeperToggleInFlight)
        {
            // The toggle counts as confirmed only once BeeperOn differs from the state recorded
            // before the command. Until then the button is left as the toggle code set it, so an
            // older report cannot rewrite its label. TrySetResult wakes whatever awaits
            // _beeperConfirmTcs.
            if (status.BeeperOn != _beeperExpectedPriorState)
            {
                _beeperToggleInFlight = false;
                _btnToggleBeeper.Enabled = true;
                _btnToggleBeeper.Text = status.BeeperOn ? Loc.T("關閉蜂鳴器") : Loc.T("開啟蜂鳴器");
                _lblBeeperStatus.Visible = false;
                _beeperConfirmTcs?.TrySetResult(true);
                _beeperConfirmTcs = null;
            }
        }
        else
        {
            _btnToggleBeeper.Text = status.BeeperOn ? Loc.T("關閉蜂鳴器") : Loc.T("開啟蜂鳴器");
        }

        // Button label follows power state, so the device being turned
        // off/on externally is reflected too.
        var poweredOff = IsUpsPoweredOff(status);
        // Cleared once the unit reports power again after being off (it keeps its output through
        // the command's delay first), so a later power-off not started by this app shows the
        // check-the-cable subtitle instead.
        if (!poweredOff && (_previousStatus is null || IsUpsPoweredOff(_previousStatus)))
            _shutdownWasSoftwareInitiated = false;

        // Resolve a pending power toggle once the report reflects it, same
        // pattern as the beeper.
        if (_powerToggleInFlight)
        {
            // Confirmation compares the reported state with the requested direction. A turn-off is
            // settled by a powered-off report, and a turn-on by a powered-on one.
            if (poweredOff == _powerToggleTurningOff)
            {
                _powerToggleInFlight = false;
                _btnTogglePower.Enabled = true;
                _btnTogglePower.Text = poweredOff ? Loc.T("開啟 UPS") : Loc.T("關閉 UPS");
                _btnTogglePower.BackColor = poweredOff ? ColorSecondaryButton : ColorBrandAccent;
                _powerConfirmTcs?.TrySetResult(true);
                _powerConfirmTcs = null;
            }
        }
        else
        {
            _btnTogglePower.Text = poweredOff ? Loc.T("開啟 UPS") : Loc.T("關閉 UPS");
            _btnTogglePower.BackColor = poweredOff ? ColorSecondaryButton : ColorBrandAccent;
        }

        UpdateHeroFromStatus(status);
    }

    /// <summary>
    /// Checks run in a fixed priority: powered off, failed, battery low, utility failure,
    /// self-test, bypass, then normal. The first match wins, so a unit that reports both utility
    /// failure and low battery shows the low-battery banner.
    /// </summary>
    private void UpdateHeroFromStatus(UpsStatus status)
    {
        // Picks one of three inline strings by current language. Anything other than en and es
        // gets the Chinese text, matching the fallback used in CheckAutoShutdown.
        string HeroText(string en, string es, string zh) => Loc.CurrentLanguage switch
        {
            "en" => en,
            "es" => es,
            _ => zh,
        };

        var outputVoltage = status.OutputVoltage?.ToString("0.0") ?? "--";
        var inputVoltage  = status.InputVoltage?.ToString("0.0") ?? "--";
        var load          = status.OutputCurrentPercent?.ToString() ?? "--";

        if (IsUpsPoweredOff(status))
        {
            // A power-off started by this app asks the user to press the power-on button. Any
            // other power-off asks them to check the UPS and the cable.
            var subtitle = _shutdownWasSoftwareInitiated
                ? Loc.T("如需恢復供電,請按「開啟 UPS」")
                : Loc.T("請確認UPS已開啟並重新連接裝置線");
            ApplyHeroState(
                ColorHeroBgAmber,
                ColorAccentAmber,
                "⚡",
                Loc.T("UPS 已關機"),
                subtitle);
            return;
        }

        if (status.UpsFailed)
        {
            ApplyHeroState(
                ColorHeroBgRed,
                ColorDangerRed,
                "⚠",
                Loc.T("UPS 故障"),
                Loc.T("請盡快檢查設備"));
            return;
        }

        if (status.BatteryLow)
        {
            ApplyHeroState(
                ColorHeroBgRed,
                ColorDangerRed,
                "⚠",
                Loc.T("電池電量低"),
                Loc.T("請儘速儲存資料並準備關機"));
            return;
        }

        if (status.UtilityFailImmediate)
        {
            ApplyHeroState(
                ColorHeroBgRed,
                ColorDangerRed,
                "⚡",
                HeroText("On Battery", "Alimentación por batería", "電池供電中"),
                HeroText("Output " + outputVoltage + "V", "Salida " + outputVoltage + "V", "輸出 " + outputVoltage + "V"));
            return;
        }

        if (status.TestInProgress)
        {
            ApplyHeroState(
                ColorHeroBgAmber,
                ColorAccentAmber,
                "⚡",
                HeroText("Self-Test in Progress (On Battery)", "Autoprueba en curso (alimentación por batería)", "自我測試中(電池供電)"),
                HeroText("Output " + outputVoltage + "V", "Salida " + outputVoltage + "V", "輸出 " + outputVoltage + "V"));
            return;
        }

        if (status.BypassActive)
        {
            ApplyHeroState(
                ColorHeroBgGreen,
                ColorAccentGreen,
                "⚡",
                HeroText("UPS Regulating", "UPS regulando voltaje", "UPS穩壓中"),
                HeroText(
                    $"Input {inputVoltage}V → Output {outputVoltage}V",
                    $"Entrada {inputVoltage}V → Salida {outputVoltage}V",
                    $"輸入 {inputVoltage}V → 輸出 {outputVoltage}V"));
            return;
        }

        // With output 220 V and a load of 35, the English subtitle reads Output 220.0V · Load 35%.
        // Missing values show as --.
        ApplyHeroState(
            ColorHeroBgGreen,
            ColorAccentGreen,
            "⚡",
            HeroText("On Utility Power", "Alimentación de la red eléctrica", "市電供電中"),
            HeroText(
                $"Output {outputVoltage}V · Load {load}%",
                $"Salida {outputVoltage}V · Carga {load}%",
                $"輸出 {outputVoltage}V · 負載 {load}%"));
    }

    /// <summary>
    /// The card and badge colors are only stored in fields, and invalidating the panel makes it
    /// redraw with them. The labels are set directly, and the subtitle is resized to fit its new
    /// text.
    /// </summary>
    private void ApplyHeroState(Color cardColor, Color badgeColor, string icon, string title, string subtitle)
    {
        _heroCardColor = cardColor;
        _heroBadgeColor = badgeColor;
        _lblHeroIcon.Text = icon;
        _lblHeroTitle.Text = title;
        _lblHeroSubtitle.Text = subtitle;
        UpdateHeroSubtitleSize();
        _heroPanel.Invalidate();
    }

    private void ResetMetricValues()
    {
        // A chained assignment: every metric label is set to the same placeholder.
        _valInputVoltage.Text = _valOutputVoltage.Text = _valLoad.Text = _valFrequency.Text =
            _valTemperature.Text = _valBatteryVoltage.Text = "--";

        _ratedBatteryVoltage = null;
        _ratedVoltage = null;
        _ratedCurrent = null;
        _ratedFrequency = null;
        // Emptying the version text means CheckBrandLock cannot match until fresh device info
        // arrives.
        _upsVersionText = "";
        _infoVersionVal.Text = "--";
        _infoRatedVoltageVal.Text = "--";
        _infoRatedCurrentVal.Text = "--";
        _infoRatedBatteryVal.Text = "--";
        _infoRatedFrequencyVal.Text = "--";
        _valLoad.ForeColor = ColorTextPrimary;
        _valTemperature.ForeColor = ColorTextPrimary;

        // Clear the trend card values along with the rest of the metrics.
        UpdateTrendCardValues(null);

        // Alert flags are cleared along with the values, and both voltage gauges go back to their
        // default zones, so no warning state carries over to the next connection.
        foreach (var gauge in new[] { _gaugeInputVoltage, _gaugeOutputVoltage, _gaugeLoad,
 _gaugeFrequency, _gaugeTemperature, _gaugeBatteryCapacity })
        {
            gauge.SetValue(null);
            gauge.ForceAlert = false;
        }
        ConfigureVoltageZonesDefault(_gaugeInputVoltage);
        ConfigureVoltageZonesDefault(_gaugeOutputVoltage);
        foreach (var dot in new[] { _dotUtilityFail, _dotBatteryLow, _dotBypass, _dotFailed,
 _dotTest, _dotBeeper, _dotLoadHigh, _dotTempHigh })
            dot.SetColor(ColorDotInactive);
    }

    /// <summary>
    /// Null or empty text hides the panel and collapses its height to 0. Otherwise the panel is
    /// sized to the label plus 20 pixels; a 40-pixel label gives a 60-pixel panel.
    /// </summary>
    private void ShowMessage(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            _messagePanel.Visible = false;
            _messagePanel.Height = 0;
        }
        else
        {
            _lblMessage.Text = text;
            _messagePanel.Visible = true;
            _messagePanel.Height = _lblMessage.Height + 20;
        }
    }

    /// <summary>
    /// Shared palette. Each hero background is paired with the accent of the matching hue in the
    /// ApplyHeroState calls above.
    /// </summary>
    private static readonly Color ColorDangerRed      = Color.FromArgb(221, 0, 14);
    private static readonly Color ColorBrandAccent    = Color.FromArgb(77, 140, 208);
    private static readonly Color ColorSecondaryButton= Color.FromArgb(58, 58, 60);
    private static readonly Color ColorAccentGreen    = Color.FromArgb(27, 138, 75);
    private static readonly Color ColorAccentAmber    = Color.FromArgb(226, 163, 61);
    private static readonly Color ColorAccentBlue     = Color.FromArgb(41, 121, 191);
    private static readonly Color ColorAccentPurple   = Color.FromArgb(126, 87, 194);
    private static readonly Color ColorHeaderBg       = Color.White;
    private static readonly Color ColorBgPage         = Color.FromArgb(245, 245, 247);
    private static readonly Color ColorCardBg         = Color.White;
    private static readonly Color ColorCardBorder     = Color.FromArgb(229, 229, 234);
    private static readonly Color ColorTextPrimary    = Color.FromArgb(28, 28, 30);
    private static readonly Color ColorTextMuted      = Color.Black;
    private static readonly Color ColorDotInactive    = Color.FromArgb(209, 209, 214);
    private static readonly Color ColorMessageBg      = Color.FromArgb(252, 231, 232);
    private static readonly Color ColorMessageText    = Color.FromArgb(168, 0, 10);
    private static readonly Color ColorHeroBgNeutral  = Color.FromArgb(244, 244, 246);
    private static readonly Color ColorHeroBgGreen    = Color.FromArgb(230, 247, 237);
    private static readonly Color ColorHeroBgAmber    = Color.FromArgb(253, 243, 225);
    private static readonly Color ColorHeroBgRed      = Color.FromArgb(252, 231, 232);

    // UPS-side delay options before the UPS physically cuts load output.
    private static readonly double[] UpsOutputOffDelayChoices = { 0.5, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };

    // Minimum time between two logged metric samples.
    private static readonly TimeSpan MetricLogInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The week starts on Monday. ScheduleDayLabels lists its days in the same order, so index i in
    /// one array matches index i in the other.
    /// </summary>
    private static readonly DayOfWeek[] ScheduleDayOrder =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    };

    /// <summary>
    /// Each label is translated once, when the static fields are initialized.
    /// </summary>
    private static readonly string[] ScheduleDayLabels = { Loc.T("一"), Loc.T("二"), Loc.T("三"), Loc.T("四"), Loc.T("五"), Loc.T("六"), Loc.T("日") };

    private static readonly Font HistoryChipFont = new("Segoe UI", 10.5f);
    /// <summary>
    /// Event handlers must return void, so these wrappers are async void and await the
    /// Task-returning work.
    /// </summary>
    private async void OnToggleConnectionClick(object? sender, EventArgs e) => await ToggleConnectionAsync(true);
    private async void OnPollTimerTick(object? sender, EventArgs e) => await PollAsync();
    private async void OnAutoReconnectTimerTick(object? sender, EventArgs e) => await AutoReconnectIfDisconnectedAsync();
    private void OnTrendPulseTimerTick(object? sender, EventArgs e) => TickTrendPulse();
}
