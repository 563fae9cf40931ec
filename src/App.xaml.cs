/*
 * Keeps the installer to one running copy per user session through a named mutex, chooses install,
 * repair or uninstall mode from command-line flags, and then shows the main window. On exit it
 * releases and disposes the mutex.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using GalriRel.Installer.Services;
using GalriRel.Installer.UI;

namespace GalriRel.Installer;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;

    public static InstallerLaunchMode LaunchMode { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Asks to own the mutex at creation; createdNew is false when another copy already holds
        // this name.
        _singleInstanceMutex = new Mutex(true, @"Local\Cytador.GalriRel.Setup", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(InstallerLocalization.T("AlreadyRunning"), "GalriRel", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Flags match case-insensitively, "--uninstall" wins when both flags are given, and no
        // flag means Install.
        LaunchMode = e.Args.Any(arg => string.Equals(arg, "--uninstall", StringComparison.OrdinalIgnoreCase))
            ? InstallerLaunchMode.Uninstall
            : e.Args.Any(arg => string.Equals(arg, "--repair", StringComparison.OrdinalIgnoreCase))
                ? InstallerLaunchMode.Repair
                : InstallerLaunchMode.Install;

        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch
        {
            // The mutex is not owned when another instance was already running.
        }

        // Runs after the release attempt, whether or not that release threw.
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
