/*
 * Installs the launcher into a folder the user picks and records that folder under the current
 * user's registry key, so later runs can tell whether they start from the installed copy.
 * InstallAndRestart copies the executable, records the folder, places a desktop shortcut and
 * starts the copied launcher. A true result tells the caller to shut down, and exceptions pass to
 * the caller.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BrhLauncher;

internal sealed class InstallationService
{
    private const string RegistryPath = @"Software\BRHelper";
    private const string InstallDirectoryValue = "InstallDirectory";

    /// <summary>
    /// Compares full paths with trailing separators trimmed and case ignored, so "C:\BRH\" and
    /// "c:\brh" count as the same folder. No recorded folder gives false.
    /// </summary>
    public bool IsRunningFromInstallationDirectory()
    {
        var installed = ReadInstallationDirectory();
        return installed != null &&
               string.Equals(Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
                   Path.GetFullPath(installed).TrimEnd(Path.DirectorySeparatorChar),
                   StringComparison.OrdinalIgnoreCase);
    }

    public bool InstallAndRestart()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Выберите папку для установки BR Helper",
            InitialDirectory = ReadInstallationDirectory() ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
        };
        // A cancelled dialog returns false before anything is written.
        if (dialog.ShowDialog() != true) return false;

        var directory = Path.GetFullPath(dialog.FolderName);
        Directory.CreateDirectory(directory);
        var currentLauncher = Environment.ProcessPath ??
            throw new InvalidOperationException("Не удалось определить путь к лаунчеру.");
        var launcherPath = Path.Combine(directory, Path.GetFileName(currentLauncher));
        // Only the launcher executable is copied; overwrite lets a reinstall into the same folder
        // replace an older launcher. A launcher that already sits in the chosen folder is not
        // copied onto itself, as that copy of the running file would fail.
        if (!string.Equals(Path.GetFullPath(currentLauncher), launcherPath, StringComparison.OrdinalIgnoreCase))
            File.Copy(currentLauncher, launcherPath, overwrite: true);
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        key.SetValue(InstallDirectoryValue, directory, RegistryValueKind.String);
        CreateDesktopShortcut(launcherPath);
        Process.Start(new ProcessStartInfo(launcherPath)
        {
            WorkingDirectory = directory,
            UseShellExecute = true
        });
        return true;
    }

    /// <summary>
    /// Returns null when the key or value is missing, the value is not a non-empty string, or the
    /// folder no longer exists.
    /// </summary>
    private static string? ReadInstallationDirectory()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        return key?.GetValue(InstallDirectoryValue) is string directory &&
               directory.Length > 0 && Directory.Exists(directory)
            ? directory
            : null;
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding. The ",0" suffix selects the first
    /// icon stored in the launcher executable.
    /// </summary>
    private static void CreateDesktopShortcut(string launcherPath)
    {
        var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "BR Helper.lnk");
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ??
            throw new InvalidOperationException("Не удалось создать ярлык на рабочем столе.");
        dynamic shell = Activator.CreateInstance(shellType) ??
            throw new InvalidOperationException("Не удалось создать ярлык на рабочем столе.");
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = launcherPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(launcherPath);
        shortcut.IconLocation = launcherPath + ",0";
        shortcut.Description = "BR Helper";
        shortcut.Save();
    }
}
