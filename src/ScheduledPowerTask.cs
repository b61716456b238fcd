/*
 * Holds a weekly schedule for turning UPS power off and back on, plus helpers for the settings
 * list. Day names are localized and ordered Monday through Sunday. Other languages get a prefix
 * and a different separator instead of commas.
 */
namespace UpsMonitor;

internal static class ScheduleDisplay
{
    private static readonly DayOfWeek[] Ordered =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    };

    /// <summary>
    /// Exactly seven entries show the every-day label. Otherwise days are listed in Monday-first
    /// order regardless of list order, and duplicates appear once. An empty list yields only the
    /// separator-joined nothing.
    /// </summary>
    public static string DaysDisplayText(List<DayOfWeek> days)
    {
        if (days.Count == 7) return Loc.T("每天");
        var names = new Dictionary<DayOfWeek, string>
        {
            [DayOfWeek.Monday] = Loc.T("一"), [DayOfWeek.Tuesday] = Loc.T("二"), [DayOfWeek.Wednesday] = Loc.T("三"),
            [DayOfWeek.Thursday] = Loc.T("四"), [DayOfWeek.Friday] = Loc.T("五"), [DayOfWeek.Saturday] = Loc.T("六"),
            [DayOfWeek.Sunday] = Loc.T("日")
        };
        var list = new List<string>();
        foreach (var dow in Ordered)
        {
            if (days.Contains(dow)) list.Add(names[dow]);
        }
        return Loc.CurrentLanguage switch
        {
            "en" => string.Join(", ", list),
            "es" => string.Join(", ", list),
            _ => Loc.T("週") + string.Join("、", list)
        };
    }
}

public class ScheduledPowerTask
{
    public bool Enabled { get; set; } = true;
    public List<DayOfWeek> Days { get; set; } = new();
    public TimeSpan ShutdownTime { get; set; }
    public TimeSpan RestoreTime { get; set; }
    public DateTime? LastTriggeredDate { get; set; }

    /// <summary>從關機時刻到復電時刻的延遲分鐘數,跨日則用 24h 處理。</summary>
    public double RestoreDelayMinutes()
    {
        // Example: shutdown 23:00, restore 06:00 gives −17 h + 24 h = 420 minutes. Equal times
        // give 1440 minutes, not zero.
        var diff = RestoreTime - ShutdownTime;
        if (diff <= TimeSpan.Zero) diff += TimeSpan.FromDays(1);
        return diff.TotalMinutes;
    }

    /// <summary>星期幾的顯示文字,給清單欄位顯示。</summary>
    public string DaysDisplayText() => ScheduleDisplay.DaysDisplayText(Days);
}
