namespace UpsMonitor.Protocols;

/// <summary>
/// Megatec command strings, without the trailing carriage return (the transport adds it).
/// Q1, F and I get a reply; the others are actions the UPS carries out without answering.
/// </summary>
public static class MegatecCommands
{
    public static string StatusInquiry() => "Q1";
    public static string UpsRatingInformation() => "F";
    public static string UpsInformation() => "I";

    public static string Test10Seconds() => "T";
    public static string TestUntilBatteryLow() => "TL";
    public static string CancelTest() => "CT";

    // Tnn:測試 nn 分鐘,01 到 99。
    public static string TestForMinutes(int minutes)
    {
        if (minutes < 1 || minutes > 99) throw new ArgumentOutOfRangeException(nameof(minutes));
        return "T" + minutes.ToString("00");
    }

    public static string ToggleBeeper() => "Q";

    // S.n (0.2-0.9 分鐘) 或 Snn (01-10 分鐘) 後關閉輸出,再過 Rmmmm 分鐘恢復;例:S.2R9999。
    public static string ShutdownAndRestore(double minutes, int restoreMinutes)
    {
        int tenths = (int)Math.Round(minutes * 10);
        if (tenths < 1 || tenths > 100) throw new ArgumentOutOfRangeException(nameof(minutes));
        if (restoreMinutes < 0 || restoreMinutes > 9999) throw new ArgumentOutOfRangeException(nameof(restoreMinutes));
        string delay = tenths < 10 ? "." + tenths : ((int)Math.Round(minutes)).ToString("00");
        return "S" + delay + "R" + restoreMinutes.ToString("0000");
    }

    // C:取消等待中的關機;輸出已關閉時則重新開啟輸出。
    public static string CancelShutdown() => "C";
}
