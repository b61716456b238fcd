using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace UpsMonitor.Tests;

// A mail sink on 127.0.0.1: answers SMTP as a server that takes everything, and keeps the lines.
public sealed class SmtpSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<string> _lines = new();

    public SmtpSink()
    {
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public string[] Lines { get { lock (_lines) return _lines.ToArray(); } }
    public string[] Subjects => Lines.Where(l => l.StartsWith("Subject: ")).Select(l => l.Substring(9)).ToArray();
    public void Dispose() => _listener.Stop();

    private void Serve()
    {
        try
        {
            while (true)
            {
                using var client = _listener.AcceptTcpClient();
                client.ReceiveTimeout = 10000;
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true };
                writer.WriteLine("220 sink");
                bool data = false;
                for (string? line; (line = reader.ReadLine()) != null;)
                {
                    lock (_lines) _lines.Add(line);
                    if (data) { if (line == ".") { data = false; writer.WriteLine("250 queued"); } continue; }
                    var verb = line.Split(' ')[0].ToUpperInvariant();
                    writer.WriteLine(verb == "DATA" ? "354 go on" : verb == "QUIT" ? "221 bye" : "250 ok");
                    data = verb == "DATA";
                    if (verb == "QUIT") break;
                }
            }
        }
        catch { } // stopped
    }
}

// The program's exe started as a user starts it, with a HOME of its own (settings, database, registry).
public static class Child
{
    public static readonly string ExePath = Path.Combine(App.Root, "src/bin/Debug/net48/IDEAL PowerLink.Gui.exe");
    private static string? _installed;

    public static string NewHome(string name, string? settingsJson = null)
    {
        var home = Path.Combine(App.StubDir, name);
        Directory.CreateDirectory(Path.Combine(home, ".config/ELNENORPowerLink"));
        if (settingsJson != null) File.WriteAllText(Path.Combine(home, ".config/ELNENORPowerLink/settings.json"), settingsJson);
        return home;
    }

    public static Process Start(string exe, string home, string args)
    {
        var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = home;
        return Process.Start(psi)!;
    }

    public static void Stop(Process p)
    {
        try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { }
        p.Dispose();
    }

    // Runs an install, update or uninstall hook to its end.
    public static void Hook(string exe, string home, string args)
    {
        var p = Start(exe, home, args);
        try { Assert.True(p.WaitForExit(30000) && p.ExitCode == 0, args + " failed"); }
        finally { Stop(p); }
    }

    // A copy laid out as the installer leaves it: root/Update.exe and root/app-1.0.0/exe.
    public static string Installed()
    {
        if (_installed != null) return _installed;
        var dir = Path.Combine(App.StubDir, "installed/app-1.0.0");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(ExePath)!).Where(f => !f.EndsWith(".dylib") && !f.EndsWith(".pdb")))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
        File.WriteAllText(Path.Combine(dir, "../Update.exe"), "");
        return _installed = Path.Combine(dir, Path.GetFileName(ExePath));
    }

    // Waits until the program under this HOME has logged the event.
    public static void WaitForEvent(string home, string message, int seconds)
    {
        var db = Path.Combine(home, ".config/IDEALPowerLink/upsdata.db");
        for (var end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(500))
        {
            try
            {
                using var log = File.Exists(db) ? new DataLogger(db) : null;
                if (log?.QueryEvents(DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), 100).Any(e => e.Message == message) == true) return;
            }
            catch { } // the program is still creating the file
            if (DateTime.Now > end) Assert.Fail($"no event \"{message}\" within {seconds} s");
        }
    }

    // The start-at-boot Run value in the registry Mono keeps under this HOME, or null.
    public static string? RunValue(string home)
    {
        var dir = Path.Combine(home, ".mono/registry/CurrentUser");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "values.xml", SearchOption.AllDirectories)
            .Select(File.ReadAllText).FirstOrDefault(t => t.Contains("ELNENORPowerLink")) : null;
    }

    // Top-level X windows with the program's title (xdotool).
    public static string[] Windows(bool visibleOnly)
    {
        var psi = new ProcessStartInfo("xdotool", $"search {(visibleOnly ? "--onlyvisible " : "")}--name \"^IDEAL PowerLink$\"")
        { UseShellExecute = false, RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var ids = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        p.WaitForExit();
        return ids;
    }
}
