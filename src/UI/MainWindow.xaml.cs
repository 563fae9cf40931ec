using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using GalriRel.Installer.Models;
using GalriRel.Installer.Services;

namespace GalriRel.Installer.UI;

/// <summary>
/// One window for the three launch modes. Its panels are shown one at a time, and every operation
/// runs through the one engine, which is disposed when the window closes.
/// </summary>
public partial class MainWindow : Window
{
    private const int SlideCount = 4;
    private readonly InstallerEngine _engine = new();
    private readonly DispatcherTimer _slideTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    private CancellationTokenSource? _operation;
    private Func<Task>? _lastOperation;
    private bool _uninstallCompleted;
    private int _slide;

    public MainWindow()
    {
        InitializeComponent();
        Title = T("WindowTitle");
        // Arabic lays out right to left; the other languages left to right.
        FlowDirection = InstallerLocalization.FlowDirection;

        CaptionText.Text = T("OnlineInstaller");
        IntroTitleText.Text = T("IntroTitle");
        IntroBodyText.Text = T("IntroBody");
        DesktopCheckBox.Content = T("Desktop");
        StartMenuCheckBox.Content = T("StartMenu");
        DefaultCheckBox.Content = T("Default");
        LaunchCheckBox.Content = T("Launch");
        PrivacyText.Text = T("Privacy");
        UninstallBodyText.Text = T("UninstallBody");
        RemoveDataCheckBox.Content = T("RemoveData");
        StartCancelButton.Content = T("Cancel");
        InstallingText.Text = T("Installing");
        ProgressCancelButton.Content = T("Cancel");
        DoneBodyText.Text = T("DoneBody");
        LaunchNowButton.Content = T("LaunchNow");
        DoneCloseButton.Content = T("Close");
        ErrorTitleText.Text = T("ErrorTitle");
        RetryButton.Content = T("Retry");
        DetailsButton.Content = T("Details");
        ErrorCloseButton.Content = T("Close");

        if (App.LaunchMode == InstallerLaunchMode.Uninstall)
        {
            StartButton.Content = T("Uninstall");
            InstallIntroPanel.Visibility = Visibility.Collapsed;
            UninstallOptionsPanel.Visibility = Visibility.Visible;
        }
        else
        {
            StartButton.Content = T(App.LaunchMode == InstallerLaunchMode.Repair ? "Repair" : "Install");
            var installed = _engine.GetInstalledInfo();
            if (installed.IsInstalled)
            {
                InstalledVersionText.Text = $"{T("InstalledVersion")}: {installed.Version}";
                InstalledVersionText.Visibility = Visibility.Visible;
            }
            Loaded += async (_, _) => await ShowLatestVersionAsync();
        }

        _slideTimer.Tick += (_, _) => ShowSlide(_slide + 1);
        Closed += OnClosed;
    }

    private static string T(string key) => InstallerLocalization.T(key);

    /// <summary>
    /// A failed check only hides the line: the install itself fetches and verifies the manifest
    /// again, and reports its own error.
    /// </summary>
    private async Task ShowLatestVersionAsync()
    {
        LatestText.Text = T("Latest");
        try
        {
            var manifest = await _engine.GetLatestManifestAsync(CancellationToken.None);
            LatestText.Text = string.IsNullOrWhiteSpace(manifest.DisplayVersion) ? manifest.Version : manifest.DisplayVersion;
        }
        catch (Exception exception)
        {
            InstallerLog.Write("Latest version check failed.", exception);
            LatestText.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowPanel(FrameworkElement panel)
    {
        foreach (var candidate in new FrameworkElement[] { StartPanel, ProgressPanel, DonePanel, ErrorPanel })
            candidate.Visibility = candidate == panel ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        _lastOperation = App.LaunchMode == InstallerLaunchMode.Uninstall ? UninstallAsync : InstallAsync;
        await _lastOperation();
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        if (_lastOperation is not null) await _lastOperation();
    }

    private async Task InstallAsync()
    {
        var options = new InstallerOptions(
            DesktopCheckBox.IsChecked == true,
            StartMenuCheckBox.IsChecked == true,
            DefaultCheckBox.IsChecked == true,
            LaunchCheckBox.IsChecked == true);
        if (!await RunAsync((progress, token) => _engine.InstallLatestAsync(options, progress, token), showSlides: true)) return;
        DoneTitleText.Text = T("DoneTitle");
        ShowPanel(DonePanel);
        // The install is complete at this point, so a failure to open settings or the browser is
        // only logged.
        try
        {
            if (options.RequestDefaultBrowser) InstallerRegistry.OpenDefaultAppsSettings();
            if (options.LaunchAfterInstall) _engine.LaunchBrowser();
        }
        catch (Exception exception)
        {
            InstallerLog.Write("Post-install action failed.", exception);
        }
    }

    private async Task UninstallAsync()
    {
        var removeUserData = RemoveDataCheckBox.IsChecked == true;
        if (!await RunAsync((progress, token) => _engine.UninstallAsync(removeUserData, progress, token), showSlides: false)) return;
        _uninstallCompleted = true;
        DoneTitleText.Text = T("UninstallDone");
        DoneBodyText.Visibility = Visibility.Collapsed;
        LaunchNowButton.Visibility = Visibility.Collapsed;
        ShowPanel(DonePanel);
    }

    /// <summary>
    /// Returns true when the operation completed. A cancelled operation goes back to the start
    /// panel; any other failure shows the error panel.
    /// </summary>
    private async Task<bool> RunAsync(Func<IProgress<InstallerProgress>, CancellationToken, Task> operation, bool showSlides)
    {
        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        OperationProgressBar.Value = 0;
        ProgressMessageText.Text = string.Empty;
        ProgressBytesText.Text = string.Empty;
        SlidePanel.Visibility = showSlides ? Visibility.Visible : Visibility.Collapsed;
        if (showSlides)
        {
            ShowSlide(0);
            _slideTimer.Start();
        }
        ShowPanel(ProgressPanel);
        // Made here, on the window's thread, so reports reach the controls on that thread.
        var progress = new Progress<InstallerProgress>(ShowProgress);
        try
        {
            await operation(progress, cancellation.Token);
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            ShowPanel(StartPanel);
            return false;
        }
        catch (Exception exception)
        {
            InstallerLog.Write("Operation failed.", exception);
            ErrorMessageText.Text = exception.Message;
            ShowPanel(ErrorPanel);
            return false;
        }
        finally
        {
            _slideTimer.Stop();
            _operation = null;
        }
    }

    private void ShowProgress(InstallerProgress report)
    {
        ProgressMessageText.Text = report.Message;
        // The download reports its own 0 to 100. It is placed between the 8 of
        // CheckingLatestVersion and the 48 of Verifying, so the bar never runs backwards.
        OperationProgressBar.Value = report.Stage == InstallerStage.Downloading
            ? 8 + report.Percentage * 0.4
            : report.Percentage;
        ProgressBytesText.Text = report is { BytesReceived: { } received, TotalBytes: { } total }
            ? $"{received:N0} / {total:N0}"
            : string.Empty;
    }

    private void ShowSlide(int index)
    {
        _slide = index % SlideCount;
        var number = _slide + 1;
        SlideKickerText.Text = T($"Slide{number}K");
        SlideTitleText.Text = T($"Slide{number}T");
        SlideBodyText.Text = T($"Slide{number}D");
    }

    private void OnCancelOperationClick(object sender, RoutedEventArgs e) => _operation?.Cancel();

    private void OnLaunchNowClick(object sender, RoutedEventArgs e) => _engine.LaunchBrowser();

    private void OnDetailsClick(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(InstallerLog.LogPath) { UseShellExecute = true });

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The running uninstaller lives in the maintenance folder, so that folder is removed only
    /// once this process has exited.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _slideTimer.Stop();
        _engine.Dispose();
        if (_uninstallCompleted) InstallerEngine.ScheduleMaintenanceCleanup();
    }
}
