/*
 * Holds the user's preferences for shutdown timing, UPS output control, warning thresholds,
 * remembered and learned devices and SMTP mail, and stores them as indented JSON in a folder under
 * the roaming application data directory. Load reads the whole object back with System.Text.Json.
 * It falls back to a fresh instance, whose property initializers supply the defaults, when the
 * file is absent, unreadable, malformed or deserializes to null. Save creates the folder,
 * overwrites the file and swallows any error. Each Load returns a new instance, so changes reach
 * disk only when Save is called on that instance.
 */
using System.Text.Json;

namespace UpsMonitor;

/// <summary>
/// 使用者設定,會儲存成 %APPDATA%\ELNENORPowerLink\settings.json。
/// </summary>
public class AppSettings
{
    /// <summary>true = 關機時休眠(Hibernate),false = 關機(Shutdown)</summary>
    public bool ShutdownActionIsHibernate { get; set; }

    /// <summary>斷電後等多久才關機(單位:分鐘)</summary>
    public double ShutdownDelayMinutes { get; set; } = 3.0;

    /// <summary>關機時是否一併送出命令讓 UPS 關掉自己的輸出</summary>
    public bool TurnOffUpsOutputOnShutdown { get; set; }

    /// <summary>斷電後等多久才送出命令讓 UPS 關掉自己的輸出(單位:分鐘,浮點數)</summary>
    public double UpsOutputOffDelayMinutes { get; set; } = 2.0;

    /// <summary>關機前的安全延遲(秒)。</summary>
    public int ShutdownGraceSeconds { get; set; } = 60;

    /// <summary>是否啟用備援關機(依電池電量百分比)</summary>
    public bool BatteryPercentShutdownEnabled { get; set; }

    /// <summary>備援關機:當電池電量降到此百分比以下就關機</summary>
    public int BatteryPercentShutdownThreshold { get; set; } = 20;

    /// <summary>是否開機自動啟動(非同時顯示 UI)</summary>
    public bool AutoStartOnBoot { get; set; } = true;

    /// <summary>語言代碼(en/zh-Hant/zh-Hans/ja/ko/es/pt/de/fr/th);空白 = 第一次啟動時依作業系統語言自動決定。</summary>
    public string Language { get; set; } = "en";

    // ---------- 異常警示(門檻都是使用者可調整的)----------
    public bool LoadWarningEnabled { get; set; }
    /// <summary>
    /// Each warning pairs an Enabled flag with a threshold. A threshold keeps its value while its
    /// flag is false, so a warning that gets switched on already has one.
    /// </summary>
    public int LoadWarningPercent { get; set; } = 90;

    public bool TemperatureWarningEnabled { get; set; }
    public double TemperatureWarningCelsius { get; set; } = 45;

    public bool InputVoltageWarningEnabled { get; set; }
    public double InputVoltageWarningVolt { get; set; } = 130;

    public bool OutputVoltageWarningEnabled { get; set; }
    public double OutputVoltageWarningVolt { get; set; } = 130;

    public bool FrequencyWarningEnabled { get; set; }
    public double FrequencyWarningHz { get; set; } = 63;  // 市電約 60Hz,63Hz 視為異常

    public bool BatteryCapacityWarningEnabled { get; set; }
    public int BatteryCapacityWarningPercent { get; set; } = 20;

    // ---------- 記住上次的連線裝置:關掉重開時,若有這個裝置就會自動連線 ----------

    public string? LastConnectedKind { get; set; }            // "HID" 或 "SERIAL"
    /// <summary>
    /// These stay null until a device has been remembered, and a file without these properties
    /// leaves them null.
    /// </summary>
    public int? LastConnectedVendorId { get; set; }
    public int? LastConnectedProductId { get; set; }

    // ---------- 這台電腦認過(或測試過)的其他廠牌 UPS,下次開程式會自動快速試連 ----------

    /// <summary>除了 <see cref="LastConnectedKind"/> 用來記「這台電腦上次實際連上用的是哪一台」之外,
    /// 這裡再另外記「這台電腦認識/測試成功過」的其他廠牌裝置(像 CyberPower、AIDE),
    /// 下次開程式時可以直接用已知的廠牌參數快速試連。</summary>
    public record LearnedDevice(int VendorId, int ProductId, string Kind, string DisplayName);

    /// <summary>
    /// LearnedDevice is a positional record, which System.Text.Json builds by matching its
    /// constructor parameters by name. The empty-list initializer means a file lacking this
    /// property still yields a non-null list.
    /// </summary>
    public List<LearnedDevice> LearnedDevices { get; set; } = new();

    // ---------- 郵件通知(只在「真的有 UPS 故障/恢復正常供電」時寄出) ----------

    public bool EmailNotificationsEnabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseSsl { get; set; } = true;
    public string SmtpUsername { get; set; } = "";
    public string SmtpPassword { get; set; } = "";               // 明文存在本機 settings.json
    /// <summary>
    /// EmailNotifier.SendAsync splits this on commas, trims each part and drops the empty ones.
    /// </summary>
    public string EmailToAddress { get; set; } = "";             // 可用逗號分隔「多個收件者」同時寄出

    private static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELNENORPowerLink", "settings.json");

    /// <summary>讀取設定檔;檔案不存在或格式損壞時回傳預設值。</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Deserialize uses default options, so property names must match exactly.
                // Properties missing from the file keep their initializer values: a file without
                // ShutdownGraceSeconds still yields 60.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath));
                if (loaded != null) return loaded;
            }
        }
        catch
        {
            // 設定檔讀不到或格式錯誤時改用預設值
        }
        // Reached on a missing file, a null result, or any exception from reading or parsing.
        return new AppSettings();
    }

    /// <summary>把設定寫回設定檔;寫入失敗時靜默略過。</summary>
    public void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so Save can run any
            // number of times.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // 寫入失敗不影響程式運作
        }
    }
}
