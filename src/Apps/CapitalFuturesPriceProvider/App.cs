/*
 * Runs a tray-resident price provider: startup parses the arguments, claims a global named mutex
 * so only one instance runs, and registers the provider identity unless diagnostic mode is on. It
 * then creates the main window, queues its background services on the dispatcher, and adds a tray
 * icon whose menu shows the window, opens the log folder or exits. The app ends only through an
 * explicit Shutdown, and OnExit removes the icon and releases the mutex.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace CapitalFutures.PriceProvider;

public partial class App : Application
{
    private const string MutexName = "Global\\Ralrevel.PriceProvider.CapitalFutures.v1";

    private NotifyIcon? _notifyIcon;
    private MainWindow? _mainWindow;
    private Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        var runtimeOptions = CapitalFuturesRuntimeOptions.Parse(e.Args);
        // Requesting initial ownership means isNew is false when another process already created
        // the mutex, so this instance quits with exit code 2.
        _mutex = new Mutex(true, MutexName, out var isNew);
        if (!isNew)
        {
            Shutdown(2);
            return;
        }

        if (!runtimeOptions.DiagnosticMode)
        {
            ProviderIdentityRegistration.TryRegister();
        }

        // Closing or hiding the window does not end the process; only Shutdown calls do.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        base.OnStartup(e);

        _mainWindow = new MainWindow(runtimeOptions.SettingsPath, runtimeOptions.DiagnosticMode);
        // Background priority defers the services until the queued startup work, including the
        // tray icon below, has run.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            new Action(_mainWindow.StartBackgroundServices));
        _notifyIcon = new NotifyIcon
        {
            Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "PriceProvider.ico")),
            Text = "MPP(群益期貨)",
            Visible = true,
            ContextMenuStrip = BuildTrayMenu()
        };
        _notifyIcon.DoubleClick += (_, _) => ShowMainWindow();

        if (CapitalFuturesStartupMode.ShouldShowMainWindow(e.Args))
        {
            ShowMainWindow();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        if (_mutex is not null)
        {
            // ReleaseMutex throws ApplicationException when this thread does not own the mutex,
            // such as after the Shutdown(2) path, and exit continues anyway.
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }
            _mutex.Dispose();
        }
        _mutex = null;
        base.OnExit(e);
    }

    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("顯示狀態", null, (_, _) => ShowMainWindow());
        menu.Items.Add("開啟 Log 資料夾", null, (_, _) => OpenLogFolder());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("結束", null, (_, _) => ExitApplication());
        return menu;
    }

    private void ShowMainWindow()
    {
        if (_mainWindow is null)
        {
            return;
        }

        _mainWindow.Show();
        _mainWindow.WindowState = System.Windows.WindowState.Normal;
        _mainWindow.Activate();
    }

    private static void OpenLogFolder()
    {
        var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        // This is a no-op if the folder exists, and it ensures the shell has a folder to open
        // before any log is written.
        Directory.CreateDirectory(folder);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = folder,
            UseShellExecute = true
        });
    }

    private void ExitApplication()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
        }
        if (_mainWindow is not null)
        {
            _mainWindow.AllowClose = true;
            _mainWindow.Close();
            // Clearing the field turns later ShowMainWindow calls into no-ops.
            _mainWindow = null;
        }

        Shutdown();
    }
}
