// Stand-in for the UPS device: a Megatec-protocol UPS simulator. It serves the named pipe that
// MockPipeTransport connects to when the monitor runs with --mock, answers Q1, F and I from its
// own state, and carries out the action commands (T, Tnn, TL, CT, Q, S..R...., C) silently, as a
// real unit does. Lines on standard input change the state (see Help below).
using System.Globalization;
using System.IO.Pipes;
using System.Text;

namespace UpsSimulator;

internal static class Program
{
    // Same name as MockPipeTransport.PipeName.
    private const string PipeName = "UpsMonitorSimulator";

    private const string Help =
        "stdin: utility off | utility on | load N | battery V | temp C | fault on | fault off";

    private const double RatedVoltage = 220, FullBattery = 27.0, LowBattery = 22.0, EmptyBattery = 20.4;

    private static readonly object Gate = new();
    private static readonly Random Noise = new();

    private static bool _utility = true, _fault, _beeper = true, _outputOn = true;
    private static int _load = 25;
    private static double _battery = FullBattery, _temperature = 30;
    private static DateTime? _testUntil;           // T / Tnn
    private static bool _testUntilLow;             // TL
    private static DateTime? _shutdownAt, _restoreAt;
    private static int _restoreMinutes;
    private static DateTime _lastUpdate = DateTime.UtcNow;

    private static void Main()
    {
        Say($"UPS simulator on named pipe \"{PipeName}\". {Help}");
        new Thread(ReadStdin) { IsBackground = true }.Start();
        while (true)
        {
            var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte);
            server.WaitForConnection();
            Say("client connected");
            new Thread(() => Serve(server)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(NamedPipeServerStream pipe)
    {
        var line = new StringBuilder();
        var buffer = new byte[256];
        try
        {
            int n;
            while ((n = pipe.Read(buffer, 0, buffer.Length)) > 0)
            {
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
                {
                    if (c != '\r') { line.Append(c); continue; }
                    var reply = Handle(line.ToString().Trim());
                    line.Clear();
                    if (reply is null) continue;
                    var bytes = Encoding.ASCII.GetBytes(reply + "\r");
                    pipe.Write(bytes, 0, bytes.Length);
                    pipe.Flush();
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally { pipe.Dispose(); }
        Say("client left");
    }

    // Returns the reply for Q1, F and I; null (no reply) for everything else.
    private static string? Handle(string command)
    {
        lock (Gate)
        {
            Update();
            var now = DateTime.UtcNow;
            string? reply = null;
            string note = "";
            switch (command)
            {
                case "Q1": reply = StatusReply(); break;
                case "F": reply = string.Format(CultureInfo.InvariantCulture, "#{0:000.0} 004 24.00 50.0", RatedVoltage); break;
                // 不帶任何品牌型號標記:公司 15 字、型號 10 字、版本 10 字。
                case "I": reply = "#" + "SIMULATOR".PadRight(15) + " " + "UPS-SIM".PadRight(10) + " " + "1.0".PadRight(10); break;
                case "T": _testUntil = now.AddSeconds(10); _testUntilLow = false; note = "10 s test started"; break;
                case "TL": _testUntil = null; _testUntilLow = true; note = "test until battery low started"; break;
                case "CT": _testUntil = null; _testUntilLow = false; note = "test cancelled"; break;
                case "Q": _beeper = !_beeper; note = "beeper " + (_beeper ? "on" : "off"); break;
                case "C":
                    _shutdownAt = null;
                    if (!_outputOn) _restoreAt = now;
                    note = _outputOn ? "shutdown cancelled" : "output back on";
                    if (!_outputOn) Update();
                    break;
                default:
                    if (command.Length == 3 && command[0] == 'T' && int.TryParse(command.Substring(1), out int minutes) && minutes > 0)
                    {
                        _testUntil = now.AddMinutes(minutes); _testUntilLow = false;
                        note = $"{minutes} min test started";
                    }
                    else if (TryParseShutdown(command, out double delay, out int restore))
                    {
                        _shutdownAt = now.AddMinutes(delay);
                        _restoreMinutes = restore;
                        note = $"output off in {delay:0.#} min, back on {restore} min after that";
                    }
                    else note = "unknown command, ignored";
                    break;
            }
            Say($"<- {command}" + (reply is null ? "" : $"  -> {reply}") + (note.Length > 0 ? $"  ({note})" : ""));
            return reply;
        }
    }

    // S.n or Snn, then Rmmmm.
    private static bool TryParseShutdown(string command, out double delayMinutes, out int restoreMinutes)
    {
        delayMinutes = 0;
        restoreMinutes = 0;
        int r = command.IndexOf('R');
        return command.StartsWith("S") && r > 1
            && double.TryParse(command.Substring(1, r - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out delayMinutes)
            && int.TryParse(command.Substring(r + 1), out restoreMinutes);
    }

    private static string StatusReply()
    {
        bool testing = _testUntil is not null || _testUntilLow;
        // Input voltage is the rated 220 V plus random noise of at most ±2.0 V (Next(-20, 21) /
        // 10), and 0 with utility off, so it is not a measurement as a real unit's input reading
        // is.
        double input = _utility ? RatedVoltage + Noise.Next(-20, 21) / 10.0 : 0;
        double output = !_outputOn ? 0 : _utility && !testing ? input : RatedVoltage;
        double frequency = _utility ? 50 + Noise.Next(-1, 2) / 10.0 : 0;
        string bits = string.Concat(
            _utility ? "0" : "1",
            _battery <= LowBattery ? "1" : "0",
            "0",                                    // bypass/boost
            _fault ? "1" : "0",
            "0",                                    // line-interactive, not standby
            testing ? "1" : "0",
            _shutdownAt is not null || !_outputOn ? "1" : "0",
            _beeper ? "1" : "0");
        return string.Format(CultureInfo.InvariantCulture, "({0:000.0} {1:000.0} {2:000.0} {3:000} {4:00.0} {5:00.00} {6:00.0} {7}",
            input, input, output, _outputOn ? _load : 0, frequency, _battery, _temperature, bits);
    }

    // Advances the clocks: battery drain or charge, test end, shutdown and restore.
    private static void Update()
    {
        var now = DateTime.UtcNow;
        double minutes = (now - _lastUpdate).TotalMinutes;
        _lastUpdate = now;

        bool onBattery = _outputOn && (!_utility || _testUntil is not null || _testUntilLow);
        // Battery voltage falls in a straight line, 0.2 V plus 0.01 V per load percent each minute
        // (0.45 V/min at load 25, so 27 V reaches the 22 V low mark in about 11 minutes), and
        // rises 0.2 V/min on utility up to 27 V; a real battery follows no such fixed line.
        if (onBattery) _battery = Math.Max(EmptyBattery, _battery - minutes * (0.2 + _load * 0.01));
        else if (_utility) _battery = Math.Min(FullBattery, _battery + minutes * 0.2);

        if (_testUntil is { } until && now >= until) { _testUntil = null; Say("test finished"); }
        if (_testUntilLow && _battery <= LowBattery) { _testUntilLow = false; Say("test until low finished: battery low"); }
        if (_shutdownAt is { } off && now >= off)
        {
            _shutdownAt = null;
            _outputOn = false;
            _restoreAt = now.AddMinutes(_restoreMinutes);
            Say("output off");
        }
        if (!_outputOn && _restoreAt is { } on && now >= on)
        {
            _restoreAt = null;
            _outputOn = true;
            Say("output on");
        }
    }

    private static void ReadStdin()
    {
        string? line;
        while ((line = Console.In.ReadLine()) is not null)
        {
            var words = line.Trim().ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            lock (Gate)
            {
                Update();
                string arg = words.Length > 1 ? words[1] : "";
                bool number = double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
                switch (words[0])
                {
                    case "utility" when arg is "on" or "off":
                        _utility = arg == "on";
                        // A self-test cannot run on battery.
                        if (!_utility) { _testUntil = null; _testUntilLow = false; }
                        Say(_utility ? "utility power back" : "utility failed: running on battery");
                        break;
                    case "load" when number: _load = (int)value; Say($"load {_load} %"); break;
                    case "battery" when number: _battery = value; Say($"battery {_battery:0.00} V"); break;
                    case "temp" when number: _temperature = value; Say($"temperature {_temperature:0.0} C"); break;
                    case "fault" when arg is "on" or "off": _fault = arg == "on"; Say("UPS fault " + arg); break;
                    default: Say(Help); break;
                }
            }
        }
    }

    private static void Say(string text)
    {
        lock (Console.Out) Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
    }
}
