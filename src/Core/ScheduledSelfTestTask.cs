namespace UpsMonitor.Core;

/// <summary>排程自我測試的種類。BatteryTest 是 10 秒測試。</summary>
public enum ScheduledSelfTestType
{
    BatteryTest,
    Minutes
}

public class ScheduledSelfTestTask
{
    public bool Enabled { get; set; } = true;
    public List<DayOfWeek> Days { get; set; } = new();
    public TimeSpan TestTime { get; set; }
    public ScheduledSelfTestType TestType { get; set; }
    /// <summary>只有 TestType 為 Minutes 時使用。</summary>
    public int TestMinutes { get; set; } = 1;
    public DateTime? LastTriggeredDate { get; set; }

    /// <summary>星期幾的顯示文字,給清單欄位顯示。</summary>
    public string DaysDisplayText() => ScheduleDisplay.DaysDisplayText(Days);

    /// <summary>測試種類的顯示文字,例如 "10 秒測試" 或 "5 分鐘測試"。</summary>
    public string TestTypeDisplayText() => TestType == ScheduledSelfTestType.BatteryTest
        ? Loc.T("10 秒測試")
        : TestMinutes + " " + Loc.T("分鐘測試");
}
