/*
 * Builds, shows and closes the main window. The constructor loads settings, the logger and
 * schedules, creates every control, lets the Build* methods fill and place them, then scales the
 * window for DPI and, if needed, shrinks it to fit the monitor's work area. It then wires the
 * poll, reconnect and pulse timers. On first show it may hide to the tray, checks for updates,
 * tries to reconnect and, on a pool thread, tries to turn off USB selective suspend. The closing
 * handler shares _isExiting with ExitApplication: a user close asks whether to hide or exit, and
 * an exit or a non-user close disconnects, hides the tray icon and disposes the logger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using UpsMonitor.Core;

namespace UpsMonitor;

public partial class MainForm : Form
{
    public MainForm()
    {
        // Every part is created here first; the Build* methods below only fill and place them.
        _settings = AppSettings.Load();
        // CreateDataLogger returns null when the database can't be opened, so every later use of
        // _dataLogger here goes through ?.
        _dataLogger = CreateDataLogger();
        _scheduleStore = ScheduleStore.Load();
        _autoShutdownMonitor = new AutoShutdownMonitor();
        // One poll a second: 15 failed polls, or a failing streak of about 20 s, end the session.
        _pollTimer = new() { Interval = 1000 };
        // Started below whatever the connection state, so it ticks every 5 s for the form's
        // lifetime.
        _autoReconnectTimer = new() { Interval = 5000 };
        // 24 steps per 2.4 s pulse.
        _trendPulseTimer = new() { Interval = 100 };
        _trendPulseClock = System.Diagnostics.Stopwatch.StartNew();
        _selectedTrendKey = "input";
        _connectedDeviceLabel = Loc.T("USB HID  ·  尚未連線");
        _upsVersionText = "";
        _trendCurrentRecords = new List<MetricRecord>();
        _trendCurrentXs = Array.Empty<double>();
        _historyCurrentRecords = new List<MetricRecord>();
        _historyCurrentXs = Array.Empty<double>();
        _historyMonthEvents = new List<EventRecord>();
        _trendMetrics = new();
        _historySeriesVisible = new Dictionary<string, bool>();

        // Header: logo, hero card, and the right column with the buttons and the event log.
        _headerPanel = new Panel { Dock = DockStyle.Top, Height = HeaderHeight, BackColor = ColorHeaderBg };
        _headerBottomBorder = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ColorCardBorder };
        _picLogo = new PictureBox();
        _lblLogoFallback = new Label();
        _heroPanel = new DoubleBufferedPanel();
        _lblHeroIcon = new Label();
        _lblHeroTitle = new Label();
        _lblHeroSubtitle = new Label();
        _headerRightPanel = new Panel { Location = new Point(630, 4), Size = new Size(DesignWidth - 630 - PageX, HeaderHeight - 8) };
        _btnConnect = new Button();
        _btnLanguage = new Button();
        _languageMenu = new ContextMenuStrip();
        _dotConnection = new DotIndicator();
        _lblConnectionStatus = new Label();
        _lblDeviceSub = new Label();
        _txtEventLog = new TextBox();
        _messagePanel = new Panel();
        _messageAccent = new Panel();
        _lblMessage = new Label();

        // Sidebar and the page host beside it.
        _sidebarNav = new SidebarNav { Dock = DockStyle.Left, Width = SidebarWidth };
        _sidebarDivider = new Panel { Dock = DockStyle.Left, Width = SidebarDividerWidth, BackColor = ColorCardBorder };
        _pageHost = new Panel { Dock = DockStyle.Fill, BackColor = ColorBgPage };
        // Every page and sub-page starts hidden, fill-docked and scrollable, so none shows until
        // code elsewhere makes it visible.
        Panel NewPage() => new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ColorBgPage, Visible = false };
        _pageCurrentStatus = NewPage();
        _pageBasicInfo = NewPage();
        _pageDeviceControl = NewPage();
        _pageHistory = NewPage();
        _pageSchedule = NewPage();
        _pageShutdownSettings = NewPage();
        _pageAlertThresholds = NewPage();
        _pageEmailSettings = NewPage();

        // Current Status: three tabs over the diagram, gauge and trend pages.
        _subTabBar = new SegmentedTabControl(Loc.T("圖示"), Loc.T("儀錶"), Loc.T("曲線")) { Location = new Point(PageX, 16), Size = new Size(360, 36) };
        _subPageHost = new Panel { Location = new Point(0, 64), Size = new Size(PageContentWidth, DesignHeight - HeaderHeight - 64) };
        _pageDiagram = NewPage();
        _pageGauges = NewPage();
        _pageTrend = NewPage();
        _powerFlowPanel = new PowerFlowPanel();
        _flagsFlow = new FlowLayoutPanel { AutoSize = true };
        _gaugeInputVoltage = new GaugeControl();
        _gaugeOutputVoltage = new GaugeControl();
        _gaugeLoad = new GaugeControl();
        _gaugeFrequency = new GaugeControl();
        _gaugeTemperature = new GaugeControl();
        _gaugeBatteryCapacity = new GaugeControl();
        _trendListPanel = new Panel { Location = new Point(PageX - 14, 0), Size = new Size(208, 500) };
        _trendStatsPanel = new Panel { Location = new Point(PageX + 208, 0), Size = new Size(480, 56) };
        // The plot starts at PageX + 208 and is PageContentWidth - 2·PageX - 208 wide, so its
        // right edge lands at PageContentWidth - PageX, leaving the same PageX margin as on the
        // left.
        _trendPlot = new() { Location = new Point(PageX + 208, 60), Size = new Size(PageContentWidth - PageX * 2 - 208, 440) };
        _trendHoverBox = new DoubleBufferedPanel { Visible = false, BackColor = Color.Transparent };

        // History: chart, events calendar and self-test log tabs.
        _historySubTabBar = new SegmentedTabControl(Loc.T("數據曲線"), Loc.T("事件記錄"), Loc.T("自測紀錄")) { Location = new Point(PageX, 16), Size = new Size(360, 36) };
        _historySubPageHost = new Panel { Location = new Point(0, 64), Size = new Size(PageContentWidth, DesignHeight - HeaderHeight - 64) };
        _pageHistoryChart = NewPage();
        _pageHistoryEvents = NewPage();
        _pageHistorySelfTest = NewPage();
        _historyLblRange = new Label();
        _historyCmbRange = new ComboBox();
        _historyBtnRefresh = new Button();
        _historyLegendPanel = new Panel { Location = new Point(PageX, 0), Size = new Size(PageContentWidth - PageX * 2, 56), AutoSize = true };
        _historyFormsPlot = new() { Location = new Point(PageX, 60), Size = new Size(PageContentWidth - PageX * 2, 500) };
        _historyHoverBox = new DoubleBufferedPanel { Visible = false, BackColor = Color.Transparent };
        _historyCalendar = new HistoryCalendarControl();
        _historyEventsDayLabel = new Label();
        _historyLvEvents = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false };
        _historyEventsContextMenu = new ContextMenuStrip();
        _historyLvSelfTest = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false };
        _historySelfTestContextMenu = new ContextMenuStrip();
        _selfTestChartPanel = new Panel();
        _selfTestChartLabel = new Label { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
        _selfTestFormsPlot = new() { Dock = DockStyle.Fill };

        // Settings pages.
        _numShutdownDelay = new NumericUpDown();
        _radioShutdownActionShutdown = new RadioButton();
        _radioShutdownActionHibernate = new RadioButton();
        _chkTurnOffUpsOutput = new CheckBox();
        _cmbUpsOutputOffDelay = new ComboBox();
        _numShutdownGraceSeconds = new NumericUpDown();
        _chkAutoStartOnBoot = new CheckBox();
        _lblShutdownExample = new Label();
        _numShutdownBatteryPercentThreshold = new NumericUpDown();
        _chkShutdownBatteryPercentEnabled = new CheckBox();
        _numLoadThreshold = new NumericUpDown();
        _numTempThreshold = new NumericUpDown();
        _numInputVoltageThreshold = new NumericUpDown();
        _numOutputVoltageThreshold = new NumericUpDown();
        _numFrequencyThreshold = new NumericUpDown();
        _numBatteryCapacityThreshold = new NumericUpDown();
        _chkLoadWarningEnabled = new CheckBox();
        _chkTempWarningEnabled = new CheckBox();
        _chkInputVoltageWarningEnabled = new CheckBox();
        _chkOutputVoltageWarningEnabled = new CheckBox();
        _chkFrequencyWarningEnabled = new CheckBox();
        _chkBatteryCapacityWarningEnabled = new CheckBox();
        _chkEmailEnabled = new CheckBox();
        _txtSmtpHost = new TextBox();
        _numSmtpPort = new NumericUpDown();
        _chkSmtpSsl = new CheckBox();
        _txtSmtpUsername = new TextBox();
        _txtSmtpPassword = new TextBox();
        _txtEmailTo = new TextBox();
        _btnTestEmail = new Button();
        _lblTestEmailResult = new Label();
        _lvScheduleTasks = new ListView { View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false };
        // Allocated with seven null slots that must be filled before the array is read.
        _scheduleDayChecks = new CheckBox[7];
        _dtpScheduleShutdown = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
        _dtpScheduleRestore = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
        _dtpSelfTestTime = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true };
        _radioSelfTest10s = new RadioButton { Checked = true };
        _radioSelfTestMinutes = new RadioButton();
        // Self-test length in minutes is limited to 1–99 and defaults to 10.
        _numSelfTestMinutes = new NumericUpDown { Minimum = 1, Maximum = 99, Value = 10 };
        _trayIcon = new NotifyIcon();
        _trayMenu = new ContextMenuStrip();

        // Reading Handle forces the window handle to be created, so the DPI and
        // Screen.FromHandle below refer to the actual window and its monitor.
        _ = Handle;
        using (var dpiGraphics = CreateGraphics())
            _dpiScale = dpiGraphics.DpiX / 96f;
        // Re-applies the saved auto-start choice on every launch.
        AppUpdater.SetAutoStartEnabled(_settings.AutoStartOnBoot);

        Text = "IDEAL PowerLink";
        ClientSize = new Size(DesignWidth, DesignHeight);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        BackColor = ColorBgPage;
        Font = new Font("Segoe UI", 10.5f);

        _logoImage = LoadEmbeddedLogo();
        // The shutdown monitor is configured from settings before the pages are built.
        _autoShutdownMonitor.UtilityFailDelay = TimeSpan.FromMinutes(_settings.ShutdownDelayMinutes);
        _autoShutdownMonitor.BatteryPercentTriggerEnabled = _settings.BatteryPercentShutdownEnabled;
        _autoShutdownMonitor.BatteryPercentThreshold = _settings.BatteryPercentShutdownThreshold;
        BuildHeader();
        BuildSidebarAndPages();
        BuildTrayIcon();

        // Dock layout handles the last-added control first, so the header takes the full-width top
        // strip before the sidebar and divider take the left edge and the page host fills what is
        // left.
        Controls.Add(_pageHost);
        Controls.Add(_sidebarDivider);
        Controls.Add(_sidebarNav);
        Controls.Add(_messagePanel);
        Controls.Add(_headerPanel);

        // Design size times DPI scale: a design width of 1000 at 1.5 becomes 1500 pixels.
        ClientSize = new Size((int)Math.Round(DesignWidth * _dpiScale), (int)Math.Round(DesignHeight * _dpiScale));

        // Child bounds are scaled once, after every Build* method has placed its controls at
        // design coordinates.
        UiKit.ScaleChildrenForDpi(this, _dpiScale);

        // Regions are in pixels and are not scaled with the control, so each stored design radius
        // is re-applied at the DPI-scaled size.
        foreach (var (ctl, r) in _roundedButtons)
        {
            UiKit.ApplyRoundedRegion(ctl, r * _dpiScale);
        }

        // 工作區安全最後縮放:依實際工作區縮小到塞得進而已,居中在工作區;同時 Regions 跟著縮小
        {
            // Each side is limited to √(1/3) ≈ 0.577 of the work area. For a 1920×1040 area and a
            // 1500×900 client that gives min(0.739, 0.667) = 0.667.
            const float safetyMargin = 0.33333334f;
            float safetyFactor = MathF.Sqrt(safetyMargin);
            Rectangle workArea = Screen.FromHandle(Handle).WorkingArea;
            float fitScale = Math.Min(
                workArea.Width * safetyFactor / ClientSize.Width,
                workArea.Height * safetyFactor / ClientSize.Height);
            // Clamped to 0.85–1.0, so the window is never enlarged and never shrunk below 85%; the
            // 0.667 above becomes 0.85.
            fitScale = Math.Min(Math.Max(fitScale, 0.85f), 1.0f);
            // Factors within rounding of 1 skip the second rescale entirely.
            if (fitScale < 0.999f)
            {
                ClientSize = new Size((int)Math.Round(ClientSize.Width * fitScale), (int)Math.Round(ClientSize.Height * fitScale));
                UiKit.ScaleChildrenForDpi(this, fitScale);
                // The form's font is scaled separately from the children's fonts, which
                // ScaleFontsForZoom handles next.
                Font = new Font(Font.FontFamily, Font.Size * fitScale, Font.Style);
                UiKit.ScaleFontsForZoom(this, fitScale);
                // Regions are rebuilt again, now at DPI times fit factor, because the buttons have
                // just been resized.
                foreach (var (ctl, r) in _roundedButtons)
                {
                    UiKit.ApplyRoundedRegion(ctl, r * _dpiScale * fitScale);
                }
                // These controls are given the fit factor through their own ZoomScale property in
                // addition to the generic scaling above.
                _sidebarNav.ZoomScale = fitScale;
                _subTabBar.ZoomScale = fitScale;
                _historySubTabBar.ZoomScale = fitScale;
                _powerFlowPanel.ZoomScale = fitScale;
                _gaugeInputVoltage.ZoomScale = fitScale;
                _gaugeOutputVoltage.ZoomScale = fitScale;
                _gaugeLoad.ZoomScale = fitScale;
                _gaugeFrequency.ZoomScale = fitScale;
                _gaugeTemperature.ZoomScale = fitScale;
                _gaugeBatteryCapacity.ZoomScale = fitScale;
                _historyCalendar.ZoomScale = fitScale;
                // Centres the outer window, borders included, in the work area, since the shrunken
                // window no longer matches its earlier position.
                Location = new Point(
                    workArea.Left + (workArea.Width - Width) / 2,
                    workArea.Top + (workArea.Height - Height) / 2);
            }
            // Combined factor kept for later use: 1.5 DPI with a 0.85 fit gives 1.275, and with no
            // shrink it equals _dpiScale.
            _postConstructionUiScale = _dpiScale * fitScale;
        }
        // Minimised only once sized and placed, with a manual position: Mono restores the size the
        // window had when minimised, and moves a window at a default location when minimising it.
        if (Program.StartMinimizedToTray)
        {
            StartPosition = FormStartPosition.Manual;
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }
        // Forces a layout pass on pages that are still hidden, so their layout is already done
        // when they are first shown.
        foreach (var page in new[] { _pageDiagram, _pageGauges, _pageBasicInfo, _pageDeviceControl, _pageSchedule, _pageAlertThresholds, _pageShutdownSettings, _pageEmailSettings, _pageHistory, _trendListPanel })
        {
            page.PerformLayout();
        }
        _btnConnect.Click += async (_, _) => await ToggleConnectionAsync(true);
        // The poll timer is only wired here; nothing in this file starts it.
        _pollTimer.Tick += async (_, _) => await PollAsync();
        _autoReconnectTimer.Tick += async (_, _) => await AutoReconnectIfDisconnectedAsync();
        // The reconnect and pulse timers start immediately, before the window is shown.
        _autoReconnectTimer.Start();
        _trendPulseTimer.Tick += (_, _) => TickTrendPulse();
        _trendPulseTimer.Start();
        FormClosing += MainForm_FormClosing;

        // Shown is raised once, on the first display, so this block runs once per start.
        Shown += async (_, _) =>
        {
            if (Program.StartMinimizedToTray)
            {
                MinimizeToTray();
            }
            ActiveControl = _btnConnect;
            foreach (var page in new[] { _pageDiagram, _pageGauges, _pageBasicInfo, _pageDeviceControl, _pageSchedule, _pageAlertThresholds, _pageShutdownSettings, _pageEmailSettings, _pageHistory })
            {
                // Scroll positions are reset after the first layout, so every page opens at its
                // top.
                page.AutoScrollPosition = new Point(0, 0);
            }
            // Not awaited: the update check runs alongside the reconnect below.
            AppUpdater.CheckForUpdatesAsync(false);
            // Tries to connect right away instead of waiting up to 5 s for the first reconnect
            // tick.
            await AutoReconnectIfDisconnectedAsync();
            // Run on a pool thread so the UI is not blocked while the power setting is checked. Ok
            // and Disabled need no action; any other result is written to the event log, with a
            // separate message when elevation was declined.
            _ = Task.Run(() =>
            {
                var usssResult = UsbPowerManagement.EnsureDisabled();
                if (usssResult == UsbSelectiveSuspendResult.Ok || usssResult == UsbSelectiveSuspendResult.Disabled)
                {
                    return;
                }
                string usssMessage = usssResult == UsbSelectiveSuspendResult.UserDeclinedElevation
                    ? Loc.T("USB 選擇性暫停設定目前仍為啟用(使用者未授權提升權限)。")
                    : Loc.T("嘗試停用 USB 選擇性暫停設定失敗。");
                _dataLogger?.LogEvent(Loc.T("USB 電源管理"), usssMessage, DateTime.Now);
            });
        };
    }

    private void BuildTrayIcon()
    {
        // ExtractAssociatedIcon can return null, in which case the generic application icon is
        // used.
        Icon? trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _trayIcon.Icon = trayIcon ?? SystemIcons.Application;
        // The window uses the same icon as the tray.
        Icon = _trayIcon.Icon;
        _trayIcon.Text = "IDEAL PowerLink";
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();

        _trayMenu.Items.Add(Loc.T("顯示主視窗"), null, (_, _) => RestoreFromTray());
        _trayMenu.Items.Add(new ToolStripSeparator());
        _trayMenu.Items.Add(Loc.T("結束程式"), null, (_, _) => ExitApplication());
        _trayIcon.ContextMenuStrip = _trayMenu;
    }

    private void RestoreFromTray()
    {
        // Show alone would leave a minimised window minimised, so the state is set back to Normal
        // and the taskbar button restored before activating.
        Show();
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    protected override void WndProc(ref Message m)
    {
        // Stopwatch.Frequency is ticks per second, so 180 * Frequency is the 180 s mark.
        if (m.Msg == Program.WmShowMainWindow)
        {
            // The Stopwatch timestamp counts from system start. When this instance started
            // minimized to the tray, show requests arriving in the first 180 s after boot are
            // ignored and the window stays hidden.
            if (!Program.StartMinimizedToTray || System.Diagnostics.Stopwatch.GetTimestamp() >= 180 * System.Diagnostics.Stopwatch.Frequency)
            {
                RestoreFromTray();
            }
            return;
        }
        // Every other message goes to the default handler.
        base.WndProc(ref m);
    }

    private void MinimizeToTray()
    {
        // ShowInTaskbar first: under Mono, changing it recreates the window handle, and a hidden
        // window whose handle is recreated comes back on screen.
        ShowInTaskbar = false;
        Hide();
        // The balloon appears at most once per run, for 3000 ms.
        if (!_hasShownTrayHint)
        {
            _trayIcon.ShowBalloonTip(3000, "IDEAL PowerLink", Loc.T("程式已縮小到系統匣,仍會持續監控。雙擊圖示可還原視窗。"), ToolTipIcon.Info);
            _hasShownTrayHint = true;
        }
    }

    private void ExitApplication()
    {
        // Set before Close so that FormClosing takes the shutdown path instead of asking the user.
        _isExiting = true;
        Close();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // Closes not started by the user, such as a Windows shutdown, and closes after an exit
        // choice never prompt; they disconnect and release the tray icon and logger.
        if (_isExiting || e.CloseReason != CloseReason.UserClosing)
        {
            Disconnect();
            _trayIcon.Visible = false;
            _dataLogger?.Dispose();
            return;
        }

        // Cancelled up front, so every answer except Close leaves the form open.
        e.Cancel = true;

        switch (ConfirmCloseOrHide())
        {
            case CloseChoice.Close:
                _isExiting = true;
                // After this handler returns: Mono raises no FormClosing for a Close nested in it.
                BeginInvoke(new Action(Close));
                break;
            case CloseChoice.Hide:
                MinimizeToTray();
                break;
            default: // Cancel / closed without an explicit choice
                break;
        }
    }

    /// <summary>
    /// Maps Yes to Hide, No to Close, and anything else, such as Escape or the title-bar close, to
    /// Cancel.
    /// </summary>
    private CloseChoice ConfirmCloseOrHide()
    {
        using Form dialog = new()
        {
            Text = Loc.T("關閉視窗"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(440, 190),
            Font = new Font("Segoe UI", 10.5f)
        };

        Label label = new()
        {
            Text = Loc.T("要直接關閉程式,還是隱藏到系統匣繼續在背景監控?"),
            AutoSize = false,
            Size = new Size(400, 40),
            Location = new Point(20, 16)
        };

        Button hideButton = new()
        {
            Text = Loc.T("隱藏到背景"),
            DialogResult = DialogResult.Yes,
            Size = new Size(400, 36),
            Location = new Point(20, 86),
            FlatStyle = FlatStyle.Flat
        };

        Button closeButton = new()
        {
            Text = Loc.T("關閉程式"),
            DialogResult = DialogResult.No,
            Size = new Size(400, 36),
            Location = new Point(20, 132),
            FlatStyle = FlatStyle.Flat
        };

        dialog.Controls.Add(label);
        dialog.Controls.Add(hideButton);
        dialog.Controls.Add(closeButton);
        // Enter picks hiding, not closing.
        dialog.AcceptButton = hideButton;
        // The empty list means the dialog has no rounded controls to re-region.
        UiKit.ApplyDpiScaleOnShown(dialog, 440, 190, new List<(Control, float)>());

        return dialog.ShowDialog(this) switch
        {
            DialogResult.Yes => CloseChoice.Hide,
            DialogResult.No => CloseChoice.Close,
            _ => CloseChoice.Cancel
        };
    }

    private static DataLogger? CreateDataLogger()
    {
        try
        {
            string dbDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IDEALPowerLink");
            return new DataLogger(Path.Combine(dbDir, "upsdata.db"));
        }
        catch
        {
            // Logging is non-critical; the app should keep working if the database can't be initialized.
            return null;
        }
    }
}
