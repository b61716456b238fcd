using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UpsMonitor.Tests;

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<App> { }

// A test on the running form (its class also needs [Collection("app")]): it starts from App.Fresh and
// fails when an exception reached the form's message loop.
public abstract class FormTest : IDisposable
{
    protected readonly App app;

    protected FormTest(App app)
    {
        this.app = app;
        app.Fresh();
    }

    public void Dispose() => app.AssertNoUiErrors();
}

/// <summary>
/// The program as `--mock` runs it: the real MainForm on its own STA thread (Application.Run under
/// the Xvfb display of run.sh), over the named pipe to the UPS simulator, a child process whose
/// stdin takes state lines and whose stdout logs every command it receives.
/// </summary>
public sealed class App : IDisposable
{
    public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location)!, "../../../.."));
    public static readonly string StubDir = Environment.GetEnvironmentVariable("UPSMONITOR_STUB_DIR") ?? Path.GetTempPath();
    public static string ConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ELNENORPowerLink");

    public MainForm Form = null!;
    // Every other window that opened over the form: "type | title | texts".
    public readonly List<string> Dialogs = new();
    // How the watcher answers a dialog; null leaves it open. Message boxes get OK.
    public Func<Form, DialogResult?> Answer = DefaultAnswer;
    private readonly List<Exception> _uiErrors = new();
    private readonly StringBuilder _simLog = new();
    private Process _sim = null!;

    public static DialogResult? DefaultAnswer(Form f) => f.GetType().Name == "MessageBoxForm" ? DialogResult.OK : null;

    public App()
    {
        // The program runs `shutdown` on power loss: only ever the stand-in (tests/run.sh puts stubs/bin first).
        var shutdown = Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(d => Path.Combine(d, "shutdown")).FirstOrDefault(File.Exists);
        if (shutdown == null || Path.GetFullPath(shutdown) != Path.Combine(Root, "stubs/bin/shutdown"))
            throw new InvalidOperationException("run the tests with tests/run.sh: stubs/bin must come first on PATH");
        StartSimulator();
        Loc.CurrentLanguage = AppSettings.Load().Language; // as Program.Main does
        typeof(Program).GetProperty(nameof(Program.UseMockDevice))!.SetValue(null, true);
        var shown = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => { lock (_uiErrors) _uiErrors.Add(e.Exception); };
            Form = new MainForm();
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.Wait(60000), "the main window was not shown");
        new Thread(WatchDialogs) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        try { Call("ExitApplication"); } catch { }
        StopSimulator();
    }

    public void AssertNoUiErrors()
    {
        lock (_uiErrors)
        {
            var errors = _uiErrors.ToArray();
            _uiErrors.Clear();
            Assert.Empty(errors);
        }
    }

    // ---- simulator ----
    public void StartSimulator()
    {
        var exe = Path.Combine(Root, "stubs/UpsSimulator/bin/Debug/net48/UpsSimulator.exe");
        _sim = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true })!;
        _sim.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_simLog) _simLog.AppendLine(e.Data); };
        _sim.BeginOutputReadLine();
        Until(() => SimLog.Contains("named pipe"), 20, "the simulator to start");
    }

    public void StopSimulator()
    {
        try { _sim.Kill(); _sim.WaitForExit(5000); } catch { }
    }

    public string SimLog { get { lock (_simLog) return _simLog.ToString(); } }

    public void Sim(string line)
    {
        _sim.StandardInput.WriteLine(line);
        _sim.StandardInput.Flush();
    }

    // How often the simulator received exactly this command after the log position mark.
    public int SimGot(string command, int mark) =>
        Regex.Matches(SimLog.Substring(mark), $"<- {Regex.Escape(command)}(  |\\r?$)", RegexOptions.Multiline).Count;

    // ---- the form, on its own thread ----
    public object? UI(Func<object?> f)
    {
        if (!Form.InvokeRequired) return f();
        try { return Form.Invoke(f); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    }

    public void UI(Action a) => UI(() => { a(); return null; });

    // Another MainForm started as Program.Main starts one (with --tray or not), on this form's
    // thread; returned once shown.
    public MainForm Start(bool tray)
    {
        var startMinimized = typeof(Program).GetProperty(nameof(Program.StartMinimizedToTray))!;
        startMinimized.SetValue(null, tray);
        try
        {
            var shown = new ManualResetEventSlim();
            var form = (MainForm)UI(() => { var f = new MainForm(); f.Shown += (_, _) => shown.Set(); f.Show(); return f; })!;
            Assert.True(shown.Wait(60000), "the window was not shown");
            return form;
        }
        finally { startMinimized.SetValue(null, false); }
    }

    // Ends it as the tray menu's Exit does.
    public void Exit(MainForm form) => UI(() => typeof(MainForm).GetMethod("ExitApplication", Any)!.Invoke(form, null));

    public static FieldInfo Field(string name) => typeof(MainForm).GetField(name, Any) ?? throw new MissingFieldException(name);
    public T Get<T>(string field) => (T)UI(() => Field(field).GetValue(Form))!;
    public void Set(string field, object? value) => UI(() => Field(field).SetValue(Form, value));
    public string Text(string control) => Get<Control>(control).Text;

    public object? Call(string method, params object?[] args) => UI(() =>
    {
        var m = typeof(MainForm).GetMethods(Any).Single(x => x.Name == method && x.GetParameters().Length == args.Length);
        try { return m.Invoke(Form, args); }
        catch (TargetInvocationException e) { throw e.InnerException!; }
    });

    // Starts an async method of the form on its thread and waits for it.
    public void Run(string method, params object?[] args) =>
        Assert.True(((Task)Call(method, args)!).Wait(TimeSpan.FromSeconds(60)), method + " did not finish");

    // Waits until the condition, read on the form's thread, holds.
    public void Until(Func<bool> condition, int seconds, string what)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!(Form == null ? condition() : (bool)UI(() => condition())!))
        {
            if (DateTime.Now > end) Assert.Fail("timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }

    public bool Connected => Get<bool>("_connected") && Get<System.Windows.Forms.Timer>("_pollTimer").Enabled;
    public DataLogger Log => Get<DataLogger>("_dataLogger");
    public List<EventRecord> EventsSince(DateTime from) => Log.QueryEvents(from, DateTime.Now.AddMinutes(5), 10000);
    public int DialogCount { get { lock (Dialogs) return Dialogs.Count; } }
    public string[] DialogsSince(int mark) { lock (Dialogs) return Dialogs.Skip(mark).ToArray(); }
    public static string[] ShutdownLog => File.Exists(Path.Combine(StubDir, "shutdown.log")) ? File.ReadAllLines(Path.Combine(StubDir, "shutdown.log")) : new string[0];
    public static Color Colour(string name) => (Color)Field(name).GetValue(null)!;

    public Color Dot(string field) => (Color)UI(() =>
    {
        var dot = Field(field).GetValue(Form)!;
        return dot.GetType().GetProperty("DotColor")!.GetValue(dot);
    })!;

    /// <summary>
    /// The start of each form test: simulator back to its defaults, dialogs answered as usual,
    /// connected (the Connect button when auto-reconnect is not at work), the output on, and the
    /// brand check (it refuses the simulator a minute after connecting) disarmed.
    /// </summary>
    public void Fresh()
    {
        foreach (var line in new[] { "utility on", "load 25", "battery 27", "temp 30", "fault off" }) Sim(line);
        Answer = DefaultAnswer;
        Until(() => Get<bool>("_connected") || Get<Button>("_btnConnect").Enabled, 30, "the connect attempt to end");
        if (!Get<bool>("_connected")) Run("ToggleConnectionAsync", true);
        Until(() => Connected, 30, "the connection");
        Set("_brandLockGraceUntil", null);
        Until(() => Get<UpsStatus>("_previousStatus") != null, 10, "a status");
        if (Get<UpsStatus>("_previousStatus").OutputVoltage < 5) Command("C"); // an earlier test left the output off
        Until(() => Get<UpsStatus>("_previousStatus") is { UtilityFailImmediate: false, BatteryLow: false, UpsFailed: false } s
            && s.OutputCurrentPercent == 25 && s.OutputVoltage > 5, 10, "a normal status");
    }

    // Sends an action command through the form's own serialized command path.
    public void Command(string command)
    {
        var send = (Task)Call("SendCommandLockedAsync", Get<IUpsTransport>("_transport"), command, 0, (TimeSpan?)TimeSpan.FromMilliseconds(300))!;
        try { send.Wait(10000); }
        catch (AggregateException e) when (e.InnerException is TimeoutException) { }
    }

    // Types the text over a number field's own as a user does (xdotool: click, select, type).
    public void Type(NumericUpDown box, string text)
    {
        var at = (Point)UI(() => box.PointToScreen(new Point(8, box.Height / 2)))!;
        foreach (var args in new[] { $"mousemove {at.X} {at.Y} click 1", "key End shift+Home", $"type {text}" })
            Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false })!.WaitForExit();
        Until(() => box.Text == text, 10, "the typed text");
    }

    // Stops the poll timer and waits out a running poll, so a test can drive the rules alone.
    public void Quiet()
    {
        UI(() => Get<System.Windows.Forms.Timer>("_pollTimer").Stop());
        Until(() => !Get<bool>("_pollInFlight"), 10, "the running poll");
    }

    public void Resume() => UI(() => Get<System.Windows.Forms.Timer>("_pollTimer").Start());

    private void WatchDialogs()
    {
        var seen = new HashSet<Form>();
        while (!Form.IsDisposed)
        {
            Thread.Sleep(100);
            try
            {
                UI(() =>
                {
                    foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList())
                    {
                        if (seen.Add(f)) lock (Dialogs) Dialogs.Add(f.GetType().Name + " | " + Describe(f));
                        if (Answer(f) is { } result) f.DialogResult = result;
                    }
                });
            }
            catch { } // the form is closing
        }
    }

    private static string Describe(Control c) =>
        string.Join(" | ", new[] { c.Text }
            .Concat(c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(c) as string))
            .Concat(c.Controls.Cast<Control>().Select(Describe))
            .Where(s => !string.IsNullOrEmpty(s)));
}
