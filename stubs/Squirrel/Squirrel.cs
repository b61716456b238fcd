// Stands in for the Squirrel update library (UpdateManager, SquirrelAwareApp, IAppTools,
// ShortcutLocation, EasyModeMixin), which is not served for net48 here. Only what the app calls.
// Layout it expects, as an installer would leave it: <root>/Update.exe and <root>/app-x.y.z/<exe>.
// UpdateApp only reads the feed's RELEASES file and records the newest newer release in
// <root>/packages/RELEASES: it cannot download or install anything, so RestartApp starts the same
// version again. Shortcuts are small .desktop files in the Desktop and Start Menu folders.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Squirrel;

/// <summary>A version like 1.2.3, as found in "app-1.2.3" and in package file names.</summary>
public sealed class SemanticVersion : IComparable<SemanticVersion>
{
    private readonly Version _version;
    private readonly string _text;

    public SemanticVersion(string text)
    {
        _version = Version.Parse(text);
        _text = text;
    }

    public int CompareTo(SemanticVersion? other) => other == null ? 1 : _version.CompareTo(other._version);

    public override string ToString() => _text;
}

/// <summary>One line of RELEASES: "SHA1 filename size".</summary>
public sealed class ReleaseEntry
{
    private static readonly Regex FullPackage = new(@"-(\d+(?:\.\d+)+)-full\.nupkg$", RegexOptions.IgnoreCase);

    private ReleaseEntry(string line, string filename, SemanticVersion version)
    {
        Line = line;
        Filename = filename;
        Version = version;
    }

    internal string Line { get; }
    public string Filename { get; }
    public SemanticVersion Version { get; }

    internal static ReleaseEntry? TryParse(string line)
    {
        var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 3) return null;
        var m = FullPackage.Match(parts[1]);
        return m.Success ? new ReleaseEntry(line.Trim(), parts[1], new SemanticVersion(m.Groups[1].Value)) : null;
    }
}

[Flags]
public enum ShortcutLocation
{
    StartMenu = 1,
    Desktop = 2,
}

public interface IAppTools
{
    void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string programArguments, string icon);
}

public static class EasyModeMixin
{
    public static void RemoveShortcutForThisExe(this IAppTools tools, ShortcutLocation locations)
    {
        foreach (var path in AppTools.ShortcutPaths(Path.GetFileName(AppTools.ExePath), locations))
            File.Delete(path); // a missing file is no error
    }
}

internal sealed class AppTools : IAppTools
{
    internal static string ExePath => Assembly.GetEntryAssembly()!.Location;
    internal static string AppDir => Path.GetDirectoryName(ExePath)!;
    internal static string RootDir => Path.GetDirectoryName(AppDir) ?? AppDir;
    internal static bool IsInstalled => File.Exists(Path.Combine(RootDir, "Update.exe"));

    internal static string[] ShortcutPaths(string exeName, ShortcutLocation locations)
    {
        var name = Path.GetFileNameWithoutExtension(exeName) + ".desktop";
        // Mono has no Start Menu folder; the freedesktop menu folder plays its part.
        var startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        if (startMenu.Length == 0)
            startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "applications");
        return new[]
            {
                (ShortcutLocation.StartMenu, startMenu),
                (ShortcutLocation.Desktop, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)),
            }
            .Where(l => (locations & l.Item1) != 0)
            .Select(l => Path.Combine(l.Item2, name))
            .ToArray();
    }

    public void CreateShortcutsForExecutable(string exeName, ShortcutLocation locations, bool updateOnly, string programArguments, string icon)
    {
        if (!IsInstalled) throw new InvalidOperationException("Not an installed app: no Update.exe in " + RootDir);
        var target = Path.Combine(AppDir, exeName);
        foreach (var path in ShortcutPaths(exeName, locations))
        {
            if (updateOnly && !File.Exists(path)) continue; // an update only refreshes shortcuts that still exist
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path,
                "[Desktop Entry]\nType=Application\nName=" + Path.GetFileNameWithoutExtension(exeName) +
                "\nExec=" + ("mono \"" + target + "\" " + programArguments).TrimEnd() + "\n" +
                (icon.Length > 0 ? "Icon=" + icon + "\n" : ""));
        }
    }
}

public sealed class UpdateManager : IDisposable
{
    private readonly string _url;

    public UpdateManager(string url) => _url = url;

    public bool IsInstalledApp => AppTools.IsInstalled;

    /// <summary>The version in the exe's folder name "app-x.y.z"; null when not installed.</summary>
    public SemanticVersion? CurrentlyInstalledVersion()
    {
        var folder = Path.GetFileName(AppTools.AppDir);
        if (!IsInstalledApp || !folder.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return null;
        return new SemanticVersion(folder.Substring(4));
    }

    /// <summary>Reads RELEASES from the update URL; returns the newest full release newer than the
    /// installed one (recorded in packages/RELEASES), or null when there is none.</summary>
    public async Task<ReleaseEntry?> UpdateApp()
    {
        var current = CurrentlyInstalledVersion()
            ?? throw new InvalidOperationException("Not an installed app: no Update.exe beside an app-x.y.z folder.");
        string text;
        using (var web = new WebClient())
            text = await web.DownloadStringTaskAsync(new Uri(new Uri(_url.TrimEnd('/') + "/"), "RELEASES"));

        ReleaseEntry? newest = null;
        foreach (var line in text.Split('\n'))
        {
            var entry = ReleaseEntry.TryParse(line);
            if (entry != null && entry.Version.CompareTo(newest?.Version ?? current) > 0) newest = entry;
        }
        if (newest == null) return null;

        var packages = Path.Combine(AppTools.RootDir, "packages");
        Directory.CreateDirectory(packages);
        File.WriteAllText(Path.Combine(packages, "RELEASES"), newest.Line + "\n");
        return newest;
    }

    /// <summary>Starts the app again with the same arguments and ends this process.</summary>
    public static void RestartApp()
    {
        var args = Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\"");
        Process.Start(AppTools.ExePath, string.Join(" ", args));
        Environment.Exit(0);
    }

    public void Dispose() { }
}

public static class SquirrelAwareApp
{
    /// <summary>Runs the matching hook for --squirrel-install / --squirrel-updated /
    /// --squirrel-uninstall x.y.z, then ends the process; without those switches it returns.</summary>
    public static void HandleEvents(
        Action<SemanticVersion, IAppTools>? onInitialInstall = null,
        Action<SemanticVersion, IAppTools>? onAppUpdate = null,
        Action<SemanticVersion, IAppTools>? onAppUninstall = null)
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Length < 3) return;
        Action<SemanticVersion, IAppTools>? hook;
        switch (args[1].ToLowerInvariant())
        {
            case "--squirrel-install": hook = onInitialInstall; break;
            case "--squirrel-updated": hook = onAppUpdate; break;
            case "--squirrel-uninstall": hook = onAppUninstall; break;
            default: return;
        }
        hook?.Invoke(new SemanticVersion(args[2]), new AppTools());
        Environment.Exit(0);
    }
}
