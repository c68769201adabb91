using ObreVia.Core.API;
using ObreVia.Core.DocumentTasks;
using ObreVia.UI.Helpers;
using ObreVia.UI.ViewModels;
using ObreVia.UI.Views;
using H.NotifyIcon;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WinSession = ObreVia.UI.Helpers.WinSession;

namespace ObreVia.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shared by the tray handlers and every window shown, so the login state seen by
        /// Open_Click is the one the login window changed.
        /// </summary>
        internal ApiClient ApiClient { get; private set; } = new ApiClient();
        private const string MutexName = "ObreViaSingleInstance";

        private MainViewModel? _mainViewModel;
        private ISession? _session;
        private TaskbarIcon? _trayIcon;
        private MenuItem? _logOutMenuItem;

        protected override async void OnStartup(StartupEventArgs e)
        {
            BundleManager.BundleExtractBaseDirPath();

            // The named mutex is owned from creation; a second copy sees createdNew false and
            // quits before touching the tray or the server.
            _mutex = new Mutex(true, MutexName, out bool createdNew);

            if (!createdNew)
            {
                // Another instance is already running
                MessageBox.Show("ObreVia is already running.", "Application Already Running", MessageBoxButton.OK, MessageBoxImage.Information);
                // This copy does not own the mutex, so OnExit must not release it.
                _mutex.Dispose();
                _mutex = null;
                Current.Shutdown();
                return;
            }

            base.OnStartup(e);
            // With no window open while the app sits in the tray, closing the last window must not
            // end the process; only PerformExit or a failed start shuts down.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            /* Get the tray icon from resources */
            _trayIcon = (TaskbarIcon)FindResource("TrayIcon");

            // The tray entry is found by its Tag rather than position, so reordering the menu in
            // App.xaml keeps this lookup working as long as the Tag stays.
            _logOutMenuItem = _trayIcon.ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(mi => "logOutMenuItem".Equals(mi.Tag));

            /* Set up tray icon image & status */
            FillTrayIcon();

            /* Login event to activate the main window */
            ApiClient.LoginRequired += OnLoginRequired;

            /* Check credential for auto login */
            _session = WinSession.Load() ?? new WinSession();
            // The saved secret is handed over before the silent login so a stored two-factor
            // account can sign in with no code typed.
            ApiClient.TwoFASecret = _session.TFASecret;
            try
            {
                // A fresh or cleared session still goes through this call; any result other than
                // success falls back to the login window.
                var res = await ApiClient.LoginAsync(_session.UserName, _session.Password, null);
                if (res?.Success == true)
                {
                    UpdateTrayIcon(true);

                    /* Show the main window */
                    ShowMainWindow();
                }
                else
                {
                    ShowLoginWindow();
                }
            }
            catch (HttpRequestException ex)
            {
                MessageBox.Show("Server is not accessable. Please try later.");
                Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Something went wrong");
                Current.Shutdown();
            }

            // Runs even after a failed start has asked to shut down, since the awaited login does
            // not return early from this method.
            TasksManager.Init(appCancellationTokenSource.Token, 10);

            BundleManager.CleanupOldExtractedVersions();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A second copy has already disposed its mutex and set it to null, so only the first
            // instance, which owns it, releases it here; this relies on OnExit running on the
            // thread that created the mutex.
            _mutex?.ReleaseMutex();
            _mutex?.Dispose();
            base.OnExit(e);
        }

        private void FillTrayIcon()
        {
            if (_trayIcon == null)
                return;

            // A TaskbarIcon kept only as a resource is never shown by being in the visual tree,
            // so it is created here by hand, without Efficiency Mode, which would otherwise slow
            // the whole program once its windows open.
            _trayIcon.ForceCreate(false);
        }

        private void OnLoginRequired()
        {
            // LoginRequired may be raised off the UI thread, so window work is marshalled to the
            // dispatcher.
            Current.Dispatcher.Invoke(() =>
            {
                /* Close Main Window */
                foreach (Window window in Current.Windows)
                {
                    if (window is Views.MainWindow)
                    {
                        window.Close();
                        // Stops after the first match because closing a window changes
                        // Current.Windows during the loop.
                        break;
                    }
                }
                ShowLoginWindow();
            });
        }

        private void ShowMainWindow()
        {
            if (!ApiClient.IsAuthorized) // just to make sure we are login in
            {
                Debug.Assert(false);
                return;
            }

            UpdateTrayIcon(true);   // would be auto-called if repeat loging wasn't required but adding for safety
            // The view model is created once and reused, so reopening the main window after logout
            // keeps the same instance.
            _mainViewModel ??= new MainViewModel(ApiClient);

            var w = new MainWindow(_mainViewModel);

            w.Show();
            // Init runs after Show so the command receives a window that is already on screen.
            _mainViewModel.InitCommand.Execute(w);
        }

        private void ShowLoginWindow()
        {
            UpdateTrayIcon(false);
            // Prefills only the user name; the password is never passed back into the form.
            LoginWindow ws = new LoginWindow(ApiClient, _session.UserName);
            ws.LoginSucceeded += ShowMainWindow;
            ws.Show();
        }

        private void UpdateTrayIcon(bool isAuthenticated)
        {
            // Show or hide the "Log Out" item
            _logOutMenuItem.Visibility = isAuthenticated
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Choose which icon file to load
            string uri = isAuthenticated
                ? "Assets/MainIcon.ico"
                : "Assets/offline.ico";

            // Load and assign the icon
            _trayIcon.IconSource = new BitmapImage(new Uri(uri, UriKind.Relative));
        }

        private void ExitApp_Click(object sender, RoutedEventArgs e)
            => PerformExit();

        private void LogOut_Click(object sender, RoutedEventArgs e)
            => PerformLogOut();

        internal void PerformExit()
        {
            // Cancelling first lets background tasks started with this token stop before the
            // dispatcher shuts down.
            appCancellationTokenSource.Cancel();
            _trayIcon?.Dispose();
            Current.Shutdown();
        }

        internal void PerformLogOut()
        {
            ApiClient.LogOut();
            // The user name is kept so the next login window can prefill it.
            if (_session != null)
            {
                // Clear saved credentials
                _session.Password = string.Empty;
                _session.TFASecret = string.Empty;
                _session.Save();
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (ApiClient.IsAuthorized)
            {
                Current.Dispatcher.Invoke(() =>
                {
                    // Is already open? focus on it: create & focus on it.
                    foreach (Window window in Current.Windows)
                    {
                        if (window is Views.MainWindow)
                        {
                            window.Show();
                            return;
                        }
                    }
                    ShowMainWindow();
                });
            }
            else
            {
                Current.Dispatcher.Invoke(() =>
                {
                    // Is already open? focus on it: create & focus on it.
                    foreach (Window window in Current.Windows)
                    {
                        if (window is LoginWindow)
                        {
                            window.Show();
                            return;
                        }
                    }
                    ShowLoginWindow();
                });
            }
        }
        internal static CancellationTokenSource appCancellationTokenSource = new CancellationTokenSource();
        private static Mutex? _mutex = null;
    }
}
