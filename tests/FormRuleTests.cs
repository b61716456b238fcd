/*
 * Checks MainForm's rules inside the running program that App hosts, with one form and one
 * simulator shared by the whole "app" collection. Each test starts from App.Fresh through the
 * FormTest base and ends with a check that no exception reached the form's message loop. Tests act
 * through the simulator's stdin, through private members reached by reflection, or through
 * App.Answer for dialogs. They read results back from the simulator's command log, the dialog
 * list, the event log and form fields. Because the form and simulator carry over, tests take log
 * and dialog marks first and put back what they change in finally blocks.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace UpsMonitor.Tests;

// The rules, branches and error paths the features rest on, inside the running form.
[Collection("app")]
public class FormRuleTests : FormTest
{
    public FormRuleTests(App app) : base(app) { }

    /// <summary>
    /// Input 220 V, load 25 % and 50 Hz are fixed; the flag field 00000001 sets only the last bit,
    /// the simulator's beeper bit, so no failure, low-battery or test bit is raised.
    /// </summary>
    private static UpsStatus Q1(string output, string battery, string temperature) =>
        UpsStatus.Parse($"(220.0 220.0 {output} 025 50.0 {battery} {temperature} 00000001");

    [Fact]
    public void UpsVanishes_ClearMessages_ThenAutoReconnectWhenBack()
    {
        var since = DateTime.Now;
        // StopSimulator kills the simulator process, so the pipe goes away under a live
        // connection; the finally below starts a new one even when an assertion fails, since every
        // later test needs a device.
        app.StopSimulator();
        try
        {
            app.Until(() => !app.Get<bool>("_connected"), 15, "the lost connection");
            Assert.Equal(Loc.T("UPS 連線已中斷,請確認裝置與排線。"), app.Text("_lblMessage"));
            Assert.Contains(app.EventsSince(since), e => e.Message == Loc.T("連線失敗(請確認 UPS 的 USB 排線已正確插好)"));
            app.Until(() => app.Get<Button>("_btnConnect").Enabled, 10, "the connect button");
            app.Run("ToggleConnectionAsync", true); // the user tries while nothing answers
            Assert.StartsWith(Loc.T("連線失敗: ") + "裝置沒有連線", app.Text("_lblMessage"));
        }
        finally { app.StartSimulator(); }
        // Connect is not pressed again: the new simulator must be found by the form's own
        // reconnect, and that success must also hide the message panel.
        app.Until(() => app.Connected, 20, "the automatic reconnect");
        Assert.False(app.Get<Panel>("_messagePanel").Visible);
    }

    [Fact]
    public void UpsOutput_OffOnlyAfterConfirm_ConfirmedByStatus_OnAgain()
    {
        // Marks taken before acting, so the log and dialog checks count only what this test
        // caused.
        int mark = app.SimLog.Length, dialogs = app.DialogCount;
        string? subtitleWhileOff = null;
        try
        {
            // Answering the confirmation with No must open one dialog and send no S command.
            app.Answer = f => f.GetType().Name == "MessageBoxForm" ? DialogResult.No : null;
            app.Run("TogglePowerAsync");
            Assert.Single(app.DialogsSince(dialogs));
            Assert.DoesNotContain("<- S", app.SimLog.Substring(mark));
            app.Answer = f => f.GetType().Name == "MessageBoxForm" ? DialogResult.Yes : null;
            app.Run("TogglePowerAsync"); // returns once a status shows the output off
            // In the simulator S.2R9999 turns the output off after 0.2 min (12 s) and back on 9999
            // min later, so it stays off until the C below; SimGot counts only this exact command.
            Assert.Equal(1, app.SimGot("S.2R9999", mark));
            Assert.Equal(Loc.T("開啟 UPS"), app.Text("_btnTogglePower"));
            Assert.Equal(Loc.T("UPS 已關機"), app.Text("_lblHeroTitle"));
            subtitleWhileOff = app.Text("_lblHeroSubtitle");
            app.Run("TogglePowerAsync"); // turning it on asks nothing
            Assert.Equal(1, app.SimGot("C", mark));
            Assert.Equal(Loc.T("關閉 UPS"), app.Text("_btnTogglePower"));
            // Two dialogs in all, the No and Yes confirmations, so switching on added none.
            Assert.Equal(2, app.DialogsSince(dialogs).Length);
        }
        finally { app.Command("C"); }
        // The user turned it off: the hero card says how to turn it on, not to check the cable.
        Assert.Equal(Loc.T("如需恢復供電,請按「開啟 UPS」"), subtitleWhileOff);
    }

    [Fact]
    public void Beeper_ToggleConfirmedByTheNextStatus()
    {
        int mark = app.SimLog.Length;
        // The next status after Q must show this value flipped, since the simulator toggles the
        // beeper on each Q.
        bool before = app.Get<UpsStatus>("_previousStatus").BeeperOn;
        app.Call("SelectSidebarPage", "device-control");
        try
        {
            app.Run("ToggleBeeperAsync");
            Assert.Equal(1, app.SimGot("Q", mark));
            Assert.Equal(!before, app.Get<UpsStatus>("_previousStatus").BeeperOn);
            Assert.True(app.Get<Button>("_btnToggleBeeper").Enabled);
            Assert.Equal(before ? Loc.T("開啟蜂鳴器") : Loc.T("關閉蜂鳴器"), app.Text("_btnToggleBeeper"));
            Assert.False(app.Get<Label>("_lblBeeperStatus").Visible); // no "failed, try again"
        }
        finally { app.Call("SelectSidebarPage", "current-status"); }
    }

    [Fact]
    public void Alerts_OnePopupPerRisingEdge_RecoveryEvents_BatteryCriticalOnce()
    {
        var s = app.Get<AppSettings>("_settings");
        var since = DateTime.Now;
        int dialogs = app.DialogCount;
        // With the poll timer stopped, only the five statuses below reach UpdateThresholdWarnings,
        // and no live status changes the rising and falling edges in between.
        app.Quiet();
        try
        {
            app.UI(() =>
            {
                s.OutputVoltageWarningEnabled = true; s.OutputVoltageWarningVolt = 240;
                s.TemperatureWarningEnabled = true; s.TemperatureWarningCelsius = 45;
            });
            foreach (var status in new[]
            {
                Q1("250.0", "27.00", "50.0"), // both rise together: one popup listing both
                Q1("250.0", "27.00", "50.0"), // still high: nothing new
                Q1("220.0", "21.50", "30.0"), // both recover; battery below 2 x 11 V
                Q1("220.0", "21.50", "30.0"),
                Q1("220.0", "27.00", "30.0"),
            })
                app.Call("UpdateThresholdWarnings", status, DateTime.Now);
            // One dialog over the whole sequence, so the low battery adds an event here but no
            // further dialog.
            var popup = Assert.Single(app.DialogsSince(dialogs));
            Assert.Contains("Output voltage exceeds 240V", popup);
            Assert.Contains("Temperature exceeds 45°C", popup);
            var events = app.EventsSince(since).Select(e => e.Message).ToList();
            // The repeated high and low statuses still leave each event once, one per change.
            Assert.Single(events, "Output voltage exceeds 240V");
            Assert.Single(events, Loc.T("輸出電壓恢復正常"));
            Assert.Single(events, Loc.T("溫度恢復正常"));
            Assert.Single(events, Loc.T("電池電壓過低,請盡快關閉裝置或將 UPS 接上市電。"));
            Assert.Single(events, Loc.T("電池電壓恢復正常"));
        }
        finally
        {
            // The settings object is the form's live one, so the warnings are turned off again and
            // polling restarted for later tests.
            app.UI(() => { s.OutputVoltageWarningEnabled = false; s.TemperatureWarningEnabled = false; });
            app.Resume();
        }
    }

    [Theory]
    [InlineData("23:00", "07:00", 0, true, false, true, "S.2R0480")] // at the time; back on the next morning
    [InlineData("08:00", "08:00", 60, true, false, true, "S.2R1440")] // the window's last second; a full day
    [InlineData("23:00", "07:00", 61, true, false, true, null)]
    [InlineData("23:00", "07:00", -1, true, false, true, null)]
    [InlineData("23:00", "07:00", 30, false, false, true, null)] // disabled
    [InlineData("23:00", "07:00", 30, true, true, true, null)] // fired already that day
    [InlineData("23:00", "07:00", 30, true, false, false, null)] // not one of its days
    public void PowerSchedule_FiresOnceADayWithinAMinute(string off, string on, int seconds, bool enabled, bool firedThatDay, bool itsDay, string? command)
    {
        var day = DateTime.Today.AddDays(3); // not today, so the running polls leave the task alone
        // The task's only day is that date's weekday, or the next weekday when itsDay is false.
        var task = new ScheduledPowerTask
        {
            Enabled = enabled, Days = { itsDay ? day.DayOfWeek : day.AddDays(1).DayOfWeek },
            ShutdownTime = TimeSpan.Parse(off), RestoreTime = TimeSpan.Parse(on), LastTriggeredDate = firedThatDay ? day : null,
        };
        var store = app.Get<ScheduleStore>("_scheduleStore");
        int mark = app.SimLog.Length;
        app.UI(() => store.Tasks.Add(task));
        try
        {
            // Checked at a chosen moment rather than now: the rows fire from 0 through 60 s after
            // ShutdownTime, not at 61 s or 1 s before. Restore delay: 23:00 to 07:00 is 8 h, 480
            // min; 08:00 to 08:00 is a full day, 1440.
            app.Run("CheckScheduledPowerAsync", day + task.ShutdownTime + TimeSpan.FromSeconds(seconds));
            // Counts every S line, so a second firing fails too.
            Assert.Equal(command is null ? 0 : 1, app.SimLog.Substring(mark).Split('\n').Count(l => l.Contains("<- S")));
            if (command is null) return;
            Assert.Equal(1, app.SimGot(command, mark));
            // Loaded from disk, so the firing date must have been saved.
            Assert.Contains(ScheduleStore.Load().Tasks, t => t.LastTriggeredDate == day);
        }
        finally
        {
            app.UI(() => { store.Tasks.Remove(task); store.Save(); });
            // C clears the shutdown the simulator holds for 12 s, before the output goes off.
            if (command != null) app.Command("C");
        }
    }

    [Fact]
    public void AutoShutdown_Cancel_NoShutdown_RearmsAfterRecovery()
    {
        int dialogs = app.DialogCount, shutdowns = App.ShutdownLog.Length;
        var since = DateTime.Now;
        // Counts only shutdown warning windows among the dialogs.
        int Warnings() => app.DialogsSince(dialogs).Count(d => d.StartsWith(nameof(ShutdownWarningForm)));
        app.Answer = f => f is ShutdownWarningForm ? DialogResult.Cancel : App.DefaultAnswer(f);
        // 21.5 V is at or below the simulator's 22 V low mark, so the next status carries the
        // battery-low bit.
        app.Sim("battery 21.5");
        app.Until(() => app.EventsSince(since).Any(e => e.Message == Loc.T("使用者取消本次自動關機")), 15, "the cancelled warning");
        Thread.Sleep(2500); // still low: no second warning
        Assert.Equal(1, Warnings());
        app.Sim("battery 27");
        // A status without the low bit must come before the second drop, which is what the second
        // warning is then waited for.
        app.Until(() => !app.Get<UpsStatus>("_previousStatus").BatteryLow, 10, "the battery to recover");
        app.Sim("battery 21.5");
        app.Until(() => Warnings() == 2, 15, "the warning of a new low battery");
        Assert.Equal(shutdowns, App.ShutdownLog.Length);
    }

    [Fact]
    public void Email_OnUtilityFailAndReturn_OncePerChange()
    {
        using var sink = new SmtpSink();
        var s = app.Get<AppSettings>("_settings");
        app.UI(() =>
        {
            // Points the form's mail at the local listener from SmtpSink, without SSL.
            s.SmtpHost = "127.0.0.1"; s.SmtpPort = sink.Port; s.SmtpUseSsl = false;
            s.SmtpUsername = "ups@example.com"; s.EmailToAddress = "ops@example.com"; s.EmailNotificationsEnabled = true;
        });
        try
        {
            app.Sim("utility off");
            app.Until(() => sink.Subjects.Contains(Loc.T("UPS 告警:市電中斷")), 15, "the utility-fail mail");
            app.Sim("utility on");
            app.Until(() => sink.Subjects.Contains(Loc.T("UPS 通知:市電恢復")), 15, "the utility-return mail");
            // Leaves time for an extra or repeated mail to arrive before counting exactly two.
            Thread.Sleep(1500);
            Assert.Equal(2, sink.Subjects.Length);
        }
        finally { app.UI(() => s.EmailNotificationsEnabled = false); }
    }

    [Fact]
    public void UsbSelectiveSuspend_FailureLoggedAtStart()
    {
        var bin = Path.Combine(App.StubDir, "failing-powercfg");
        Directory.CreateDirectory(bin);
        var script = Path.Combine(bin, "powercfg");
        // A powercfg that only exits 1, found first on PATH, so the call made on showing the form
        // fails.
        File.WriteAllText(script, "#!/bin/sh\n# Stands in for a powercfg that fails.\nexit 1\n");
        Process.Start("chmod", $"+x \"{script}\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        var since = DateTime.Now;
        // PATH is process-wide and the form runs in this process, so the program itself sees the
        // change; the finally puts it back.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // OnShown is protected on Form, so it is invoked by reflection to repeat the start-up
            // work without a new window.
            app.UI(() => typeof(Form).GetMethod("OnShown", App.Any)!.Invoke(app.Form, new object[] { EventArgs.Empty }));
            app.Until(() => app.EventsSince(since).Any(e => e.Category == Loc.T("USB 電源管理")
                && e.Message == Loc.T("嘗試停用 USB 選擇性暫停設定失敗。")), 15, "the USB power event");
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void TypedMinutes_TakenAtEachApply_AndByASelfTestSchedule()
    {
        int mark = app.SimLog.Length;
        var since = DateTime.Now;
        var (minutes, scheduleMinutes) = (app.Get<NumericUpDown>("_numTestMinutes"), app.Get<NumericUpDown>("_numSelfTestMinutes"));
        var store = app.Get<ScheduleStore>("_scheduleStore");
        try
        {
            app.Call("SelectSidebarPage", "device-control");
            app.UI(() => app.Get<RadioButton>("_radioTestMinutes").Checked = true);
            // The minutes are typed through xdotool, so each apply must take what is in the box at
            // that moment; three different values would show a stale one.
            foreach (var typed in new[] { "2", "3", "5" })
            {
                app.Type(minutes, typed);
                app.Run("ApplySelectedTestAsync");
            }
            // Sent as two-digit Tnn, the form the simulator parses as a minute test.
            Assert.Equal(new[] { "T02", "T03", "T05" }, Regex.Matches(app.SimLog.Substring(mark), "<- (T\\d+)").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Equal(new[] { 2, 3, 5 }.Select(n => $"Self-test triggered for {n} minutes"),
                app.EventsSince(since).Where(e => e.Category == Loc.T("自我測試")).OrderBy(e => e.Timestamp).Select(e => e.Message));
            app.Call("SelectSidebarPage", "schedule");
            app.UI(() => app.Get<RadioButton>("_radioSelfTestMinutes").Checked = true);
            app.UI(() => app.Get<CheckBox[]>("_scheduleDayChecks")[(int)DateTime.Now.DayOfWeek].Checked = true); // tomorrow
            foreach (var typed in new[] { "4", "6" })
            {
                app.Type(scheduleMinutes, typed);
                app.Call("AddSelfTestSchedule");
            }
            // Read from disk, so both typed values must have been saved, in order.
            Assert.Equal(new[] { 4, 6 }, ScheduleStore.Load().SelfTestTasks.Select(t => t.TestMinutes));
        }
        finally
        {
            app.UI(() =>
            {
                app.Get<RadioButton>("_radioTest10s").Checked = true;
                app.Get<RadioButton>("_radioSelfTest10s").Checked = true;
                foreach (var day in app.Get<CheckBox[]>("_scheduleDayChecks")) day.Checked = false;
                store.SelfTestTasks.Clear();
                store.Save();
            });
            app.Call("SelectSidebarPage", "current-status");
            // CT ends the five-minute test left running, which would keep the simulator on battery
            // and draining into later tests.
            app.Command("CT");
        }
    }

    [Fact]
    public void CloseApp_EndsTheProgram_ThroughItsExitBranch()
    {
        // A second connection works because the simulator's pipe server accepts more than one
        // client.
        var second = app.Start(false);
        app.Until(() => (bool)App.Field("_connected").GetValue(second)!, 30, "the second window's connection");
        var since = DateTime.Now;
        // Only a window of exactly type Form, the closing prompt, gets No; message boxes keep the
        // default answer.
        app.Answer = f => f.GetType() == typeof(Form) ? DialogResult.No : App.DefaultAnswer(f); // "Close App"
        app.UI(() => second.Close());
        app.Until(() => second.IsDisposed, 10, "the program to end");
        Assert.Contains(app.EventsSince(since), e => e.Message == Loc.T("已斷線"));
    }

    [Fact]
    public void TrayStart_RestoredWhereANormalStartShowsIt()
    {
        // Against a second normal start: under Mono the main test window moves when hidden and restored.
        Rectangle ClientBounds(Form f) => (Rectangle)app.UI(() => new Rectangle(f.PointToScreen(Point.Empty), f.ClientSize))!;
        var normal = app.Start(false);
        var expected = ClientBounds(normal);
        app.Exit(normal);
        var tray = app.Start(true);
        try
        {
            // A tray start shows no window until restored.
            Assert.False((bool)app.UI(() => tray.Visible)!);
            // NotifyIcon's OnDoubleClick is protected, so it is invoked by reflection as a user
            // double-click would raise it.
            app.UI(() => typeof(NotifyIcon).GetMethod("OnDoubleClick", App.Any)!.Invoke(App.Field("_trayIcon").GetValue(tray), new object[] { EventArgs.Empty }));
            // Polls up to 5 s, since the window may reach its place after the restore call
            // returns.
            for (var end = DateTime.Now.AddSeconds(5); ClientBounds(tray) != expected && DateTime.Now < end;) Thread.Sleep(200);
            Assert.Equal(expected, ClientBounds(tray));
        }
        finally { app.Exit(tray); }
    }

    [Theory]
    [InlineData(null, 12.15, 57.5)] // no rating read: one 12 V battery
    [InlineData(24.0, 24.3, 57.5)] // two batteries double every point
    [InlineData(24.0, 22.0, 10.0)] // the lower line
    [InlineData(24.0, 21.0, 0.0)] // clamped
    [InlineData(36.0, 40.0, 100.0)] // clamped at 100
    [InlineData(24.0, null, null)]
    public void BatteryPercentEstimate(double? rated, double? volts, double? percent)
    {
        // The rating is set, used and put back in one call on the form's thread, so no poll there
        // sees the temporary value; Call runs inline because no invoke is needed.
        var result = (double?)app.UI(() =>
        {
            var field = App.Field("_ratedBatteryVoltage");
            var kept = field.GetValue(app.Form);
            field.SetValue(app.Form, rated);
            try { return app.Call("EstimateBatteryPercent", volts); }
            finally { field.SetValue(app.Form, kept); }
        });
        // Rounding to 6 places absorbs floating-point error. Rated 24 V with 24.3 V gives the same
        // 57.5 % as 12.15 V on one 12 V battery, and 21.0 V, 10.5 V per 12 V, is clamped to 0.
        Assert.Equal(percent, result is double r ? Math.Round(r, 6) : null);
    }
}
