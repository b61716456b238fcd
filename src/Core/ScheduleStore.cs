using System.Text.Json;

namespace UpsMonitor.Core;

/// <summary>
/// 排程清單,儲存成 settings.json 旁邊的 %APPDATA%\ELNENORPowerLink\schedules.json。
/// </summary>
public class ScheduleStore
{
    public List<ScheduledPowerTask> Tasks { get; set; } = new();
    public List<ScheduledSelfTestTask> SelfTestTasks { get; set; } = new();

    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELNENORPowerLink", "schedules.json");

    /// <summary>讀取排程檔;檔案不存在或格式損壞時回傳空的清單。</summary>
    public static ScheduleStore Load()
    {
        try
        {
            if (File.Exists(StorePath))
            {
                var loaded = JsonSerializer.Deserialize<ScheduleStore>(File.ReadAllText(StorePath));
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // 排程檔讀不到或格式錯誤時從空清單開始
        }
        return new ScheduleStore();
    }

    /// <summary>把整份排程寫回檔案;寫入失敗時靜默略過。</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(StorePath, json);
        }
        catch
        {
            // 寫入失敗不影響程式運作
        }
    }
}
