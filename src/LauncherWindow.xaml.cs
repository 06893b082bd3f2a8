/*
 * Shows the launcher version, a progress bar and a status line, and switches to one of three end
 * states: installed version, launcher update required, or installation mode. The OK button closes
 * the application, and the install button only raises InstallationRequested for App to handle.
 */
using System.Windows;

namespace BrhLauncher;

public partial class LauncherWindow : Window
{
    public LauncherWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Raised by the install button; App subscribes only when running outside the installation
    /// folder.
    /// </summary>
    public event EventHandler? InstallationRequested;

    public void SetCurrentVersion(Version? version)
    {
        CurrentVersionText.Text = $"Текущая версия: {version?.ToString() ?? "не установлена"}";
    }

    public void ReportProgress(double value, string status)
    {
        // Out-of-range values are clamped, so 120 with a maximum of 100 shows 100.
        LoadingProgress.Value = Math.Clamp(value, LoadingProgress.Minimum, LoadingProgress.Maximum);
        StatusText.Text = status;
    }

    public void ShowInstalledVersion(Version version)
    {
        LoadingProgress.Value = LoadingProgress.Maximum;
        StatusText.Text = "Обновление готово.";
        InstallationText.Text = $"Установлена версия {version}";
        InstallationText.Visibility = Visibility.Visible;
        OkButton.Visibility = Visibility.Visible;
        OkButton.Focus();
    }

    public void ShowLauncherUpdateRequired()
    {
        LoadingProgress.Value = 0;
        StatusText.Text = "Не удалось проверить обновления.";
        InstallationText.Text = "Обновите лаунчер с сайта проекта";
        InstallationText.Visibility = Visibility.Visible;
        OkButton.Visibility = Visibility.Visible;
        OkButton.Focus();
    }

    public void ShowInstallationMode()
    {
        LoadingProgress.Value = 0;
        StatusText.Text = "Установите BR Helper в выбранную папку.";
        InstallationText.Text = "Выберите папку установки";
        InstallationText.Visibility = Visibility.Visible;
        InstallationButton.Visibility = Visibility.Visible;
        InstallationButton.Focus();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void OnInstallationClick(object sender, RoutedEventArgs e)
    {
        InstallationRequested?.Invoke(this, EventArgs.Empty);
    }
}
