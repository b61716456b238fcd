/*
 * Entry point. It reads the --mock and --tray flags (case-insensitive) and runs the Squirrel
 * install, update and uninstall hooks. It then uses a named mutex to keep one instance. A second
 * launch broadcasts a registered message asking the running instance to show itself, then exits.
 * The first instance loads the saved language, sets up WinForms and the ScottPlot font, and runs
 * MainForm. It relaunches itself if RestartRequested was set during the run.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Squirrel;

namespace UpsMonitor;

internal static class Program
{
    private const string MutexName = "Global\\ZenriVel_SingleInstance_7A5E91D3";
    private const string ExeFileName = "IDEAL PowerLink.Gui.exe";

    /// <summary>
    /// 0xFFFF is the Win32 broadcast handle, which posts to all top-level windows.
    /// </summary>
    private static readonly nint HwndBroadcast = new IntPtr(0xFFFF);
    /// <summary>
    /// Registering the same string yields the same message id in every process, so the running
    /// instance can recognize the request.
    /// </summary>
    public static readonly int WmShowMainWindow = RegisterWindowMessage("ZenriVel_ShowMainWindow_7A5E91D3");

    /// <summary>
    /// Read only after the mutex is released, so the relaunched process can create it anew.
    /// </summary>
    public static bool RestartRequested;

    [DllImport("user32.dll")]
    private static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public static bool UseMockDevice { get; private set; }
    public static bool StartMinimizedToTray { get; private set; }

    [STAThread]
    private static void Main()
    {
        UseMockDevice = Array.Exists(Environment.GetCommandLineArgs(),
            arg => string.Equals(arg, "--mock", StringComparison.OrdinalIgnoreCase));
        StartMinimizedToTray = Array.Exists(Environment.GetCommandLineArgs(),
            arg => string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase));

        SquirrelAwareApp.HandleEvents(
            onInitialInstall: (_, tools) =>
            {
                TryCreateShortcut(tools, ShortcutLocation.StartMenu, updateOnly: false);
                TryCreateShortcut(tools, ShortcutLocation.Desktop, updateOnly: false);
            },
            onAppUpdate: (_, tools) =>
            {
                TryCreateShortcut(tools, ShortcutLocation.StartMenu, updateOnly: true);
                TryCreateShortcut(tools, ShortcutLocation.Desktop, updateOnly: true);
            },
            onAppUninstall: (_, tools) =>
            {
                EasyModeMixin.RemoveShortcutForThisExe(tools, ShortcutLocation.StartMenu | ShortcutLocation.Desktop);
                AppUpdater.SetAutoStartEnabled(false);
                // Uninstall continues even if removing the scheduled task fails.
                try { UsbDeviceReset.RemoveTaskElevated("ZenriVelResetUsb"); }
                catch { }
            });

        using (var mutex = new Mutex(true, MutexName, out bool createdNew))
        {
            if (!createdNew)
            {
                // PostMessage returns without waiting for any window to handle the message.
                PostMessage(HwndBroadcast, WmShowMainWindow, IntPtr.Zero, IntPtr.Zero);
                return;
            }

            Loc.CurrentLanguage = AppSettings.Load().Language;

            // The high DPI mode comes from app.manifest (dpiAwareness), read before the first window.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // ScottPlot picks a default font able to render the given sample text.
            ScottPlot.Fonts.Default = ScottPlot.Fonts.Detect("繁體中文字型偵測用範例文字");

            Application.Run(new MainForm());
            // Keeps the mutex reachable until Application.Run returns.
            GC.KeepAlive(mutex);
        }

        if (RestartRequested)
        {
            Process.Start(Application.ExecutablePath);
        }
    }

    private static void TryCreateShortcut(IAppTools tools, ShortcutLocation location, bool updateOnly)
    {
        // Swallows every exception.
        try { tools.CreateShortcutsForExecutable(ExeFileName, location, updateOnly, string.Empty, string.Empty); }
        catch { } // 非正式安裝(e.g., 開發時直接執行)沒有 Update.exe,跳過
    }
}
