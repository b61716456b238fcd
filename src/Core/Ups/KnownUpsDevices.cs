using UpsMonitor.PowerLink.Communication;

namespace UpsMonitor.Core.Ups;

/// <summary>
/// UPS units the connect scan tries by VID/PID before falling back to HID auto-detect.
/// Kind is "indexed" (string-descriptor UPS) or "hid" (Megatec over HID reports).
/// </summary>
public static class KnownUpsDevices
{
    public record Entry(int VendorId, int ProductId, string DisplayName, string Kind, Func<IUpsTransport> CreateTransport);

    public static IReadOnlyList<Entry> All { get; } = new[]
    {
        new Entry(0x0001, 0x0000, "USB String Descriptor", "indexed", () => new IndexedStringUsbHidTransport(0x0001, 0x0000)),
        new Entry(0x0665, 0x5161, "Megatec USB HID", "hid", () => new UsbHidTransport(0x0665, 0x5161)),
    };
}
