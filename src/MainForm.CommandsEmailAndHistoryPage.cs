/*
 * Sends UPS power-toggle and self-test commands, and builds the shutdown, email and history pages.
 * Each command method keeps the current transport, sends through SendCommandLockedAsync, and then
 * checks whether _transport still refers to the same object. If it does not, the connection
 * changed during the await and the result is dropped quietly. A timeout counts as "sent", because
 * the UPS often does not acknowledge action commands. After a send, a running poll timer is
 * restarted so a fresh status arrives soon. The power toggle shares _powerToggleInFlight and
 * _powerConfirmTcs with the status-handling code, which completes the confirmation. Email fields
 * write each edit straight into _settings and save it. The history page stacks its sub-pages and
 * shows one at a time through Visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using HidSharp;
using UpsMonitor.Core;
using System.IO;
using ScottPlot.WinForms;
using System.Threading.Tasks;

namespace UpsMonitor;

public partial class MainForm : Form
{
    /// <summary>送出「開啟/關閉 UPS」指令,等 UPS 真正切換後才更新按鈕顯示。</summary>
    private async Task TogglePowerAsync()
    {
        // Nothing can be sent without a transport, so the method stops here before any toggle
        // state is touched.
        if (_transport is null)
        {
            ShowMessage(Loc.T("尚未連線,無法執行這個操作。"));
            return;
        }
        // Repeat clicks are ignored while an earlier toggle still waits for confirmation. Only
        // ResetPowerToggleUi clears this flag.
        if (_powerToggleInFlight)
        {
            return;
        }

        // The direction comes from the last polled status. With no status yet, the UPS is treated
        // as on, so the first press offers to turn it off.
        var isCurrentlyOff = _previousStatus is not null && IsUpsPoweredOff(_previousStatus);
        // Only turning the UPS off asks for confirmation, because only that drops the load.
        if (!isCurrentlyOff)
        {
            var confirm = MessageBox.Show(this, Loc.T("這會切斷 UPS 輸出,所有接在 UPS 上的設備都會立刻斷電,確定要關閉 UPS 嗎?"), Loc.T("關閉 UPS"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes)
            {
                return;
            }
        }

        // Keeps the transport used for this send. The later ReferenceEquals checks can then tell
        // whether a disconnect or reconnect replaced _transport during the await, and if so the UI
        // is reset without messages.
        var transport = _transport;
        _powerToggleInFlight = true;
        // The direction is fixed here, so the button text, the command and the log all agree even
        // if _previousStatus changes while awaiting.
        _powerToggleTurningOff = !isCurrentlyOff;
        _btnTogglePower!.Enabled = false;
        _btnTogglePower.Text = _powerToggleTurningOff ? Loc.T("UPS 關閉中...") : Loc.T("UPS 開啟中...");

        // 指令送出後 UPS 不會馬上停下來。
        // 這裡直接等 UPS 回報「已關機」的那次輪詢才更新按鈕,避免使用者誤以為
        // 指令沒送出而重複按一次,造成兩次指令互相干擾。
        var completion = new TaskCompletionSource<bool>();
        // Published before sending, so a status poll that confirms the change can complete it even
        // before the send call returns.
        _powerConfirmTcs = completion;

        try
        {
            // Turning the UPS back on is done by cancelling the pending shutdown, not by a
            // separate power-on command.
            var command = _powerToggleTurningOff
                ? MegatecCommands.ShutdownAndRestore(0.2, 9999)
                : MegatecCommands.CancelShutdown();
            await SendCommandLockedAsync(transport, command);
            if (!ReferenceEquals(_transport, transport))
            {
                ResetPowerToggleUi();
                return;
            }
        }
        catch (TimeoutException)
        {
            // On a timeout with the same transport, control falls through to the success path
            // below and waits for confirmation as usual.
            if (!ReferenceEquals(_transport, transport))
            {
                ResetPowerToggleUi();
                return;
            }
            // 關機/開機指令本來就常常不回覆(UPS 照舊會執行關機),不能當作真的失敗
        }
        catch (Exception ex)
        {
            // Messages and the log entry are written only for the current connection. The button
            // is freed in either case.
            if (ReferenceEquals(_transport, transport))
            {
                ShowMessage(Loc.T("指令送出失敗: ") + ex.Message);
                _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("設備控制指令送出失敗: ") + ex.Message, DateTime.Now);
                RefreshEventLogPanel();
            }
            // 指令送出失敗(不是確認丟失)時釋放按鈕,讓使用者可以再試
            FailPowerToggle();
            return;
        }

        // Stop then Start restarts the interval, so the next poll comes one full interval after
        // the command. A stopped timer is not started.
        if (_pollTimer.Enabled)
        {
            _pollTimer.Stop();
            _pollTimer.Start();
        }

        if (_powerToggleTurningOff)
        {
            // Marks the coming power-off as started by this app. Turning the UPS on leaves the
            // flag as it is.
            _shutdownWasSoftwareInitiated = true;
        }

        _dataLogger?.LogEvent(Loc.T("手動操作"), _powerToggleTurningOff
            ? Loc.T("已送出關閉 UPS 指令")
            : Loc.T("已送出開啟 UPS 指令"), DateTime.Now);
        RefreshEventLogPanel();

        // 正常情況下由 UpdateStatus 在偵測到實際狀態變化時完成;
        // 40 秒保底逾時,避免永遠卡住。
        const int confirmTimeoutMs = 40000;
        // Whichever task finishes first wins; the delay task is not cancelled, only ignored. If no
        // confirming poll arrives within 40000 ms, the delay wins.
        var finished = await Task.WhenAny(completion.Task, Task.Delay(confirmTimeoutMs));
        // If the flag was already cleared, the toggle was finished elsewhere, so no second failure
        // message is shown.
        if (finished != completion.Task && _powerToggleInFlight)
        {
            FailPowerToggle();
        }
    }

    /// <summary>
    /// Ends a toggle. Clearing the TCS leaves a late confirmation nothing to complete. The button
    /// is redrawn from the last polled status rather than from the requested direction.
    /// </summary>
    private void ResetPowerToggleUi()
    {
        _powerToggleInFlight = false;
        _powerConfirmTcs = null;
        _btnTogglePower!.Enabled = true;
        var isOff = _previousStatus is not null && IsUpsPoweredOff(_previousStatus);
        _btnTogglePower.Text = isOff ? Loc.T("開啟 UPS") : Loc.T("關閉 UPS");
        _btnTogglePower.BackColor = isOff ? ColorSecondaryButton : ColorBrandAccent;
    }

    /// <summary>
    /// Used both for send errors and for the 40-second confirmation timeout.
    /// </summary>
    private void FailPowerToggle()
    {
        ResetPowerToggleUi();
        ShowMessage(Loc.T("切換失敗,請再試一次"));
    }

    /// <summary>依目前選取的項目送出自我測試或取消自測指令。</summary>
    private async Task ApplySelectedTestAsync()
    {
        // The 10-second test is handed whole to TriggerSelfTestAsync, before this method's own
        // connection check.
        if (_radioTest10s!.Checked)
        {
            await TriggerSelfTestAsync();
            return;
        }

        if (_transport is null)
        {
            // The until-low option gets its own wording; every other choice gets the generic "not
            // connected" text.
            ShowMessage(_radioTestUntilLow!.Checked ? Loc.T("尚未連線,無法觸發自我測試。") : Loc.T("尚未連線,無法執行這個操作。"));
            return;
        }

        var transport = _transport;
        int? triggeredTestMinutes = null;
        string? logMessage;
        // The log text is chosen before sending. The minutes version is built per language because
        // the number has to be inserted into it.
        if (_radioTestMinutes!.Checked)
        {
            // TypedValue is read here and again below; both reads take the same box text.
            var minutesForLog = (int)TypedValue(_numTestMinutes!);
            logMessage = Loc.CurrentLanguage switch
            {
                "en" => $"Self-test triggered for {minutesForLog} minutes",
                "es" => $"Autoprueba iniciada por {minutesForLog} minutos",
                _ => $"已觸發自我測試 {minutesForLog} 分鐘",
            };
        }
        else if (_radioTestUntilLow!.Checked)
        {
            logMessage = Loc.T("已觸發測試到電池低電壓");
        }
        else
        {
            logMessage = Loc.T("已送出取消自測指令");
        }
        try
        {
            if (_radioTestMinutes!.Checked)
            {
                var minutes = (int)TypedValue(_numTestMinutes!);
                var command = MegatecCommands.TestForMinutes(minutes);
                // Set before sending, so a timeout still starts the grace window further down.
                triggeredTestMinutes = minutes;
                await SendCommandLockedAsync(transport, command);
                // A changed connection drops the result silently: no message, no state change and
                // no log entry.
                if (!ReferenceEquals(_transport, transport))
                {
                    return;
                }
                var shownMessage = Loc.CurrentLanguage switch
                {
                    "en" => $"Self-test command sent for {minutes} minutes.",
                    "es" => $"Comando de autoprueba de {minutes} minutos enviado.",
                    _ => $"已送出自我測試 {minutes} 分鐘指令。",
                };
                ShowMessage(shownMessage);
            }
            else if (_radioTestUntilLow!.Checked)
            {
                await SendCommandLockedAsync(transport, MegatecCommands.TestUntilBatteryLow());
                if (!ReferenceEquals(_transport, transport))
                {
                    return;
                }
                ShowMessage(Loc.T("已送出自我測試至低電壓指令。"));
            }
            else if (_radioCancelTest!.Checked)
            {
                await SendCommandLockedAsync(transport, MegatecCommands.CancelTest());
                if (!ReferenceEquals(_transport, transport))
                {
                    return;
                }
                ShowMessage(Loc.T("已送出取消自測指令。"));
            }
        }
        catch (TimeoutException)
        {
            // A timeout is treated as sent. After the message it falls through to the poll
            // restart, the test state and the log, exactly like success; the minutes test shows
            // the generic "no acknowledgement" text.
            if (!ReferenceEquals(_transport, transport))
            {
                return;
            }
            var message = _radioTestUntilLow!.Checked
                ? Loc.T("已送出自我測試至低電壓指令。")
                : _radioCancelTest!.Checked
                    ? Loc.T("已送出取消自測指令。")
                    : Loc.T("指令已送出(UPS 沒有回覆確認,對這類動作指令而言是正常現象)。");
            ShowMessage(message);
        }
        catch (Exception ex)
        {
            if (!ReferenceEquals(_transport, transport))
            {
                return;
            }
            // A failed cancel shows and logs a fixed hint without the exception text. The other
            // choices show and log ex.Message.
            var errorMessage = _radioCancelTest!.Checked ? Loc.T("指令送出失敗,請確認UPS與裝置連線狀態") : Loc.T("指令送出失敗: ") + ex.Message;
            var logErrorMessage = _radioCancelTest!.Checked ? errorMessage : Loc.T("設備控制指令送出失敗: ") + ex.Message;
            ShowMessage(errorMessage);
            _dataLogger?.LogEvent(Loc.T("錯誤"), logErrorMessage, DateTime.Now);
            RefreshEventLogPanel();
            // Failed sends skip the test-state updates and the self-test log entry.
            return;
        }

        if (_pollTimer.Enabled)
        {
            _pollTimer.Stop();
            _pollTimer.Start();
        }

        // 給 UPS 足夠時間回報實際的測試/取消狀態,避免在按鈕進入之前那段舊狀態時誤判成市電中斷
        if (triggeredTestMinutes is { } testMinutes)
        {
            // The grace window is the test length plus 15 seconds. For example, 5 minutes sent at
            // 10:00:00 gives 10:05:15.
            _selfTestGraceUntil = DateTime.Now.AddMinutes(testMinutes).AddSeconds(15);
        }
        else if (_radioTestUntilLow!.Checked)
        {
            // The until-low test has no known end, so a flag and a start time are kept instead of
            // a deadline.
            _batteryLowTestActive = true;
            _batteryLowTestStartedAt = DateTime.Now;
        }
        else if (_radioCancelTest!.Checked)
        {
            // Cancelling clears the until-low state. Any minutes grace window already set is left
            // unchanged.
            _batteryLowTestActive = false;
            _batteryLowTestStartedAt = null;
        }

        _dataLogger?.LogEvent(Loc.T("自我測試"), logMessage, DateTime.Now);
        RefreshEventLogPanel();
    }

    // The number as typed, taken in as Windows' Value getter does: Mono's getter misses a typing
    // that follows a validation which left the text unchanged.
    private static decimal TypedValue(NumericUpDown box)
    {
        // Text that does not parse leaves Value as it is. Parsed text is clamped into
        // Minimum..Maximum, so typing 500 with a Maximum of 120 stores 120. Writing Value can
        // raise ValueChanged.
        if (decimal.TryParse(box.Text, out var typed))
        {
            box.Value = Math.Min(Math.Max(typed, box.Minimum), box.Maximum);
        }
        return box.Value;
    }

    private void BuildPageShutdownSettings()
    {
        // PageX is reused as the top margin, so the header sits as far from the top as from the
        // left edge.
        var y = PageX;
        var header = CreateSectionHeader(Loc.T("自動安全關機設定"));
        header.Location = new Point(PageX, y);
        _pageShutdownSettings.Controls.Add(header);
        // Page content starts 10 px below the header.
        y += header.Height + 10;
        BuildShutdownSettings(_pageShutdownSettings, PageX, y);
    }

    private void BuildPageEmailSettings()
    {
        var y = PageX;
        var header = CreateSectionHeader(Loc.T("Email 通知設定"));
        header.Location = new Point(PageX, y);
        _pageEmailSettings.Controls.Add(header);
        y += header.Height + 10;
        BuildEmailSettings(_pageEmailSettings, PageX, y);
    }

    private void BuildEmailSettings(Panel page, int x, int y)
    {
        // Hint labels use this width with AutoSize off. Their height is measured as wrapped
        // against the same width, so long hints get exactly the lines they need.
        const int leftWidth = 879;
        var labelFont = new Font("Segoe UI", 10.5f);
        var valueFont = new Font("Segoe UI", 10.5f);
        var hintFont = new Font("Segoe UI", 9f);
        var top = y;

        _chkEmailEnabled.Text = Loc.T("啟用 Email 通知");
        _chkEmailEnabled.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _chkEmailEnabled.ForeColor = ColorTextPrimary;
        _chkEmailEnabled.AutoSize = true;
        _chkEmailEnabled.Location = new Point(x, top);
        _chkEmailEnabled.Checked = _settings.EmailNotificationsEnabled;
        // Each edit writes into _settings and saves immediately; there is no Apply step. The text
        // fields below are trimmed before saving, except the password.
        _chkEmailEnabled.CheckedChanged += (_, _) => { _settings.EmailNotificationsEnabled = _chkEmailEnabled.Checked; _settings.Save(); };
        page.Controls.Add(_chkEmailEnabled);
        top += 30;

        var hintText = Loc.T("市電中斷/恢復、即將自動關機或休眠、電池電壓過低時,寄送 email 通知到下面填寫的信箱。");
        var hintHeight = MeasureWrappedHeight(hintText, hintFont, leftWidth);
        var hintLabel = new Label { Text = hintText, Font = hintFont, ForeColor = ColorTextMuted, AutoSize = false, Size = new Size(leftWidth, hintHeight), Location = new Point(x, top) };
        page.Controls.Add(hintLabel);
        top += hintHeight + 18;

        AddEmailFieldLabel(Loc.T("SMTP 伺服器"), top);
        top += 22;
        _txtSmtpHost.Font = valueFont;
        _txtSmtpHost.Size = new Size(320, 24);
        _txtSmtpHost.Location = new Point(x, top);
        _txtSmtpHost.Text = _settings.SmtpHost;
        _txtSmtpHost.TextChanged += (_, _) => { _settings.SmtpHost = _txtSmtpHost.Text.Trim(); _settings.Save(); };
        page.Controls.Add(_txtSmtpHost);
        var portX = x + _txtSmtpHost.Width + 24;
        // The helper always places labels at x, so the port label is moved into the port column
        // afterwards. top - 22 is the label row above the inputs.
        AddEmailFieldLabel(Loc.T("連接埠"), top - 22).Location = new Point(portX, top - 22);
        _numSmtpPort.Minimum = 1;
        _numSmtpPort.Maximum = 65535;
        _numSmtpPort.Size = new Size(80, 24);
        _numSmtpPort.Location = new Point(portX, top);
        // Clamped first, because assigning a Value outside Minimum..Maximum throws. A stored port
        // of 0 shows as 1.
        _numSmtpPort.Value = Math.Min(Math.Max(_settings.SmtpPort, 1), 65535);
        _numSmtpPort.ValueChanged += (_, _) => { _settings.SmtpPort = (int)_numSmtpPort.Value; _settings.Save(); };
        page.Controls.Add(_numSmtpPort);
        var sslX = portX + _numSmtpPort.Width + 24;
        _chkSmtpSsl.Text = Loc.T("使用 SSL/TLS");
        _chkSmtpSsl.Font = valueFont;
        _chkSmtpSsl.ForeColor = ColorTextPrimary;
        _chkSmtpSsl.AutoSize = true;
        // Shifted 2 px down to line up with the text boxes on the same row.
        _chkSmtpSsl.Location = new Point(sslX, top + 2);
        _chkSmtpSsl.Checked = _settings.SmtpUseSsl;
        _chkSmtpSsl.CheckedChanged += (_, _) => { _settings.SmtpUseSsl = _chkSmtpSsl.Checked; _settings.Save(); };
        page.Controls.Add(_chkSmtpSsl);
        top += 42;

        AddEmailFieldLabel(Loc.T("SMTP 使用者 Email"), top);
        top += 22;
        _txtSmtpUsername.Font = valueFont;
        _txtSmtpUsername.Size = new Size(320, 24);
        _txtSmtpUsername.Location = new Point(x, top);
        _txtSmtpUsername.Text = _settings.SmtpUsername;
        _txtSmtpUsername.TextChanged += (_, _) => { _settings.SmtpUsername = _txtSmtpUsername.Text.Trim(); _settings.Save(); };
        page.Controls.Add(_txtSmtpUsername);
        top += 42;

        AddEmailFieldLabel(Loc.T("SMTP 密碼"), top);
        top += 22;
        _txtSmtpPassword.Font = valueFont;
        _txtSmtpPassword.Size = new Size(320, 24);
        _txtSmtpPassword.Location = new Point(x, top);
        // Masks the typed characters. Unlike the other fields, the value is saved untrimmed.
        _txtSmtpPassword.UseSystemPasswordChar = true;
        _txtSmtpPassword.Text = _settings.SmtpPassword;
        _txtSmtpPassword.TextChanged += (_, _) => { _settings.SmtpPassword = _txtSmtpPassword.Text; _settings.Save(); };
        page.Controls.Add(_txtSmtpPassword);
        top += 28;
        var passwordHintText = Loc.T("建議使用信箱的應用程式專用密碼,不要用帳號本身的登入密碼。");
        var passwordHintHeight = MeasureWrappedHeight(passwordHintText, hintFont, leftWidth);
        var passwordHintLabel = new Label { Text = passwordHintText, Font = hintFont, ForeColor = ColorTextMuted, AutoSize = false, Size = new Size(leftWidth, passwordHintHeight), Location = new Point(x, top) };
        page.Controls.Add(passwordHintLabel);
        top += passwordHintHeight + 18;

        AddEmailFieldLabel(Loc.T("收件者 Email"), top);
        top += 22;
        _txtEmailTo.Font = valueFont;
        _txtEmailTo.Size = new Size(320, 24);
        _txtEmailTo.Location = new Point(x, top);
        _txtEmailTo.Text = _settings.EmailToAddress;
        _txtEmailTo.TextChanged += (_, _) => { _settings.EmailToAddress = _txtEmailTo.Text.Trim(); _settings.Save(); };
        page.Controls.Add(_txtEmailTo);
        top += 28;
        var toHintText = Loc.T("可用逗號分隔填多個收件人。");
        var toHintHeight = MeasureWrappedHeight(toHintText, hintFont, leftWidth);
        var toHintLabel = new Label { Text = toHintText, Font = hintFont, ForeColor = ColorTextMuted, AutoSize = false, Size = new Size(leftWidth, toHintHeight), Location = new Point(x, top) };
        page.Controls.Add(toHintLabel);
        top += toHintHeight + 22;

        _btnTestEmail.Text = Loc.T("寄送測試信");
        _btnTestEmail.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        _btnTestEmail.Size = new Size(170, 34);
        _btnTestEmail.Location = new Point(x, top);
        _btnTestEmail.FlatStyle = FlatStyle.Flat;
        _btnTestEmail.BackColor = ColorBrandAccent;
        _btnTestEmail.ForeColor = Color.White;
        _btnTestEmail.Cursor = Cursors.Hand;
        _btnTestEmail.FlatAppearance.BorderSize = 0;
        UiKit.ApplyRoundedRegion(_btnTestEmail, 8f);
        _roundedButtons.Add((_btnTestEmail, 8f));
        // Test results appear in the label beside the button, not in a message box.
        _btnTestEmail.Click += async (_, _) => await TestEmailAsync();
        page.Controls.Add(_btnTestEmail);

        var testResultX = x + _btnTestEmail.Width + 16;
        _lblTestEmailResult.Font = new Font("Segoe UI", 9.5f);
        _lblTestEmailResult.AutoSize = true;
        // A width of 0 would mean no limit, so the width keeps the result label inside the column
        // while a height of 0 lets long errors wrap downward.
        _lblTestEmailResult.MaximumSize = new Size(leftWidth - (testResultX - x), 0);
        _lblTestEmailResult.Location = new Point(testResultX, top + 9);
        _lblTestEmailResult.Text = "";
        page.Controls.Add(_lblTestEmailResult);

        // The local function uses the outer x, page and labelFont. It returns the label so a
        // caller can move it, as the port label does.
        Label AddEmailFieldLabel(string text, int labelTop)
        {
            var label = new Label { Text = text, Font = labelFont, ForeColor = ColorTextPrimary, AutoSize = true, Location = new Point(x, labelTop) };
            page.Controls.Add(label);
            return label;
        }
    }

    private async Task TestEmailAsync()
    {
        // The button stays disabled for the whole send, so only one test mail runs at a time. The
        // finally block re-enables it even if SendAsync throws.
        _btnTestEmail.Enabled = false;
        _lblTestEmailResult.ForeColor = ColorTextMuted;
        _lblTestEmailResult.Text = "...";
        try
        {
            // Sends with the current _settings, so whatever was typed so far is what gets tested.
            var (success, error) = await EmailNotifier.SendAsync(_settings, Loc.T("UPS 測試信"), Loc.T("這是一封測試信,確認 Email 通知設定正確。"));
            if (success)
            {
                _lblTestEmailResult.ForeColor = ColorAccentGreen;
                _lblTestEmailResult.Text = Loc.T("測試信已成功寄出。");
            }
            else
            {
                _lblTestEmailResult.ForeColor = ColorDangerRed;
                _lblTestEmailResult.Text = Loc.T("測試信寄送失敗: ") + error;
            }
        }
        finally
        {
            _btnTestEmail.Enabled = true;
        }
    }

    /// <summary>寄送通知 email;寄送在背景執行,不卡住 UI / 監聽執行緒。</summary>
    private void SendEmailNotificationFireAndForget(string subject, string body)
    {
        // When notifications are off, nothing is sent and nothing is written to the diagnostic
        // file.
        if (!_settings.EmailNotificationsEnabled)
        {
            return;
        }

        var settingsSnapshot = _settings;
        // The task is not awaited and its result is discarded. A failure can only surface in the
        // temp file below.
        _ = Task.Run(async () =>
        {
            var (success, error) = await EmailNotifier.SendAsync(settingsSnapshot, subject, body);
            if (!success && error != null)
            {
                // 寄送失敗時 best-effort 寫到暫存目錄的診斷檔:呼叫端無法 await、
                // 失敗也無 UI 可回報,日誌訊息只落檔不彈視窗。
                try
                {
                    // One timestamped line with the subject and error is appended per failure, to
                    // a fixed file name in the user's temp folder.
                    var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "email_notify_debug.txt");
                    System.IO.File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} 寄信失敗: {subject} | {error}{Environment.NewLine}");
                }
                catch
                {
                    // 純診斷用途,寫檔失敗不影響任何行為
                }
            }
        });
    }

    private void BuildPageHistory()
    {
        // Without a logger, only a notice label is added. No sub-pages are built and
        // SelectHistorySubPage is not called.
        if (_dataLogger is null)
        {
            var notAvailable = new Label
            {
                Text = Loc.T("歷史紀錄目前無法使用(資料庫初始化失敗)。"),
                Font = new Font("Segoe UI", 10.5f),
                ForeColor = ColorTextMuted,
                AutoSize = true,
                Location = new Point(PageX, PageX),
            };
            _pageHistory.Controls.Add(notAvailable);
            return;
        }

        _pageHistory.Controls.Add(_historySubPageHost);
        _pageHistory.Controls.Add(_historySubTabBar);
        // A tab index selects the page at the same position in _historySubPages, so the array
        // order must match the tab order.
        _historySubTabBar.SelectedIndexChanged += (_, _) => SelectHistorySubPage(_historySubTabBar.SelectedIndex);

        BuildPageHistoryChart();
        BuildPageHistoryEvents();
        BuildPageHistorySelfTest();
        // Order: chart, events, self-test.
        _historySubPages = new[] { _pageHistoryChart, _pageHistoryEvents, _pageHistorySelfTest };
        foreach (var page in _historySubPages)
        {
            _historySubPageHost.Controls.Add(page);
        }
        // The chart sub-page is shown before the data is first loaded.
        SelectHistorySubPage(0);
        LoadHistoryData();
    }

    private void SelectHistorySubPage(int index)
    {
        // Exactly the page at index is shown; an index outside the array hides all of them.
        for (var i = 0; i < _historySubPages.Length; i++)
        {
            _historySubPages[i].Visible = (i == index);
        }
    }

    private void BuildPageHistoryChart()
    {
        // The legend panel is added after the plot and brought to front, so it draws on top of the
        // plot.
        _pageHistoryChart.Controls.Add(_historyFormsPlot);
        _pageHistoryChart.Controls.Add(_historyLegendPanel);
        _historyLegendPanel.BringToFront();

        _historyLblRange.Text = Loc.T("時間範圍:");
        _historyLblRange.Font = new Font("Segoe UI", 10.5f);
        _historyLblRange.ForeColor = ColorTextPrimary;
        _historyLblRange.AutoSize = true;
        _historyLblRange.Location = new Point(24, 21);

        _historyCmbRange.DropDownStyle = ComboBoxStyle.DropDownList;
        _historyCmbRange.Items.AddRange([
            Loc.T("最近 1 小時"), Loc.T("最近 24 小時"), Loc.T("最近 7 天"), Loc.T("最近 30 天"),
        ]);
        // Defaults to 24 hours. Changing the range reloads the data through LoadHistoryData.
        _historyCmbRange.SelectedIndex = 1;
        _historyCmbRange.Location = new Point(92, 16);
        _historyCmbRange.Size = new Size(120, 24);
        _historyCmbRange.SelectedIndexChanged += (_, _) => LoadHistoryData();

        _historyBtnRefresh.Text = Loc.T("重新整理");
        _historyBtnRefresh.Location = new Point(224, 15);
        _historyBtnRefresh.Size = new Size(90, 26);
        _historyBtnRefresh.FlatStyle = FlatStyle.Flat;
        _historyBtnRefresh.FlatAppearance.BorderSize = 0;
        _historyBtnRefresh.BackColor = ColorBrandAccent;
        _historyBtnRefresh.ForeColor = Color.White;
        _historyBtnRefresh.Cursor = Cursors.Hand;
        // The refresh button only reapplies the default chart view; it does not reload data.
        _historyBtnRefresh.Click += (_, _) => ApplyHistoryChartDefaultView();

        _historyLegendPanel.Controls.Add(_historyLblRange);
        _historyLegendPanel.Controls.Add(_historyCmbRange);
        _historyLegendPanel.Controls.Add(_historyBtnRefresh);

        _historyHoverBox.Paint += (_, e) =>
        {
            // The hover box is drawn in three layers: a faint shadow offset by (1.5, 2.5), a white
            // fill, then a border at 0.5 so a 1-pixel line lands on whole pixels. Shrinking the
            // width and height by 2 to 3 keeps every layer inside the control.
            using var shadowBrush = new SolidBrush(Color.FromArgb(25, 0, 0, 0));
            UiKit.FillRoundedRect(e.Graphics, shadowBrush, new RectangleF(1.5f, 2.5f, _historyHoverBox.Width - 3, _historyHoverBox.Height - 3), 8f);
            using var boxBrush = new SolidBrush(Color.White);
            UiKit.FillRoundedRect(e.Graphics, boxBrush, new RectangleF(0f, 0f, _historyHoverBox.Width - 2, _historyHoverBox.Height - 2), 8f);
            using var boxBorderPen = new Pen(Color.FromArgb(220, 220, 220));
            UiKit.DrawRoundedRect(e.Graphics, boxBorderPen, new RectangleF(0.5f, 0.5f, _historyHoverBox.Width - 3, _historyHoverBox.Height - 3), 8f);
        };
        // Added as a child of the plot, so its Location is in plot coordinates and it moves with
        // the plot.
        _historyFormsPlot.Controls.Add(_historyHoverBox);
        _historyHoverBox.BringToFront();
        _historyFormsPlot.MouseMove += OnHistoryPlotMouseMove;
        // The hover info is hidden as soon as the pointer leaves the plot.
        _historyFormsPlot.MouseLeave += (_, _) => HideHistoryHoverInfo();

        // The shared plot style is applied after the overlay controls are attached.
        ApplyPlotStyle(_historyFormsPlot.Plot);
    }
}
