/*
 * Starts the launcher. Outside the registered installation folder it only offers installation.
 * Otherwise it gets the newest BRHelper executable from UpdateService, starts it with its settings
 * in environment variables, and waits for a readiness signal through a named mutex. Any failure
 * after the install check, including the readiness timeout, ends in the update-required state of
 * LauncherWindow.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace BrhLauncher;

public partial class App : Application
{
    private const string ReadinessMutexEnvironmentVariable = "BRHELPER_LAUNCHER_READINESS_MUTEX";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var installation = new InstallationService();
        var window = new LauncherWindow();
        window.Show();
        // A copy outside the installed folder neither updates nor starts BRHelper. It waits for
        // the install button, and after a successful install the new copy takes over while this
        // one shuts down.
        if (!installation.IsRunningFromInstallationDirectory())
        {
            window.InstallationRequested += (_, _) =>
            {
                try
                {
                    if (installation.InstallAndRestart()) Shutdown();
                }
                catch (Exception exception)
                {
                    MessageBox.Show(exception.Message,
                        "Не удалось установить BR Helper", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            window.ShowInstallationMode();
            return;
        }

        try
        {
            var updateService = new UpdateService();
            window.SetCurrentVersion(updateService.GetCurrentVersion());
            window.ReportProgress(10, "Проверяю обновления…");
            // Progress callbacks go through Dispatcher.Invoke so the window is only changed on its
            // UI thread.
            var update = await updateService.GetLatestExecutableAsync((percent, text) =>
                Dispatcher.Invoke(() => window.ReportProgress(percent, text)));
            window.ReportProgress(85, "Запускаю BRHelper…");
            var processStart = new ProcessStartInfo(update.ExecutablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(update.ExecutablePath)!,
                UseShellExecute = false
            };
            // A new GUID for each launch keeps the mutex name unique to this start, and the Local
            // prefix limits it to the current session.
            var readinessMutexName = $@"Local\BRHelper.ApplicationStarting.{Guid.NewGuid():N}";
            processStart.Environment["BRHELPER_DATA_DIRECTORY"] = AppContext.BaseDirectory;
            processStart.Environment[ReadinessMutexEnvironmentVariable] = readinessMutexName;
            if (!string.IsNullOrWhiteSpace(update.ApiBaseUrl))
                processStart.Environment["BRHELPER_API_URL"] = update.ApiBaseUrl;
            using var process = Process.Start(processStart)
                ?? throw new InvalidOperationException("Не удалось запустить BRHelper.");
            window.ReportProgress(92, "Инициализация базы данных…");
            if (!await WaitForApplicationReadyAsync(process, readinessMutexName, TimeSpan.FromMinutes(3)))
                throw new TimeoutException("BRHelper не завершил инициализацию за 3 минуты.");
            // After a download the window stays open with the new version and an OK button. When
            // nothing was downloaded the launcher exits at once.
            if (update.WasDownloaded)
                window.ShowInstalledVersion(update.Version);
            else
                Shutdown();
        }
        catch (Exception)
        {
            window.ShowLauncherUpdateRequired();
        }
    }

    /// <summary>
    /// Polls every 100 ms until the deadline passes or the process exits. It first waits for the
    /// mutex to exist, then for it to be taken without waiting, which counts as ready; it then
    /// releases the mutex at once and disposes the handle in finally.
    /// </summary>
    private static async Task<bool> WaitForApplicationReadyAsync(
        Process process, string readinessMutexName, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        Mutex? readinessMutex = null;
        try
        {
            while (DateTime.UtcNow < deadline && !process.HasExited)
            {
                if (readinessMutex == null)
                {
                    try
                    {
                        readinessMutex = Mutex.OpenExisting(readinessMutexName);
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        await Task.Delay(100);
                        continue;
                    }
                }

                if (readinessMutex.WaitOne(0))
                {
                    readinessMutex.ReleaseMutex();
                    return true;
                }
                await Task.Delay(100);
            }
            return false;
        }
        finally
        {
            readinessMutex?.Dispose();
        }
    }
}
