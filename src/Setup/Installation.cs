using System.IO;
using Microsoft.Win32;

namespace Jalviren.Connector.Setup;

/// <summary>Making `Jalviren.Connector` feel like an application: one file, with an `Install` and an
/// `Uninstall`. While running without one it still works — installing is what makes the printer
/// prompt survive a reboot, and what puts it under Settings with an uninstaller.</summary>
public static class Installation
{
    /// <summary>Per-user, so installing needs no administrator rights.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Jalviren";
    private const string Name = "Jalviren";

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name);

    public static string Exe => Path.Combine(Folder, "Jalviren.exe");

    public static string Version => typeof(Installation).Assembly.GetName().Version?.ToString(3) ?? "0";

    /// <summary>A bundled run reports no on-disk assembly, which is how it is told apart.</summary>
    public static bool IsSingleFile => string.IsNullOrEmpty(typeof(Installation).Assembly.Location);

    /// <summary>The copy in `Folder` is identified by its path.</summary>
    public static bool IsInstalledCopy =>
        string.Equals(Environment.ProcessPath, Exe, StringComparison.OrdinalIgnoreCase);

    /// <summary>Offered when running as a single file that is not the installed copy.</summary>
    public static bool ShouldOfferInstall => IsSingleFile && !IsInstalledCopy;

    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts; a value of another kind under the same name reads as
            // off.
            return key?.GetValue(Name) is string;
        }
        set
        {
            // CreateSubKey opens the key if it exists, so turning off works whether or not it was
            // ever on.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (value)
            {
                // The copy in `Folder` once installed, not this one — removing the file you chose
                // would otherwise quietly turn off starting with Windows. `--background` keeps that
                // start quiet.
                var path = IsSingleFile && File.Exists(Exe) ? Exe : Environment.ProcessPath;
                // The path is quoted so a profile folder containing spaces still parses as one
                // program.
                key.SetValue(Name, $"\"{path}\" --background");
            }
            else
                key.DeleteValue(Name, false);
        }
    }

    /// <summary>Copies this program into place, adds Start menu and desktop entries, reports itself
    /// under installed programs and starts the installed copy. Over an existing install this is also
    /// the upgrade.</summary>
    public static void Install()
    {
        // ProcessPath gives the running executable, which for a single-file run is the whole
        // program.
        var source = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot find this program's file.");
        Directory.CreateDirectory(Folder);

        // A running copy holds its own file open, so the new one goes in beside it and swaps in.
        var staging = Exe + ".new";
        // Overwrites a staging file left behind by an earlier attempt.
        File.Copy(source, staging, true);
        // Up to 20 tries at 500 ms, about ten seconds; the 20th failure is rethrown to the caller.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(staging, Exe, true);
                break;
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && attempt < 20)
            {
                // The running copy from before is still winding down.
                Thread.Sleep(500);
            }
        }

        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Jalviren.lnk"));
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Jalviren.lnk"));
        // Set after the copy lands, so the Run entry points at the installed file rather than this
        // one.
        StartsWithWindows = true;

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", Name);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "Example Labs");
            key.SetValue("DisplayIcon", Exe);
            key.SetValue("InstallLocation", Folder);
            // This value is how Settings launches the removal through this program.
            key.SetValue("UninstallString", $"\"{Exe}\" --uninstall");
            // Without these, Settings offers modify and repair options this program has no handler
            // for.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        // The installed copy is the one that keeps running.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Exe) { UseShellExecute = true });
    }

    /// <summary>Removes the program and everything it registered, and, when asked, the
    /// locally-saved pairing too.</summary>
    public static void Uninstall(bool forgetPairing)
    {
        StartsWithWindows = false;
        foreach (var folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory })
        {
            var link = Path.Combine(Environment.GetFolderPath(folder), "Jalviren.lnk");
            if (File.Exists(link)) File.Delete(link);
        }
        // False keeps a missing key from throwing when uninstalling twice.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);

        if (forgetPairing)
        {
            var settings = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalviren");
            if (Directory.Exists(settings))
            {
                // A file still held open leaves the folder in place instead of failing the
                // uninstall.
                try { Directory.Delete(settings, true); }
                catch (IOException) { }
            }
        }

        // The folder is this program's own, so it goes last — and only when this is the installed
        // copy; a delayed shell removes it once this process has exited.
        if (IsInstalledCopy)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                $"/d /c ping -n 4 127.0.0.1 >nul & rd /s /q \"{Folder}\"")
            { CreateNoWindow = true, UseShellExecute = false });
    }

    /// <summary>A shortcut, created through the shell rather than by shipping a file.</summary>
    private static void Shortcut(string path)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell");
        // Without the shell's scripting object, shortcuts are skipped and the rest of the install
        // goes on.
        if (type is null) return;
        var shell = Activator.CreateInstance(type);
        if (shell is null) return;
        try
        {
            dynamic link = type.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell, [path]);
            link.TargetPath = Exe;
            link.WorkingDirectory = Folder;
            link.Description = Name;
            link.Save();
        }
        finally
        {
            // Releases the COM object at once instead of waiting for finalization.
            System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
}
