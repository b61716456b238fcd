namespace UpsMonitor.PowerLink.Communication;

/// <summary>
/// One link to a UPS speaking the Megatec protocol.
/// SendCommand blocks until the reply's carriage return and returns the reply without it; it
/// throws TimeoutException when nothing answers within giveUpAfter (the transport's default
/// when null). Action commands often get no answer, so their senders treat a timeout as sent.
/// </summary>
public interface IUpsTransport
{
    void Connect();
    void Disconnect();
    string SendCommand(string command, TimeSpan? giveUpAfter = null);
}
