/*
 * On startup, a first download found outside an installation is copied to the default folder,
 * started from there, and this process exits. Otherwise a per-folder named mutex stops a second
 * launcher of the same installation, and the account flow runs: login, then a welcome choice for
 * new registrations, then the main window.
 */
using System.IO;
using System.Text;
using System.Windows;
using BelraRex.Core;
using BelraRex.Views;

namespace BelraRex;

public partial class App : Application
{
    private Mutex? singleInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            if (InstallerLocation.RelocateFreshDownload())
            {
                Shutdown();
                return;
            }
            // The mutex name comes from a hash of the upper-cased full base path, so copies
            // installed in different folders can run side by side while two runs of one folder
            // collide.
            var installHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(AppContext.BaseDirectory).ToUpperInvariant())));
            singleInstanceMutex = new Mutex(true, @"Local\SyrirenProjectLauncher-" + installHash, out var isNew);
            if (!isNew) { MessageBox.Show("El launcher de esta instalación ya está abierto.", "Syriren Project"); Shutdown(); return; }
            ShowAccountFlow();
        }
        catch (Exception exception) { MessageBox.Show(exception.Message, "Syriren Project", MessageBoxButton.OK, MessageBoxImage.Warning); Shutdown(1); }
    }

    public void ShowAccountFlow()
    {
        // With the default mode, closing the login dialog would end the app before the main window
        // opens. Closing on the main window is set only once it exists.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var apiUrl = LauncherSettings.Load(AppContext.BaseDirectory).AccountsApiUrl;
        var login = new AccountWindow(apiUrl);
        if (login.ShowDialog() != true || login.Session is null) { Shutdown(); return; }
        var goal = "home";
        if (login.Registered) { var welcome = new WelcomeWindow(); welcome.ShowDialog(); goal = welcome.Goal; }
        var main = new MainWindow();
        main.SetAccount(login.Session, goal);
        MainWindow = main; ShutdownMode = ShutdownMode.OnMainWindowClose; main.Show();
    }

    protected override void OnExit(ExitEventArgs e) { singleInstanceMutex?.Dispose(); base.OnExit(e); }
}
