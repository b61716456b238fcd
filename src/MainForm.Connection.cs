/*
 * Manages the main window's UPS connection and builds a few of its UI widgets. A connect attempt
 * runs device discovery on a thread-pool thread. Discovery tries the last successful path first,
 * then built-in and learned VID/PID pairs that are actually enumerated, then auto-detection.
 * FinishConnectingAsync then resets per-connection state, waits for a valid status reply, runs the
 * rating and info queries under time caps, and only then starts the poll timer. The async queries
 * and commands capture the current transport and compare it with _transport after each await, so
 * replies that arrive after a disconnect or reconnect are dropped. Manual disconnects and failed
 * connects both go through ResetConnectionStateToDisconnected.
 */
using System.Globalization;
using System.Text.Json;
using HidSharp;

namespace UpsMonitor;

public partial class MainForm : Form
{
    // 嘗試讀出嵌在 exe 裡的品牌 logo PNG(assembly resource)。
    // 完全安靜失敗:沒埋進去、或讀檔出錯,就回傳 null,由呼叫端落回文字標題。
    private static Image? LoadEmbeddedLogo()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Embedded resource names carry a namespace prefix, so the first name ending in
            // ideal.png, in any letter case, is taken.
            string? resName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("ideal.png", StringComparison.OrdinalIgnoreCase));
            if (resName == null) return null;
            using var stream = asm.GetManifestResourceStream(resName);
            if (stream == null) return null;
            // Not disposed: GDI+ reads the image's stream for as long as the image lives.
            var ms = new System.IO.MemoryStream();
            // Copying into a separate MemoryStream lets the using dispose the resource stream
            // while the image keeps its own backing stream, and rewinding to 0 makes FromStream
            // read from the start.
            stream.CopyTo(ms);
            ms.Position = 0;
            return Image.FromStream(ms);
        }
        catch { return null; }
    }

    // 設計稿的每個 section header:粗體、灰色。
    private static Label CreateSectionHeader(string title) => new()
    {
        Text = title,
        Font = new Font("Segoe UI", 11f, FontStyle.Bold),
        ForeColor = ColorTextMuted,
        AutoSize = true
    };

    // 以邏輯寬度量出文字自動換行後的高度(依 DPI 換算成實際像素再換算回來)。
    private int MeasureWrappedHeight(string text, Font font, int width)
    {
        // Converts logical width to pixels before measuring and divides the height back
        // afterwards: width 300 at _dpiScale 1.5 measures at 450 px, and a 60 px result returns
        // 40. Math.Max keeps the width at least 1 for zero or negative input.
        int scaledWidth = Math.Max(1, (int)Math.Round(width * _dpiScale));
        // An unbounded height lets the text wrap freely, and WordBreak with TextBoxControl makes
        // the measurement wrap the way a multi-line label does.
        return (int)Math.Round(TextRenderer.MeasureText(text, font, new Size(scaledWidth, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height / _dpiScale);
    }

    // 設計稿的一行 flag:小圓點 + 文字,包在淺灰圓角 pill 裡。
    private static (Panel container, DotIndicator dot, Label label) CreateFlagItem(string text, int containerWidth, Font font)
    {
        // The pill has a fixed height of 28, and its margin leaves 12 to the right and 10 below
        // for spacing from neighbours.
        var container = new Panel { Size = new Size(containerWidth, 28), Margin = new Padding(0, 0, 12, 10), BackColor = ColorBgPage };
        container.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Insetting by half a pixel and shrinking by 1 keeps the antialiased edge inside the
            // panel. A radius of half the height (13.5 for 27) gives fully round ends.
            var r = new RectangleF(0.5f, 0.5f, container.Width - 1, container.Height - 1);
            using var brush = new SolidBrush(Color.FromArgb(238, 238, 241));
            UiKit.FillRoundedRect(g, brush, r, r.Height / 2f);
        };

        // The dot sits at x 12 and the label starts at x 28, so the text follows the dot on the
        // same row.
        var dot = new DotIndicator { DotColor = ColorDotInactive, Location = new Point(12, 9) };
        var label = new Label
        {
            Text = text,
            Font = font,
            ForeColor = ColorTextPrimary,
            BackColor = Color.Transparent,
            AutoSize = true,
            Location = new Point(28, 7)
        };
        container.Controls.Add(dot);
        container.Controls.Add(label);
        return (container, dot, label);
    }

    // 只讀參考數值一格:淺灰 label / 等寬大字數值 / 淺灰單位。
    // 回傳的 value 是數值那一格的 Label,呼叫端之後直接更新它的文字。
    private static (Panel container, Label value) CreateSecondaryReadout(string label, string unit)
    {
        var container = new Panel { BackColor = ColorCardBg };
        var titleLabel = new Label
        {
            Text = label,
            Font = new Font("Segoe UI", 9.5f),
            ForeColor = ColorTextMuted,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 34
        };
        var valueLabel = new Label
        {
            Text = "--",
            Font = new Font("Consolas", 13f, FontStyle.Bold),
            ForeColor = ColorTextPrimary,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 22
        };
        var unitLabel = new Label
        {
            Text = unit,
            Font = new Font("Segoe UI", 9f),
            ForeColor = ColorTextMuted,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Top,
            Height = 16
        };
        // Top-docked controls are laid out from the last added, so adding unit, value, title
        // stacks them title, value, unit from top to bottom.
        container.Controls.Add(unitLabel);
        container.Controls.Add(valueLabel);
        container.Controls.Add(titleLabel);
        return (container, valueLabel);
    }

    private async Task AutoReconnectIfDisconnectedAsync()
    {
        // Skips when already connected, when the disabled button shows an attempt is in progress,
        // or after a manual disconnect.
        if (_connected || !_btnConnect.Enabled || _suppressAutoReconnect) return;
        await ToggleConnectionAsync(userInitiated: false);
    }

    private async Task ToggleConnectionAsync(bool userInitiated = true)
    {
        // While connected this always disconnects as a manual action, even when called with
        // userInitiated false.
        if (_connected)
        {
            Disconnect();
            return;
        }

        if (userInitiated)
        {
            // A manual connect clears the suppression set by a manual disconnect, so automatic
            // reconnects resume.
            _suppressAutoReconnect = false;
        }

        // A disabled button is what AutoReconnectIfDisconnectedAsync checks, so no second attempt
        // starts while this one runs.
        _btnConnect.Enabled = false;
        _lblConnectionStatus.Text = Loc.T("連線中...");
        _lblConnectionStatus.ForeColor = ColorTextMuted;
        ApplyHeroState(ColorHeroBgNeutral, ColorDotInactive, "…", Loc.T("連線中"), Loc.T("正在搜尋 UPS 裝置,請稍候"));

        // 記下這一輪嘗試的開始時間,失敗時用來累計每輪完整掃描花了多久。
        DateTime attemptStartedAt = DateTime.Now;
        try
        {
            // Discovery does blocking USB I/O, so it runs on the thread pool; the await resumes on
            // the UI context before FinishConnectingAsync touches controls.
            var (transport, deviceLabel) = await Task.Run(ConnectToKnownDevice);
            await FinishConnectingAsync(transport, deviceLabel);
        }
        catch (Exception ex)
        {
            // Automatic attempts only count the failure, record its duration and fire the
            // hard-reset check without awaiting it. No message is shown, and the finally still
            // runs after the return.
            ResetConnectionStateToDisconnected(userInitiated);
            if (!userInitiated)
            {
                // 自動重連走完完整一輪掃描仍然失敗 —— 這才算進 _consecutiveFullScanFailures。
                _consecutiveFullScanFailures++;
                _fullScanAttemptDurationsSeconds.Add((DateTime.Now - attemptStartedAt).TotalSeconds);
                _ = EscalateHardResetIfStuckAsync();
                return;
            }
            // 訊息要夠具體:分辨「沒插線」與「無法開啟裝置」兩種常見情況。
            string friendly = ex.Message.Contains("請確認 UPS 的 USB 排線已正確插好")
                ? Loc.T("連線失敗(請確認 UPS 的 USB 排線已正確插好)")
                : ex.Message.Contains("無法開啟這個")
                    ? Loc.T("連線失敗,請重新插拔 USB 線")
                    : Loc.T("連線失敗: ") + ex.Message;
            ShowMessage(friendly);
            _dataLogger?.LogEvent(Loc.T("錯誤"), friendly, DateTime.Now);
            RefreshEventLogPanel();
        }
        finally
        {
            // During a hard reset the button stays disabled, which also blocks automatic
            // reconnects.
            if (!_hardResetInProgress)
            {
                _btnConnect.Enabled = true;
            }
        }
    }

    private async Task FinishConnectingAsync(IUpsTransport transport, string deviceLabel)
    {
        _transport = transport;
        // The path is saved first so the next connect tries it even if the later queries time out.
        RememberLastConnectedDevice(transport);
        // 剛建立成功就把「連續走不完一輪重掃」的累積清零。
        _consecutiveFullScanFailures = 0;
        _fullScanAttemptDurationsSeconds.Clear();
        // The mock device label is shown as is; real devices get a "USB HID  ·  " prefix.
        _connectedDeviceLabel = Program.UseMockDevice ? deviceLabel : $"USB HID  ·  {deviceLabel}";
        _connected = true;
        _connectGraceUntil = DateTime.Now.AddSeconds(60);
        _firstPollSucceeded = false;
        _brandLockGraceUntil = DateTime.Now.AddMinutes(1);
        _brandLockTriggered = false;
        _btnConnect.Text = Loc.T("斷線");
        _btnConnect.BackColor = ColorSecondaryButton;
        _btnConnect.Enabled = true;
        _dotConnection.SetColor(ColorAccentAmber);
        _lblConnectionStatus.Text = Loc.T("連線中");
        _lblConnectionStatus.ForeColor = ColorAccentAmber;
        _lblDeviceSub.Text = _connectedDeviceLabel;
        ShowMessage(string.Empty);
        ApplyHeroState(ColorHeroBgNeutral, ColorDotInactive, "…", Loc.T("讀取中"), Loc.T("正在取得 UPS 狀態"));
        // Clearing the previous status and the high/low flags gives the first poll on the new link
        // a clean baseline to compare against.
        _previousStatus = null;
        _previousLoadHigh = false;
        _previousTempHigh = false;
        _previousInputVoltageHigh = false;
        _previousOutputVoltageHigh = false;
        _previousFrequencyHigh = false;
        _previousBatteryCapacityLow = false;
        _previousBatteryVoltageCritical = false;
        _lastMetricLogTime = null;

        // 先拿到一筆有效狀態,再去查額定參數與型號;兩個查詢各自設上限,
        // 逾時不中斷連線流程。期間連線若被替換或關閉就不再往下做。
        await RunConnectQ1UntilSuccessAsync(transport);
        // Each step rechecks the transport, because a disconnect or reconnect during an await
        // replaces or clears _transport.
        if (_transport == transport)
        {
            // WhenAny caps the wait at 20 seconds. The rating query can take up to 30 seconds of
            // waiting plus a minute of retries, and on timeout it keeps running unawaited.
            await Task.WhenAny(QueryUpsRatingAsync(), Task.Delay(TimeSpan.FromSeconds(20)));
        }
        if (_transport == transport)
        {
            await Task.WhenAny(QueryUpsInfoAsync(), Task.Delay(TimeSpan.FromSeconds(10)));
        }
        if (_transport == transport)
        {
            // Timed polling starts only after the rating and info steps have finished or hit their
            // caps.
            _pollTimer.Start();
        }
    }

    private (IUpsTransport Transport, string DeviceLabel) ConnectToKnownDevice()
    {
        if (Program.UseMockDevice)
        {
            var mock = new MockPipeTransport();
            mock.Connect();
            return (mock, "模擬裝置 (Named Pipe)");
        }

        // 先試上次成功連線的路徑
        if (_settings.LastConnectedKind == "indexed")
        {
            // Whichever fast path applies, it counts as connected only if a status inquiry
            // completes and its reply parses without an exception; otherwise the transport is
            // closed and the full search continues.
            var indexed = new IndexedStringUsbHidTransport(1, 0);
            try
            {
                indexed.Connect();
                UpsStatus.Parse(indexed.SendCommand(MegatecCommands.StatusInquiry()));
                return (indexed, $"USB String Descriptor (VID_{1:X4}&PID_{0:X4})");
            }
            catch { indexed.Disconnect(); }
        }
        else if (_settings.LastConnectedKind == "hid" &&
                 _settings.LastConnectedVendorId is int knownVid &&
                 _settings.LastConnectedProductId is int knownPid)
        {
            // The HID fast path needs both stored ids; if either is missing it goes straight to
            // the list search.
            var hid = new UsbHidTransport(knownVid, knownPid);
            try
            {
                hid.Connect();
                UpsStatus.Parse(hid.SendCommand(MegatecCommands.StatusInquiry()));
                return (hid, $"USB HID (VID_{knownVid:X4}&PID_{knownPid:X4})");
            }
            catch { hid.Disconnect(); }
        }

        // 正常走權威清單比對路徑
        Exception? firstFailure = null;
        // A snapshot of the enumerated VID/PID pairs lets absent candidates be skipped without any
        // attempt to open them.
        var present = DeviceList.Local.GetHidDevices().Select(d => (d.VendorID, d.ProductID)).ToHashSet();
        // Built-in entries come before learned ones, so a pair listed in both is tried as the
        // built-in entry first.
        var candidates = KnownUpsDevices.All
            .Concat(_settings.LearnedDevices.Select(LearnedDeviceToEntry));
        foreach (var candidate in candidates)
        {
            if (!present.Contains((candidate.VendorId, candidate.ProductId))) continue;
            var transport = candidate.CreateTransport();
            try
            {
                transport.Connect();
                UpsStatus.Parse(transport.SendCommand(MegatecCommands.StatusInquiry()));
                return (transport, $"{candidate.DisplayName} (VID_{candidate.VendorId:X4}&PID_{candidate.ProductId:X4})");
            }
            catch (Exception ex)
            {
                // Each failure overwrites the stored exception, so the one kept is from the last
                // candidate that was tried.
                firstFailure = ex;
                transport.Disconnect();
            }
        }

        try
        {
            // Auto-detection is the last resort, and a device found this way is added to the
            // learned list.
            var result = UsbHidTransport.AutoDetect();
            RememberIfNewDevice(result.Item1);
            return result;
        }
        catch (Exception ex)
        {
            // If a present candidate failed, its exception is thrown in place of the auto-detect
            // one.
            throw firstFailure ?? ex;
        }
    }

    /// <summary>
    /// A Kind of "indexed" gives the string-descriptor transport; any other value gives
    /// UsbHidTransport.
    /// </summary>
    private static KnownUpsDevices.Entry LearnedDeviceToEntry(AppSettings.LearnedDevice d) =>
        new(d.VendorId, d.ProductId, d.DisplayName, d.Kind,
            d.Kind == "indexed"
                ? () => new IndexedStringUsbHidTransport(d.VendorId, d.ProductId)
                : () => new UsbHidTransport(d.VendorId, d.ProductId));

    private void RememberIfNewDevice(IUpsTransport transport)
    {
        (int vid, int pid, string kind, string displayName)? signature = transport switch
        {
            IndexedStringUsbHidTransport indexed => (indexed.VendorId, indexed.ProductId, "indexed", "USB String Descriptor"),
            UsbHidTransport hid => (hid.VendorId, hid.ProductId, "hid", "USB HID"),
            _ => null
        };
        // Transports of any other type, such as the mock, are never learned.
        if (signature is null) return;
        var (vid, pid, _, _) = signature.Value;

        // A pair is learned only if neither list holds that VID/PID, whatever its kind, so each
        // pair is added at most once.
        bool alreadyKnown = KnownUpsDevices.All.Any(e => e.VendorId == vid && e.ProductId == pid)
                            || _settings.LearnedDevices.Any(e => e.VendorId == vid && e.ProductId == pid);
        if (alreadyKnown) return;

        // The settings are saved right away so the learned device survives a restart.
        _settings.LearnedDevices.Add(new AppSettings.LearnedDevice(vid, pid, signature.Value.kind, signature.Value.displayName));
        _settings.Save();
    }

    // 連線建立後記下這次的路徑,下次連線優先嘗試。
    private void RememberLastConnectedDevice(IUpsTransport transport)
    {
        var kind = transport switch
        {
            IndexedStringUsbHidTransport => "indexed",
            UsbHidTransport => "hid",
            _ => null
        };
        if (kind is null) return;

        _settings.LastConnectedKind = kind;
        // Ids are written only for a UsbHidTransport; otherwise the earlier stored ids are left as
        // they were.
        if (transport is UsbHidTransport hid)
        {
            _settings.LastConnectedVendorId = hid.VendorId;
            _settings.LastConnectedProductId = hid.ProductId;
        }
        _settings.Save();
    }

    private async Task QueryUpsInfoAsync()
    {
        // The in-flight flag makes an overlapping call return at once instead of sending a second
        // query.
        if (_transport is null || _queryUpsInfoInFlight) return;
        _queryUpsInfoInFlight = true;
        var transport = _transport;
        try
        {
            string raw = await SendCommandLockedAsync(transport, MegatecCommands.UpsInformation());
            // 查詢可能在連線被替換/關閉後才回來;棄用結果別寫進已經是新連線/已斷線的 UI。
            if (transport != _transport) return;
            var info = UpsInfo.Parse(raw);
            if (info.LooksValid)
            {
                // 型號直接顯示在裝置名稱下方的副標籤,介面資訊附在後面。
                _lblDeviceSub.Text = $"{info.DisplayName}  ·  {_connectedDeviceLabel}";
                _upsVersionText = info.Version;
                _infoVersionVal.Text = _upsVersionText;
            }
            else
            {
                // 解析不出欄位時,仍把裝置回傳的原始字串當成版本資訊顯示。
                string deviceValue = string.Join(" ", raw.TrimStart('#').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                if (!string.IsNullOrWhiteSpace(deviceValue))
                {
                    _upsVersionText = deviceValue;
                    _infoVersionVal.Text = deviceValue;
                }
            }
        }
        catch { /* 少數 UPS 不支援資訊查詢,解析不出來就維持原樣 */ }
        finally { _queryUpsInfoInFlight = false; }
    }

    // 額定資訊只在剛連線時查:先等第一筆狀態輪詢成功(最多 30 秒),再送額定參數查詢;
    // 格式不符或全部是 0 時每 10 秒重試一次,最多 1 分鐘。查到後依額定電壓設定電壓表的分段。
    private async Task QueryUpsRatingAsync()
    {
        if (_transport is null) return;
        var transport = _transport;
        // Until the first poll succeeds, the loop calls PollAsync itself every 300 ms, for up to
        // 30 seconds.
        var waitDeadline = DateTime.Now.AddSeconds(30);
        while (!_firstPollSucceeded)
        {
            if (_transport != transport) return; // 等待期間已斷線/重連,放棄這次查詢
            if (DateTime.Now >= waitDeadline) break; // 第一筆成功輪詢遲遲不到,仍照樣送出查詢
            await PollAsync();
            if (_firstPollSucceeded) break;
            await Task.Delay(300);
        }
        if (_transport != transport) return;

        var deadline = DateTime.Now.AddMinutes(1);
        int attempt = 1;
        // Each failed try waits 10 seconds, so the one-minute deadline allows about six attempts.
        while (DateTime.Now < deadline)
        {
            if (_transport != transport) return; // 過程中連線被替換/關閉,停止重試
            try
            {
                string raw = await SendCommandLockedAsync(transport, MegatecCommands.UpsRatingInformation());
                // 重試期間連線可能已被替換/關閉,別把舊裝置的結果寫去新連線或已斷線的 UI。
                if (_transport != transport) break;
                var tokens = raw.Trim().TrimStart('#').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Needs at least four invariant-culture numbers, with rated voltage or battery
                // voltage positive: "#220.0 004 12.00 50.0" gives 220 V, 4 A, 12 V, 50 Hz.
                if (tokens.Length >= 4 &&
                    double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double vol) &&
                    double.TryParse(tokens[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double cur) &&
                    double.TryParse(tokens[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double batV) &&
                    double.TryParse(tokens[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double freq) &&
                    (vol > 0 || batV > 0))
                {
                    _ratedVoltage = vol;
                    _ratedCurrent = cur;
                    _ratedBatteryVoltage = batV;
                    _ratedFrequency = freq;
                    _infoRatedVoltageVal.Text = $"{vol:0.0} Vac";
                    _infoRatedCurrentVal.Text = $"{cur:0.0} A";
                    _infoRatedBatteryVal.Text = $"{batV:0.0} Vdc";
                    _infoRatedFrequencyVal.Text = $"{freq:0.0} Hz";
                    // A reply with only a positive battery voltage fills the labels but leaves the
                    // voltage gauges unchanged.
                    if (vol > 0)
                    {
                        ConfigureVoltageZones(_gaugeInputVoltage, vol);
                        ConfigureVoltageZones(_gaugeOutputVoltage, vol);
                    }
                    break;
                }
                // Each unusable reply or exception appends one timestamped line to a text file in
                // the temp folder.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "f_command_debug.txt"),
                    $"{DateTime.Now:HH:mm:ss.fff} 第 {attempt} 次嘗試,格式不符或全部是 0,原始內容=\"{raw}\"\n");
            }
            catch (Exception ex)
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "f_command_debug.txt"),
                    $"{DateTime.Now:HH:mm:ss.fff} 第 {attempt} 次嘗試發生例外: {ex.Message}\n");
            }
            await Task.Delay(TimeSpan.FromSeconds(10));
            attempt++;
        }
    }

    // 額定電池電壓相當於幾顆 12V 電池;尚未取得額定值時當成 1 顆。
    private double GetRatedBatteryVoltageMultiplier()
    {
        // NaN, null and non-positive values all yield 1. Otherwise 24 gives 2 and 36 gives 3,
        // while 6 rounds half-to-even to 0 and is raised to 1.
        if (_ratedBatteryVoltage is not double rated || !(rated > 0)) return 1;
        return Math.Max(1, Math.Round(_ratedBatteryVoltage.Value / 12));
    }

    /// <summary>
    /// A null reading, or one below the floor, is shown as the floor.
    /// </summary>
    private static double DisplayTemperature(double? raw) =>
        Math.Max(raw ?? TemperatureDisplayFloorCelsius, TemperatureDisplayFloorCelsius);

    // 由電池電壓以兩段線性估算剩餘電量百分比(依額定電池電壓換算電池顆數)。
    private double? EstimateBatteryPercent(double? currentVoltage)
    {
        if (currentVoltage is not double v) return null;
        double mult = GetRatedBatteryVoltageMultiplier();
        double lowVoltage = 11.0 * mult, lowPercent = 10.0, kneeVoltage = 11.1 * mult, kneePercent = 15.0;
        double fullVoltage = 13.2 * mult, fullPercent = 100.0;
        // Taking one battery as the example, 12.0 V is 15 + 0.9/2.1 × 85 ≈ 51.4% and 11.05 V is
        // 12.5%. The lower segment extrapolates, reaching 0 at 10.8 V, and the clamp below caps
        // values above 13.2 V at 100.
        double percent = v >= kneeVoltage
            ? kneePercent + (v - kneeVoltage) / (fullVoltage - kneeVoltage) * (fullPercent - kneePercent)
            : lowPercent + (v - lowVoltage) / (kneeVoltage - lowVoltage) * (kneePercent - lowPercent);
        return Math.Min(Math.Max(percent, 0), 100);
    }

    private async Task TriggerSelfTestAsync()
    {
        if (_transport is null)
        {
            ShowMessage(Loc.T("尚未連線,無法觸發自我測試。"));
            return;
        }

        var transport = _transport;
        try
        {
            // A TimeoutException here is treated as sent; any other exception is reported as a
            // failure.
            await SendCommandLockedAsync(transport, MegatecCommands.Test10Seconds(), 2000);
            if (_transport != transport) return;
            ShowMessage(Loc.T("已送出 10 秒自我測試指令。"));
        }
        catch (TimeoutException)
        {
            // 裝置收到指令後未必回應,逾時仍視為已送出。
            if (_transport != transport) return;
            ShowMessage(Loc.T("已送出 10 秒自我測試指令。"));
        }
        catch (Exception ex)
        {
            if (_transport != transport) return;
            ShowMessage(Loc.T("觸發自我測試失敗: ") + ex.Message);
            _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("觸發自我測試失敗: ") + ex.Message, DateTime.Now);
            RefreshEventLogPanel();
            return;
        }

        // Restarting the timer restarts its interval from now. This happens only when polling is
        // already running, so it never starts polling before a connect has finished.
        if (_pollTimer.Enabled)
        {
            _pollTimer.Stop();
            _pollTimer.Start();
        }
        _selfTestGraceUntil = DateTime.Now.AddSeconds(15);
        _dataLogger?.LogEvent(Loc.T("自我測試"), Loc.T("已觸發 10 秒自我測試"), DateTime.Now);
        RefreshEventLogPanel();
    }

    private async Task ToggleBeeperAsync()
    {
        if (_transport is null)
        {
            ShowMessage(Loc.T("尚未連線,無法切換蜂鳴器。"));
            return;
        }
        if (_beeperToggleInFlight) return;

        var transport = _transport;
        _beeperToggleInFlight = true;
        // The beeper state before the command is kept for comparison, or null when no status has
        // been read yet.
        _beeperExpectedPriorState = _previousStatus?.BeeperOn;
        _btnToggleBeeper.Enabled = false;
        _btnToggleBeeper.Text = Loc.T("切換中...");
        _lblBeeperStatus.Visible = false;
        // The completion source is stored in a field so that whoever sees the state change can
        // complete it and end the wait below.
        var tcs = new TaskCompletionSource<bool>();
        _beeperConfirmTcs = tcs;
        try
        {
            await SendCommandLockedAsync(transport, MegatecCommands.ToggleBeeper(), 2000);
            if (_transport != transport)
            {
                ResetBeeperToggleUi();
                return;
            }
        }
        catch (TimeoutException)
        {
            // 逾時仍可能已切換成功,交給之後的輪詢確認。
            if (_transport != transport)
            {
                ResetBeeperToggleUi();
                return;
            }
        }
        catch (Exception ex)
        {
            // The UI is reset even when the transport has changed; only the message and log entry
            // depend on it still matching.
            if (_transport == transport)
            {
                ShowMessage(Loc.T("切換蜂鳴器失敗: ") + ex.Message);
                _dataLogger?.LogEvent(Loc.T("錯誤"), Loc.T("切換蜂鳴器失敗: ") + ex.Message, DateTime.Now);
                RefreshEventLogPanel();
            }
            FailBeeperToggle();
            return;
        }

        if (_pollTimer.Enabled)
        {
            _pollTimer.Stop();
            _pollTimer.Start();
        }
        _dataLogger?.LogEvent(Loc.T("手動操作"), Loc.T("已送出切換蜂鳴器指令,等待確認"), DateTime.Now);
        RefreshEventLogPanel();

        // 7 秒內輪詢沒確認狀態改變,就當作切換失敗。
        if (await Task.WhenAny(tcs.Task, Task.Delay(7000)) != tcs.Task && _beeperToggleInFlight)
        {
            FailBeeperToggle();
        }
    }

    private void ResetBeeperToggleUi()
    {
        _beeperToggleInFlight = false;
        _beeperConfirmTcs = null;
        _btnToggleBeeper.Enabled = true;
        // With no status known, the beeper is treated as off.
        _btnToggleBeeper.Text = (_previousStatus?.BeeperOn ?? false) ? Loc.T("關閉蜂鳴器") : Loc.T("開啟蜂鳴器");
    }

    private void FailBeeperToggle()
    {
        ResetBeeperToggleUi();
        _lblBeeperStatus.Text = Loc.T("切換失敗,請再試一次");
        _lblBeeperStatus.Visible = true;
    }

    private void Disconnect() => Disconnect(userInitiated: true);

    private void Disconnect(bool userInitiated)
    {
        if (userInitiated)
        {
            _suppressAutoReconnect = true;
        }

        // An event is logged only if there was a transport, so disconnecting while already idle
        // writes nothing.
        bool hadTransport = _transport != null;
        ResetConnectionStateToDisconnected(userInitiated);
        if (hadTransport)
        {
            _dataLogger?.LogEvent(Loc.T("連線"), userInitiated ? Loc.T("已斷線") : Loc.T("讀取失敗(請重新連線)"), DateTime.Now);
            RefreshEventLogPanel();
        }
        if (!userInitiated)
        {
            ShowMessage(Loc.T("UPS 連線已中斷,請確認裝置與排線。"));
        }
    }

    private void ResetConnectionStateToDisconnected(bool userInitiated)
    {
        _pollTimer.Stop();
        // Incrementing _connectionEpoch marks a new connection generation before the transport is
        // closed and cleared.
        _connectionEpoch++;
        _transport?.Disconnect();
        _transport = null;
        // Clearing the in-flight poll flag keeps an abandoned poll from blocking the next
        // connection's polls.
        _pollInFlight = false;
        _connected = false;
        _consecutivePollFailures = 0;
        _softFailureStreakStartedAt = null;
        _hasResetSinceLastSuccess = false;
        _connectGraceUntil = null;
        _firstPollSucceeded = false;
        _brandLockGraceUntil = null;
        _brandLockTriggered = false;
        _batteryLowTestActive = false;
        _batteryLowTestStartedAt = null;
        // Resetting an in-flight beeper toggle also nulls its completion source, so the waiting
        // ToggleBeeperAsync times out at 7 seconds and then does nothing.
        if (_beeperToggleInFlight)
        {
            ResetBeeperToggleUi();
        }
        if (_powerToggleInFlight)
        {
            ResetPowerToggleUi();
        }
        _lblBeeperStatus.Visible = false;
        _btnConnect.Text = Loc.T("連線");
        _btnConnect.BackColor = ColorBrandAccent;
        _dotConnection.SetColor(ColorDotInactive);
        _lblConnectionStatus.Text = Loc.T("未連線");
        _lblConnectionStatus.ForeColor = ColorTextMuted;
        _connectedDeviceLabel = Loc.T("USB HID  ·  尚未連線");
        _lblDeviceSub.Text = _connectedDeviceLabel;
        // The hint depends on who disconnected: a manual disconnect suggests pressing Connect, and
        // a lost link suggests checking the UPS and cable.
        string hint = userInitiated ? Loc.T("按右上角「連線」開始監控") : Loc.T("請確認UPS已開啟並重新連接裝置線");
        ApplyHeroState(ColorHeroBgNeutral, ColorDotInactive, "○", Loc.T("尚未連線"), hint);
        ResetMetricValues();
        _powerFlowPanel.UpdateStatus(null, Loc.T("尚未連線"));
    }
}
