using System.Text;
using HidSharp;
using UpsMonitor.PowerLink.Protocol;
using UpsMonitor.Protocols;

namespace UpsMonitor.PowerLink.Communication;

/// <summary>
/// Megatec over a USB HID bridge: the command plus its carriage return goes out in 8-byte
/// output reports, and the reply comes back in 8-byte input reports up to the carriage return.
/// </summary>
public sealed class UsbHidTransport : IUpsTransport
{
    private static readonly TimeSpan DefaultGiveUp = TimeSpan.FromSeconds(3);

    private HidStream? _stream;

    public UsbHidTransport(int vid, int pid)
    {
        VendorId = vid;
        ProductId = pid;
    }

    public int VendorId { get; }
    public int ProductId { get; }

    private string Ids => $"VID_{VendorId:X4}&PID_{ProductId:X4}";

    public void Connect()
    {
        Disconnect();
        var device = FindDevice(VendorId, ProductId);
        try
        {
            _stream = device.Open();
        }
        catch (Exception ex)
        {
            throw new IOException($"無法開啟這個 USB 裝置 ({Ids}): {ex.Message}", ex);
        }
    }

    // The first HID device with these ids; the form matches the cable hint in the error.
    internal static HidDevice FindDevice(int vid, int pid) =>
        DeviceList.Local.GetHidDevices(vid, pid).FirstOrDefault()
        ?? throw new IOException($"找不到 UPS 裝置 (VID_{vid:X4}&PID_{pid:X4}),請確認 UPS 的 USB 排線已正確插好");

    public void Disconnect()
    {
        _stream?.Dispose();
        _stream = null;
    }

    public string SendCommand(string command, TimeSpan? giveUpAfter = null)
    {
        var stream = _stream ?? throw new IOException("裝置沒有連線");
        var giveUp = giveUpAfter ?? DefaultGiveUp;
        var deadline = DateTime.UtcNow + (giveUp < TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : giveUp);

        // 先丟掉還留在緩衝區的舊回覆(例如上一個指令逾時後才到的)。
        try
        {
            stream.ReadTimeout = 1;
            for (int i = 0; i < 16; i++) stream.Read();
        }
        catch (TimeoutException) { }
        catch (IOException ex) { throw Lost(ex); }

        try
        {
            var bytes = Encoding.ASCII.GetBytes(command + "\r");
            int reportLength = Math.Max(9, stream.Device.GetMaxOutputReportLength());
            for (int i = 0; i < bytes.Length; i += 8)
            {
                var report = new byte[reportLength]; // report[0] = report ID 0
                Array.Copy(bytes, i, report, 1, Math.Min(8, bytes.Length - i));
                stream.Write(report);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is TimeoutException)
        {
            throw Lost(ex);
        }

        var reply = new StringBuilder();
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            byte[] report;
            try
            {
                if (left <= TimeSpan.Zero) throw new TimeoutException();
                stream.ReadTimeout = Math.Max(1, (int)left.TotalMilliseconds);
                report = stream.Read();
            }
            catch (TimeoutException)
            {
                if (reply.Length == 0) throw new TimeoutException("讀取逾時,請重新連接USB數據線。");
                throw new IOException($"沒有找到結尾的 <cr>,回覆不完整 (\"{reply}\")");
            }
            catch (IOException ex)
            {
                throw Lost(ex);
            }

            // report[0] is the report ID; zero bytes are padding.
            for (int i = 1; i < report.Length; i++)
            {
                if (report[i] == '\r') return reply.ToString();
                if (report[i] != 0) reply.Append((char)report[i]);
            }
        }
    }

    // 裝置已從清單消失就是拔線;還在則是 UPS 沒有接受這次傳輸。
    private IOException Lost(Exception ex) =>
        DeviceList.Local.GetHidDevices(VendorId, ProductId).Any()
            ? new IOException($"UPS No Ack ({Ids}): {ex.Message}", ex)
            : new IOException("裝置沒有連線", ex);

    /// <summary>Tries each HID device present; the first that answers a status inquiry wins.</summary>
    public static (IUpsTransport Transport, string DeviceLabel) AutoDetect()
    {
        var ids = DeviceList.Local.GetHidDevices().Select(d => (d.VendorID, d.ProductID)).Distinct().ToList();
        foreach (var (vid, pid) in ids)
        {
            var transport = new UsbHidTransport(vid, pid);
            try
            {
                transport.Connect();
                UpsStatus.Parse(transport.SendCommand(MegatecCommands.StatusInquiry(), TimeSpan.FromSeconds(1)));
                return (transport, $"USB HID ({transport.Ids})");
            }
            catch
            {
                transport.Disconnect();
            }
        }
        throw new IOException("找不到會回應的 UPS,請確認 UPS 的 USB 排線已正確插好");
    }
}
