/*
 * Dispatches on command-line arguments to headless modes that set an exit code and return before
 * any window exists. Otherwise it starts a single WPF instance per session, guarded by a named
 * mutex.
 */
using System;
using System.Threading;
using System.Windows;

namespace VMGuardLauncher
{
    public class App : Application
    {
        public void InitializeComponent()
        {
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // Match rules differ: some flags require an exact argument count, while others only
            // check the first argument and pass the rest through.
            if (args.Length == 1 && args[0] == "--vmguard-uninstall-cleanup")
            {
                Environment.ExitCode = Vm3UninstallCleanup.Run();
                return;
            }
            if (args.Length == 2 && args[0] == "--vmguard-session-cleanup")
            {
                Environment.ExitCode = Vm3SelectedSessionWatchdog.RunCleanupWatchdog(args[1]);
                return;
            }
            if (args.Length == 1 && args[0] == "--vmguard-install-prerequisites")
            {
                Environment.ExitCode = 0;
                return;
            }
            if (args.Length == 1 && args[0] == "--vmguard-steam-integrate")
            {
                Environment.ExitCode = VmSteamLaunchIntegration.Run(true);
                return;
            }
            // This flag, like the later ats-collision and background-autoprotect ones, returns
            // exit code 58 without doing any work.
            if (args.Length != 0 && args[0] == "--vmguard-elevated-presentation-link")
            {
                Environment.ExitCode = 58;
                return;
            }
            if (args.Length != 0 &&
                (args[0] == "--vmguard-steam-native" ||
                 args[0] == "--vmguard-steam-verify" ||
                 args[0] == "--vmguard-steam-prefetch" ||
                 args[0] == "--vmguard-steam-admin-mount"))
            {
                // The async work is waited on synchronously; GetResult rethrows the original
                // exception rather than an AggregateException.
                Environment.ExitCode = VmSteamNativeHeadless.RunAsync(args).GetAwaiter().GetResult();
                return;
            }
            if (args.Length != 0 && args[0] == "--vmguard-steam-ats-collision")
            {
                Environment.ExitCode = 58;
                return;
            }
            if (args.Length == 1 && args[0] == "--vmguard-background-autoprotect")
            {
                Environment.ExitCode = 58;
                return;
            }

            // The Local prefix scopes the name to the current session. A second launch finds the
            // mutex taken and exits quietly, and using keeps the mutex held until Run returns.
            using var mutex = new Mutex(true, "Local\\IxlalinVMGuardATSBackgroundV200", out var createdNew);
            if (!createdNew)
            {
                return;
            }
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
