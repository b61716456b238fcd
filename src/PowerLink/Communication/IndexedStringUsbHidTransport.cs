using System.Runtime.InteropServices;
using System.Text;
using HidSharp;
using Microsoft.Win32.SafeHandles;

namespace UpsMonitor.PowerLink.Communication;

/// <summary>
/// The UPS that answers through USB string descriptors (VID 0001, PID 0000): each Megatec command
/// is a string index, read with Windows hid.dll HidD_GetIndexedString. The reply's first
/// character is junk and is replaced by the one the command expects.
/// </summary>
public sealed class IndexedStringUsbHidTransport : IUpsTransport
{
    private static readonly TimeSpan DefaultGiveUp = TimeSpan.FromSeconds(3);

    private static readonly Dictionary<string, (int Index, char Prefix)> Commands = new()
    {
        ["Q1"] = (0x03, '('),
        ["F"] = (0x0d, '#'),
        ["I"] = (0x0c, '#'),
        ["T"] = (0x04, '\r'),
        ["TL"] = (0x05, '\r'),
        ["Q"] = (0x07, '\r'),
        ["C"] = (0x0b, '\r'),
        ["CT"] = (0x0b, '\r'),
    };

    private SafeFileHandle? _handle;

    public IndexedStringUsbHidTransport(int vid, int pid)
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
        var device = UsbHidTransport.FindDevice(VendorId, ProductId);
        try
        {
            // 只查字串描述元,不需要讀寫權限。
            var handle = CreateFile(device.DevicePath, 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (handle.IsInvalid) throw new IOException($"Win32 錯誤 {Marshal.GetLastWin32Error()}");
            _handle = handle;
        }
        catch (Exception ex)
        {
            throw new IOException($"無法開啟這個 USB 裝置 ({Ids}): {ex.Message}", ex);
        }
    }

    public void Disconnect()
    {
        _handle?.Dispose();
        _handle = null;
    }

    public string SendCommand(string command, TimeSpan? giveUpAfter = null)
    {
        var handle = _handle ?? throw new IOException("裝置沒有連線");
        if (!Commands.TryGetValue(command, out var entry))
            throw new NotSupportedException($"這台 UPS 不支援指令 {command}");

        var buffer = new byte[512];
        var call = Task.Run(() => HidD_GetIndexedString(handle, entry.Index, buffer, buffer.Length));
        if (!call.Wait(giveUpAfter ?? DefaultGiveUp))
            throw new TimeoutException("讀取逾時,請重新連接USB數據線。");
        if (!call.Result)
            throw new IOException($"UPS No Ack ({Ids}, index 0x{entry.Index:X2})");

        var text = Encoding.Unicode.GetString(buffer);
        int end = text.IndexOfAny(new[] { '\0', '\r' }, 1);
        text = end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
        return entry.Prefix == '\r' ? string.Empty : entry.Prefix + text;
    }

    private const uint FileShareReadWrite = 3;
    private const uint OpenExisting = 3;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode,
        IntPtr securityAttributes, uint creationDisposition, uint flags, IntPtr template);

    [DllImport("hid.dll", SetLastError = true)]
    private static extern bool HidD_GetIndexedString(SafeFileHandle device, int stringIndex, byte[] buffer, int bufferLength);
}
