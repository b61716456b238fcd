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
        // Reading Handle forces the window handle to be created, so DeviceDpi and
        // Screen.FromHandle below refer to the actual window and its monitor.
        _ = Handle;
        _dpiScale = DeviceDpi / 96f;
        // The auto-start registration is brought in line with the saved setting on every launch.
        AppUpdater.SetAutoStartEnabled(_settings.AutoStartOnBoot);

        Text = "IDEAL PowerLink";
        ClientSize = new Size(DesignWidth, DesignHeight);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        BackColor = ColorBgPage;
        Font = new Font("Segoe UI", 10.5f);
        if (Program.StartMinimizedToTray)
        {
            WindowState = FormWindowState.Minimized;
            ShowInTaskbar = false;
        }

        _logoImage = LoadEmbeddedLogo();
        _autoShutdownMonitor.UtilityFailDelay = TimeSpan.FromMinutes(_settings.ShutdownDelayMinutes);
        _autoShutdownMonitor.BatteryPercentTriggerEnabled = _settings.BatteryPercentShutdownEnabled;
        _autoShutdownMonitor.BatteryPercentThreshold = _settings.BatteryPercentShutdownThreshold;
        BuildHeader();
        BuildSidebarAndPages();
        BuildTrayIcon();

        Controls.Add(_pageHost);
        Controls.Add(_sidebarDivider);
        Controls.Add(_sidebarNav);
        Controls.Add(_messagePanel);
        Controls.Add(_headerPanel);

        ClientSize = new Size((int)Math.Round(DesignWidth * _dpiScale), (int)Math.Round(DesignHeight * _dpiScale));

        UiKit.ScaleChildrenForDpi(this, _dpiScale);

        foreach (var (ctl, r) in _roundedButtons)
        {
            UiKit.ApplyRoundedRegion(ctl, r * _dpiScale);
        }

        // 工作區安全最後縮放:依實際工作區縮小到塞得進而已,居中在工作區;同時 Regions 跟著縮小
        {
            // The square root of one third is about 0.577, so the client area may use at most
            // about 57.7% of the work area's width and height, roughly a third of its area.
            const float safetyMargin = 0.33333334f;
            float safetyFactor = MathF.Sqrt(safetyMargin);
            Rectangle workArea = Screen.FromHandle(Handle).WorkingArea;
            float fitScale = Math.Min(
                workArea.Width * safetyFactor / ClientSize.Width,
                workArea.Height * safetyFactor / ClientSize.Height);
            // For example, a 1920x1040 work area and a 1500x1000 client give min(0.739, 0.600) =
            // 0.600, which is clamped to 0.85. The window is never enlarged and never shrunk below
            // 85%.
            fitScale = Math.Clamp(fitScale, 0.85f, 1.0f);
            // Factors this close to 1 skip the rescale.
            if (fitScale < 0.999f)
            {
                ClientSize = new Size((int)Math.Round(ClientSize.Width * fitScale), (int)Math.Round(ClientSize.Height * fitScale));
                UiKit.ScaleChildrenForDpi(this, fitScale);
                Font = new Font(Font.FontFamily, Font.Size * fitScale, Font.Style);
                UiKit.ScaleFontsForZoom(this, fitScale);
                foreach (var (ctl, r) in _roundedButtons)
                {
                    // The regions were built for the DPI scale alone, so they are rebuilt with the
                    // combined factor.
                    UiKit.ApplyRoundedRegion(ctl, r * _dpiScale * fitScale);
                }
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
                // The resized window is centred in the work area.
                Location = new Point(
                    workArea.Left + (workArea.Width - Width) / 2,
                    workArea.Top + (workArea.Height - Height) / 2);
            }
            // Stays equal to _dpiScale when no shrink was applied.
            _postConstructionUiScale = _dpiScale * fitScale;
        }
        // Pages are laid out again here so they use the final scaled sizes.
        foreach (var page in new[] { _pageDiagram, _pageGauges, _pageBasicInfo, _pageDeviceControl, _pageSchedule, _pageAlertThresholds, _pageShutdownSettings, _pageEmailSettings, _pageOtherSettings, _trendListPanel })
        {
            page.PerformLayout();
        }
        _btnConnect.Click += async (_, _) => await ToggleConnectionAsync(true);
        _pollTimer.Tick += async (_, _) => await PollAsync();
        _autoReconnectTimer.Tick += async (_, _) => await AutoReconnectIfDisconnectedAsync();
        _autoReconnectTimer.Start();
        _trendPulseTimer.Tick += (_, _) => TickTrendPulse();
        _trendPulseTimer.Start();
        FormClosing += MainForm_FormClosing;

        Shown += async (_, _) =>
        {
            if (Program.StartMinimizedToTray)
            {
                MinimizeToTray();
            }
            ActiveControl = _btnConnect;
            foreach (var page in new[] { _pageDiagram, _pageGauges, _pageBasicInfo, _pageDeviceControl, _pageSchedule, _pageAlertThresholds, _pageShutdownSettings, _pageEmailSettings, _pageOtherSettings })
            {
                // Scroll positions are reset once the window is actually shown.
                page.AutoScrollPosition = new Point(0, 0);
            }
            AppUpdater.CheckForUpdatesAsync(false);
            await AutoReconnectIfDisconnectedAsync();
            // This runs off the UI thread. Only results other than Ok or Disabled are logged, and
            // nothing is logged when the logger is null.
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
        // Falls back to the generic application icon when none can be extracted.
        Icon? trayIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _trayIcon.Icon = trayIcon ?? SystemIcons.Application;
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
        // Show comes first because the window may have been hidden rather than minimized.
        Show();
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Program.WmShowMainWindow)
        {
            // TickCount64 counts milliseconds since system start. When this instance started
            // minimized to the tray, show requests arriving in the first 180 s after boot are
            // ignored and the window stays hidden.
            if (!Program.StartMinimizedToTray || Environment.TickCount64 >= 180_000)
            {
                RestoreFromTray();
            }
            return;
        }
        base.WndProc(ref m);
    }

    private void MinimizeToTray()
    {
        Hide();
        ShowInTaskbar = false;
        // The balloon hint is shown at most once per run.
        if (!_hasShownTrayHint)
        {
            _trayIcon.ShowBalloonTip(3000, "IDEAL PowerLink", Loc.T("程式已縮小到系統匣,仍會持續監控。雙擊圖示可還原視窗。"), ToolTipIcon.Info);
            _hasShownTrayHint = true;
        }
    }

    private void ExitApplication()
    {
        _isExiting = true;
        Close();
    }

    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // An explicit exit, or any close not started by the user (such as Windows shutting down or
        // the app exiting), skips the dialog and releases the device, tray icon and logger.
        if (_isExiting || e.CloseReason != CloseReason.UserClosing)
        {
            Disconnect();
            _trayIcon.Visible = false;
            _dataLogger?.Dispose();
            return;
        }

        // The close is cancelled first. The Close choice then sets _isExiting, so the second Close
        // passes the check above.
        e.Cancel = true;

        switch (ConfirmCloseOrHide())
        {
            case CloseChoice.Close:
                _isExiting = true;
                Close();
                break;
            case CloseChoice.Hide:
                MinimizeToTray();
                break;
            default: // Cancel / closed without an explicit choice
                break;
        }
    }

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
        // Pressing Enter picks hiding rather than closing.
        dialog.AcceptButton = hideButton;
        UiKit.ApplyDpiScaleOnShown(dialog, 440, 190, new List<(Control, float)>());

        // Closing the dialog without picking a button gives Cancel, which leaves the window as it
        // is.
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
