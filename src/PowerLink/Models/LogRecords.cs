namespace UpsMonitor.PowerLink.Models;

// 資料庫讀回的一筆量測值;時間都是本地時間
public record MetricRecord(
    DateTime Timestamp,
    double? InputVoltage,
    double? OutputVoltage,
    double? Frequency,
    double? Temperature,
    double? BatteryVoltage,
    int? LoadPercent);

// 一筆事件記錄(分類 + 內容)
public record EventRecord(DateTime Timestamp, string Category, string Message);

// 一次自我測試從開始到結束的時間
public record SelfTestRun(DateTime StartTime, DateTime EndTime);
