/*
 * Tells the UPS, through the shared transport, to cut its output after the configured delay and
 * restore power once utility power returns, then writes the result to the data log. If there is no
 * transport it returns at once and logs nothing. A timeout is logged with the same success text,
 * an unsupported model gets a skipped-step entry, and any other exception becomes an error entry.
 */
using System.Windows.Forms;

namespace UpsMonitor;

public partial class MainForm : Form
{
    private enum CloseChoice { Cancel, Close, Hide }

    private async Task DisableUpsOutputOnCloseAsync()
    {
        // Reads the field once into a local, so the null check and the send both use the same
        // transport.
        var transport = _transport;
        if (transport is null) return;

        var delayMinutes = _settings.UpsOutputOffDelayMinutes;
        // Each message states UpsOutputRestoreMinutes, the restore delay passed to ShutdownAndRestore
        // below, so the log states the delay that was sent.
        var details = Loc.CurrentLanguage switch
        {
            "en" => $"Told the UPS to turn off its output in {delayMinutes:0.#} minute(s); power will be restored about {UpsOutputRestoreMinutes} minutes after utility power returns",
            "es" => $"Se indicó al UPS que apague su salida en {delayMinutes:0.#} minuto(s); la energía se restablecerá unos {UpsOutputRestoreMinutes} minutos después de que vuelva la energía eléctrica",
            _ => $"已通知 UPS 在 {delayMinutes:0.#} 分鐘後關閉輸出,市電恢復後約 {UpsOutputRestoreMinutes} 分鐘自動恢復供電"
        };
        // The log entry is written only after the command completes, or after one of the handled
        // exceptions.
        try
        {
            await SendCommandLockedAsync(
                transport,
                MegatecCommands.ShutdownAndRestore(delayMinutes, UpsOutputRestoreMinutes));
            _dataLogger?.LogEvent(Loc.T("自動關機"), details, DateTime.Now);
        }
        catch (TimeoutException)
        {
            // A timeout here produces the same log entry as a completed send.
            _dataLogger?.LogEvent(Loc.T("自動關機"), details, DateTime.Now);
        }
        catch (NotSupportedException)
        {
            _dataLogger?.LogEvent(Loc.T("自動關機"), Loc.T("此機型不支援關閉 UPS 輸出,已略過此步驟"), DateTime.Now);
        }
        catch (Exception ex)
        {
            // Any other failure is logged under the error heading with the exception message
            // appended, and it is not rethrown.
            _dataLogger?.LogEvent(Loc.T("錯誤"), $"{Loc.T("通知 UPS 關閉輸出失敗: ")}{ex.Message}", DateTime.Now);
        }
    }
}
