using System.IO.Pipes;
using System.Text;

namespace UpsMonitor.PowerLink.Communication;

/// <summary>
/// Talks to the UPS simulator (stubs/UpsSimulator) over a local named pipe, used with --mock.
/// A reader thread collects everything the simulator sends; each command first discards
/// whatever is still buffered, so a late reply to an earlier command is never taken as the
/// reply to the next one.
/// </summary>
public sealed class MockPipeTransport : IUpsTransport
{
    // The simulator serves this same name.
    public const string PipeName = "UpsMonitorSimulator";

    private static readonly TimeSpan DefaultGiveUp = TimeSpan.FromSeconds(3);

    private readonly object _gate = new();
    private readonly StringBuilder _received = new();
    private NamedPipeClientStream? _pipe;
    private bool _pipeClosed = true;

    public void Connect()
    {
        Disconnect();
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(2000);
        }
        catch (Exception ex)
        {
            pipe.Dispose();
            throw new IOException($"裝置沒有連線(找不到模擬器的 named pipe \"{PipeName}\",請先啟動 UpsSimulator)", ex);
        }
        lock (_gate)
        {
            _received.Clear();
            _pipe = pipe;
            _pipeClosed = false;
        }
        new Thread(() => ReadLoop(pipe)) { IsBackground = true, Name = "MockPipeTransport reader" }.Start();
    }

    public void Disconnect()
    {
        NamedPipeClientStream? pipe;
        lock (_gate)
        {
            pipe = _pipe;
            _pipe = null;
            _pipeClosed = true;
            Monitor.PulseAll(_gate);
        }
        pipe?.Dispose();
    }

    public string SendCommand(string command, TimeSpan? giveUpAfter = null)
    {
        var giveUp = giveUpAfter ?? DefaultGiveUp;
        // 預算用完時仍給一點時間,不然指令剛送出就算逾時。
        var deadline = DateTime.UtcNow + (giveUp < TimeSpan.FromMilliseconds(100) ? TimeSpan.FromMilliseconds(100) : giveUp);
        lock (_gate)
        {
            var pipe = _pipe;
            if (pipe is null || _pipeClosed)
                throw new IOException("裝置沒有連線(模擬器的 named pipe 已關閉)");

            _received.Clear();
            try
            {
                var bytes = Encoding.ASCII.GetBytes(command + "\r");
                pipe.Write(bytes, 0, bytes.Length);
                pipe.Flush();
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                throw new IOException("裝置沒有連線(模擬器的 named pipe 已關閉)", ex);
            }

            while (true)
            {
                var text = _received.ToString();
                int cr = text.IndexOf('\r');
                if (cr >= 0)
                {
                    _received.Remove(0, cr + 1);
                    return text.Substring(0, cr);
                }
                if (_pipeClosed)
                    throw new IOException(text.Length > 0
                        ? $"沒有找到結尾的 <cr>,模擬器在回覆途中關閉了連線 (\"{text}\")"
                        : "裝置沒有連線(模擬器已關閉 named pipe)");
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    throw new TimeoutException($"模擬裝置沒有回覆 {command}");
                Monitor.Wait(_gate, left);
            }
        }
    }

    private void ReadLoop(NamedPipeClientStream pipe)
    {
        var buffer = new byte[256];
        while (true)
        {
            int n;
            try { n = pipe.Read(buffer, 0, buffer.Length); }
            catch { n = 0; }
            lock (_gate)
            {
                // A reader left over from an earlier connection only ends.
                if (!ReferenceEquals(_pipe, pipe)) return;
                if (n <= 0) _pipeClosed = true;
                else _received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                Monitor.PulseAll(_gate);
                if (n <= 0) return;
            }
        }
    }
}
