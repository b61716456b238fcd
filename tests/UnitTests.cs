/*
 * Unit tests for the program's own rules: parsing of the UPS status and identity replies,
 * formatting of shutdown and test commands, the auto-shutdown trigger sequence, the
 * event/metric/self-test log, email address checks and settings defaults. Readings come from the
 * Status helper, which builds a status reply from two flag bits, and times are offsets from the
 * fixed T0, so every result is deterministic. Each logger test writes to its own new database
 * file. The settings test overwrites the real settings file and puts the previous content back
 * afterwards.
 */
using static UpsMonitor.Core.ShutdownTrigger;

namespace UpsMonitor.Tests;

// Rules of the program's own classes that need neither the form nor the simulator.
public class UnitTests
{
    /// <summary>
    /// Fixed base time; tests use offsets from it such as T0.AddSeconds(179) so that delays and
    /// ranges can be checked exactly.
    /// </summary>
    private static readonly DateTime T0 = new(2030, 1, 7, 12, 0, 0);

    [Fact]
    public void Q1Reply_FieldsBitsAndUnreadableField()
    {
        // The trailing carriage return is accepted and "034" reads as 34. Of the bits "10100101",
        // characters 1 to 4 map to utility fail, battery low, bypass and UPS failed, character 6
        // to test in progress and character 8 to beeper. The second field is not checked.
        var s = UpsStatus.Parse("(208.4 140.0 208.4 034 59.9 2.05 35.0 10100101\r");
        Assert.Equal((208.4, 208.4, 34, 59.9, 2.05, 35.0), (s.InputVoltage, s.OutputVoltage, s.OutputCurrentPercent, s.InputFrequency, s.BatteryVoltage, s.Temperature));
        Assert.Equal((true, false, true, false, true, true), (s.UtilityFailImmediate, s.BatteryLow, s.BypassActive, s.UpsFailed, s.TestInProgress, s.BeeperOn));
        // A field of dashes parses to null instead of throwing.
        Assert.Null(UpsStatus.Parse("(---.- 140.0 208.4 034 59.9 2.05 35.0 00000000").InputVoltage);
    }

    /// <summary>
    /// A reply must start with "(" and end with exactly eight 0/1 characters. A missing bit field,
    /// seven bits, or a non-digit bit each raise FormatException.
    /// </summary>
    [Theory]
    [InlineData("208.4 140.0 208.4 034 59.9 2.05 35.0 00000001")] // no "("
    [InlineData("(208.4 140.0 208.4 034 59.9 2.05 35.0")] // no bits
    [InlineData("(208.4 140.0 208.4 034 59.9 2.05 35.0 0000001")]
    [InlineData("(208.4 140.0 208.4 034 59.9 2.05 35.0 0000001x")]
    public void Q1Reply_BadRepliesThrow(string reply) => Assert.Throws<FormatException>(() => UpsStatus.Parse(reply));

    /// <summary>
    /// A reply beginning "#" is valid: runs of spaces in the name collapse to one and the last
    /// token is the version, whether or not the columns are padded. A status reply is not valid and
    /// gives empty strings.
    /// </summary>
    [Theory]
    [InlineData("#ACME POWER CO  UPS 1000   V2.1      ", true, "ACME POWER CO UPS 1000", "V2.1")] // widths 15, 10, 10
    [InlineData("#Big Power Co Model7 1.3\r", true, "Big Power Co Model7", "1.3")] // widths not kept: split on spaces
    [InlineData("(220.0 220.0 220.0 025 50.0 27.00 30.0 00000001", false, "", "")]
    public void IReply(string reply, bool valid, string name, string version)
    {
        var info = UpsInfo.Parse(reply);
        Assert.Equal((valid, name, version), (info.LooksValid, info.DisplayName, info.Version));
    }

    /// <summary>
    /// Minutes below 1 are written as "." plus one digit (0.2 gives ".2"), otherwise as two digits;
    /// restore minutes are padded to four digits. Minutes must be above 0 and at most 10, and
    /// restore minutes must be 0 to 9999.
    /// </summary>
    [Theory]
    [InlineData(0.2, 9999, "S.2R9999")]
    [InlineData(1.0, 0, "S01R0000")]
    [InlineData(10.0, 480, "S10R0480")]
    [InlineData(0.0, 1, null)]
    [InlineData(10.1, 1, null)]
    [InlineData(1.0, 10000, null)]
    [InlineData(1.0, -1, null)]
    public void ShutdownAndRestoreCommand(double minutes, int restore, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentOutOfRangeException>(() => MegatecCommands.ShutdownAndRestore(minutes, restore));
        else Assert.Equal(expected, MegatecCommands.ShutdownAndRestore(minutes, restore));
    }

    /// <summary>
    /// Test minutes must be 1 to 99 and are written as two digits.
    /// </summary>
    [Theory]
    [InlineData(1, "T01")]
    [InlineData(99, "T99")]
    [InlineData(0, null)]
    [InlineData(100, null)]
    public void TestForMinutesCommand(int minutes, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentOutOfRangeException>(() => MegatecCommands.TestForMinutes(minutes));
        else Assert.Equal(expected, MegatecCommands.TestForMinutes(minutes));
    }

    /// <summary>
    /// The first bit sets utility fail and the second sets battery low; the remaining six bits are
    /// fixed.
    /// </summary>
    private static UpsStatus Status(bool utilityFail, bool batteryLow) =>
        UpsStatus.Parse($"(220.0 220.0 220.0 025 50.0 27.00 30.0 {(utilityFail ? 1 : 0)}{(batteryLow ? 1 : 0)}000001");

    [Fact]
    public void AutoShutdown_PowerOutage_AfterTheDelay_OncePerOutage()
    {
        // The outage starts at T0. At 179 s it is still under the 3-minute delay, and it fires at
        // exactly 3 minutes. It stays silent for the rest of that outage and is reset when utility
        // returns at 5 minutes, so the next outage from 6 minutes fires at 9.
        var m = new AutoShutdownMonitor { UtilityFailDelay = TimeSpan.FromMinutes(3) };
        Assert.Equal(NotTriggered, m.Evaluate(Status(true, false), T0, 90));
        Assert.Equal(NotTriggered, m.Evaluate(Status(true, false), T0.AddSeconds(179), 90));
        Assert.Equal(PowerOutage, m.Evaluate(Status(true, false), T0.AddMinutes(3), 90));
        Assert.Equal(NotTriggered, m.Evaluate(Status(true, false), T0.AddMinutes(4), 90));
        Assert.Equal(NotTriggered, m.Evaluate(Status(false, false), T0.AddMinutes(5), 90)); // back: re-armed
        Assert.Equal(NotTriggered, m.Evaluate(Status(true, false), T0.AddMinutes(6), 90)); // counts from the new outage
        Assert.Equal(PowerOutage, m.Evaluate(Status(true, false), T0.AddMinutes(9), 90));
    }

    [Fact]
    public void AutoShutdown_LowBatteryAndPercent_OnePerCall_OncePerEpisode()
    {
        var m = new AutoShutdownMonitor { BatteryPercentTriggerEnabled = true, BatteryPercentThreshold = 20 };
        // Each call reports at most one trigger. With both conditions true, LowBattery comes first
        // and BatteryPercent on the next call, after which neither repeats.
        Assert.Equal(LowBattery, m.Evaluate(Status(false, true), T0, 15)); // at once, even on utility
        Assert.Equal(BatteryPercent, m.Evaluate(Status(false, true), T0, 15));
        Assert.Equal(NotTriggered, m.Evaluate(Status(false, true), T0, 15));
        // A reading with the bit clear and 50% re-arms both triggers. The threshold is inclusive:
        // 20% fires at a threshold of 20.
        Assert.Equal(NotTriggered, m.Evaluate(Status(false, false), T0, 50)); // recovered: re-armed
        Assert.Equal(BatteryPercent, m.Evaluate(Status(false, false), T0, 20)); // at the threshold
        Assert.Equal(LowBattery, m.Evaluate(Status(false, true), T0, 20));
        // The percent trigger is off by default, and an unknown percentage never fires it.
        Assert.Equal(NotTriggered, new AutoShutdownMonitor().Evaluate(Status(false, false), T0, 5)); // percent trigger off
        Assert.Equal(NotTriggered, new AutoShutdownMonitor { BatteryPercentTriggerEnabled = true }.Evaluate(Status(false, false), T0, null));
    }

    /// <summary>
    /// A unique file in the temp folder keeps each test's rows separate.
    /// </summary>
    private static DataLogger NewLogger() => new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));

    [Fact]
    public void DataLogger_Events_NewestFirst_TheNewestMax_BoundsIncluded()
    {
        using var log = NewLogger();
        // Events are inserted out of order. Queries return the newest first, with both bounds
        // inclusive, and the limit keeps the newest rows, so a limit of 2 gives e4 and e3.
        foreach (int i in new[] { 3, 0, 4, 1, 2 }) log.LogEvent("c", "e" + i, T0.AddMinutes(i));
        Assert.Equal(new[] { "e3", "e2", "e1" }, log.QueryEvents(T0.AddMinutes(1), T0.AddMinutes(3), 10).Select(e => e.Message));
        Assert.Equal(new[] { "e4", "e3" }, log.QueryEvents(T0, T0.AddMinutes(9), 2).Select(e => e.Message));
        Assert.Equal(("c", T0.AddMinutes(4)), (log.QueryEvents(T0, T0.AddMinutes(9), 1)[0].Category, log.QueryEvents(T0, T0.AddMinutes(9), 1)[0].Timestamp));
    }

    [Fact]
    public void DataLogger_MetricsAndRuns_OldestFirst_WithinRange()
    {
        using var log = NewLogger();
        // "0{s}5" makes the load 25 for s = 2, matching the expected record below.
        foreach (int s in new[] { 4, 2, 9, 0 }) log.LogMetric(UpsStatus.Parse($"(230.0 230.0 229.0 0{s}5 50.0 27.00 30.0 00000001"), T0.AddSeconds(s));
        log.LogMetric(UpsStatus.Parse("(---.- 230.0 229.0 033 50.0 27.00 30.0 00000001"), T0.AddSeconds(3));
        var m = log.QueryMetrics(T0.AddSeconds(2), T0.AddSeconds(4));
        // Rows come back oldest first and inclusive, so seconds 0 and 9 fall outside.
        Assert.Equal(new[] { 2, 3, 4 }, m.Select(r => r.Timestamp.Second));
        Assert.Equal(new MetricRecord(T0.AddSeconds(2), 230.0, 229.0, 50.0, 30.0, 27.0, 25), m[0]);
        Assert.Null(m[1].InputVoltage);
        log.LogSelfTestRun(T0.AddMinutes(5), T0.AddMinutes(6));
        log.LogSelfTestRun(T0.AddMinutes(1), T0.AddMinutes(2));
        log.LogSelfTestRun(T0.AddMinutes(9), T0.AddMinutes(10));
        // Runs come back oldest first. The run starting at the upper bound is included even though
        // it ends after it.
        Assert.Equal(new[] { new SelfTestRun(T0.AddMinutes(1), T0.AddMinutes(2)), new SelfTestRun(T0.AddMinutes(5), T0.AddMinutes(6)) },
            log.QuerySelfTestRuns(T0, T0.AddMinutes(5)));
    }

    [Theory]
    [InlineData("", "a@example.com", "u@example.com", "尚未填寫 SMTP 伺服器位址。")]
    [InlineData("localhost", " ", "u@example.com", "尚未填寫收件者 Email。")]
    [InlineData("localhost", "a@example.com", "", "尚未填寫 SMTP 使用者 Email。")]
    [InlineData("localhost", "a@example.com", "not-an-address", "SMTP 使用者 Email 格式不正確: \"not-an-address\"")]
    [InlineData("localhost", "a@example.com, bad", "u@example.com", "收件者 Email 格式不正確: \"bad\"")]
    [InlineData("localhost", " , ", "u@example.com", "尚未填寫收件者 Email。")]
    public async Task Email_AddressChecks(string host, string to, string user, string message)
    {
        // Every case fails a check, so sent is false. Checks run in order: host, then recipients,
        // then username. Recipients are split on commas, blank entries are dropped, and a bad one
        // is quoted in the message.
        var settings = new AppSettings { SmtpHost = host, SmtpPort = 1, EmailToAddress = to, SmtpUsername = user };
        var (sent, error) = await EmailNotifier.SendAsync(settings, "s", "b");
        Assert.False(sent);
        Assert.StartsWith(message, error);
    }

    [Theory]
    [InlineData(null, 587)] // no file
    [InlineData("null", 587)]
    [InlineData("{ broken", 587)]
    [InlineData("{\"SmtpPort\":25}", 25)] // a missing key keeps its default
    public void Settings_DefaultsWhenMissingOrUnreadable(string? content, int port)
    {
        // The real config folder is used, so any existing file is saved first and restored in
        // finally.
        var path = Path.Combine(App.ConfigDir, "settings.json");
        var kept = File.Exists(path) ? File.ReadAllText(path) : null;
        Directory.CreateDirectory(App.ConfigDir);
        try
        {
            if (content is null) File.Delete(path);
            else File.WriteAllText(path, content);
            var s = AppSettings.Load();
            // A missing file, a JSON null or broken JSON all give the defaults shown; a file that
            // sets only some keys keeps the defaults for the rest.
            Assert.Equal((port, 3.0, 60, 2.0, "en", true, 90, false), (s.SmtpPort, s.ShutdownDelayMinutes, s.ShutdownGraceSeconds,
                s.UpsOutputOffDelayMinutes, s.Language, s.AutoStartOnBoot, s.LoadWarningPercent, s.LoadWarningEnabled));
            Assert.Empty(s.LearnedDevices);
        }
        finally
        {
            if (kept is null) File.Delete(path);
            else File.WriteAllText(path, kept);
        }
    }
}
