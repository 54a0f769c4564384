/*
 * Runs startup. Proxy settings are loaded and proxy environment variables cleared, then the
 * license is checked. When the check does not allow a start, the activation dialog must return
 * true before the main window opens.
 */
using System.Windows;

namespace BrivoLio.Windows
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ProxySettings.EnsureLoaded();
            ProxySettings.ClearProxyEnvironment();
            base.OnStartup(e);
            // OnExplicitShutdown keeps the app running while the activation dialog closes and no
            // main window exists yet. The mode switches to OnLastWindowClose once MainWindow is
            // set.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            LicenseCheckResult status = LicenseService.EvaluateAtStartup();
            if (!status.AllowStart)
            {
                var activation = new ActivationWindow(status);
                bool? confirmed = activation.ShowDialog();
                if (confirmed != true)
                {
                    Shutdown();
                    return;
                }
            }

            var main = new MainWindow();
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            main.Show();
        }
    }
}
