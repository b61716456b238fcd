/*
 * Wraps Squirrel's UpdateManager to report the running version, switch a per-user Run registry
 * entry for starting at logon, and check for, download and offer to apply updates. Each method
 * builds and disposes its own UpdateManager and either checks IsInstalledApp or catches failures.
 * In a build not installed through Squirrel, the version text falls back to a localized label, the
 * registry is left untouched, and update checks end quietly or with a message.
 * CheckForUpdatesAsync reports through WinForms message boxes, and a static flag keeps two checks
 * from overlapping.
 */
using Squirrel;

namespace UpsMonitor;

/// <summary>
/// 自動更新機制:用 Squirrel.Windows 檢查新版本,有就下載安裝更新檔,
/// 下次程式重新啟動時會自動套用新版本;也可以立即重啟套用。
/// </summary>
internal static class AppUpdater
{
    // 正式檢查更新目標(HTTPS)
    private const string UpdateUrl = "https://updates.example/";

    // 開機自動啟動要寫登錄的位置
    private const string AutoStartRegistryKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// This is the only value under the Run key that SetAutoStartEnabled writes or deletes.
    /// </summary>
    private const string AutoStartValueName = "ELNENORPowerLink";

    /// <summary>回傳這支程式「目前正在跑」的版本(例如 "1.0.0")。
    /// 直接用 Squirrel 的 API(CurrentlyInstalledVersion)在執行期讀目前是哪一版;
    /// 不是安裝版時回傳「開發版本」字樣。</summary>
    public static string GetCurrentVersionText()
    {
        try
        {
            using var mgr = new UpdateManager(UpdateUrl);
            var ver = mgr.CurrentlyInstalledVersion();
            // A null version, or any exception from Squirrel, falls through to the localized
            // development label.
            if (ver != null) return ver.ToString();
        }
        catch
        {
            // 不是從安裝器安裝的(例如直接在開發機執行 bin 資料夾裡的 exe),沒有 current 版本可以讀
        }
        return Loc.T("開發版本(未安裝)");
    }

    /// <summary>開機自動啟動是「寫在登錄的字串值」,用 <see cref="UpdateManager.IsInstalledApp"/>
    /// 把關 —— 只有已安裝版本才動登錄;在開發機直接跑 exe 時什麼也不做,不留痕跡。</summary>
    public static void SetAutoStartEnabled(bool enabled)
    {
        try
        {
            using var mgr = new UpdateManager(UpdateUrl);
            if (!mgr.IsInstalledApp) return; // 開發機上:完全不碰登錄

            // HKCU Run key, so no elevation is needed; created when missing (a fresh profile or
            // Mono's registry may lack it). A null key means it could not be opened and the call
            // does nothing.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AutoStartRegistryKeyPath);
            if (key == null) return;

            if (enabled)
            {
                var exe = System.Windows.Forms.Application.ExecutablePath;
                // The path is quoted so a space in it does not split the command, and --tray is
                // appended as the start argument.
                key.SetValue(AutoStartValueName, "\"" + exe + "\" --tray", Microsoft.Win32.RegistryValueKind.String);
            }
            else
            {
                key.DeleteValue(AutoStartValueName, throwOnMissingValue: false); // 本來就沒有值也不丟例外
            }
        }
        catch
        {
            // 登錄不可存取時寧可安靜失敗,也不要因為這一支功能影響整支程式正常啟動。
        }
    }

    /// <summary>檢查更新,有新版就下載。非同步執行,不會卡住 UI 執行緒。manual=true 代表是「使用者剛剛手動按檢查更新」,
    /// 這時才會有「目前已是最新版本」或「檢查失敗」這種回饋訊息;manual=false 是背景檢查,
    /// 沒有更新時一律靜默跳過,不打擾。</summary>
    public static async Task CheckForUpdatesAsync(bool manual = false)
    {
        // A second call while a check is running returns at once with no message, even when
        // manual. The finally block clears the flag on every exit path, including the early
        // returns.
        if (_checkInFlight) return;
        _checkInFlight = true;
        try
        {
            using var mgr = new UpdateManager(UpdateUrl);

            // 防呆:只有「透過 Squirrel 安裝版(正式發版)」才執行更新。
            if (!mgr.IsInstalledApp)
            {
                if (manual)
                    System.Windows.Forms.MessageBox.Show(
                        Loc.T("這是開發/免安裝版本,不支援自動更新。"),
                        Loc.T("檢查更新"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // A null result means no newer release was found. A non-null release carries the
            // Version shown in the prompt below.
            var release = await mgr.UpdateApp(); // 下載更新檔
            if (release == null)
            {
                if (manual)
                    System.Windows.Forms.MessageBox.Show(
                        Loc.T("目前已經是最新版本。"),
                        Loc.T("檢查更新"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Only English and Spanish have their own text here; every other language, Japanese or
            // German for instance, gets the Chinese sentence, while the second sentence still goes
            // through Loc.T.
            string updateBody = Loc.CurrentLanguage switch
            {
                "en" => $"A new version (v{release.Version}) has been downloaded. Restart now to apply it?\n\n",
                "es" => $"Se ha descargado la versión {release.Version}. ¿Desea reiniciar la aplicación ahora para instalarla?\n\n",
                _ => $"已下載新版本(v{release.Version}),是否立即重新啟動套用?\n\n",
            };
            if (System.Windows.Forms.MessageBox.Show(
                    updateBody + Loc.T("選「否」的話,下次啟動程式時會自動套用這個新版本。"),
                    Loc.T("有可用的更新"),
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                // Choosing No skips the restart and leaves the downloaded version for the next
                // launch.
                UpdateManager.RestartApp();
            }
        }
        catch (Exception ex)
        {
            // Background checks swallow every error; only a manual check shows the exception
            // message.
            if (manual)
                System.Windows.Forms.MessageBox.Show(
                    Loc.T("檢查更新失敗: ") + ex.Message,
                    Loc.T("檢查更新"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }
        finally
        {
            _checkInFlight = false;
        }
    }

    /// <summary>
    /// Being static, the flag guards every caller in the process.
    /// </summary>
    private static bool _checkInFlight; // 防止同時跑兩次檢查(開程式時的自動檢查,使用者也可以手動再按一次)
}
