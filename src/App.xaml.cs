/*
 * Starts the WPF application in one of two ways. With the write-user-cfg arguments it patches a
 * config file, writes the result to a file and exits without showing any window. Otherwise it
 * picks a profile, opens a log for that profile, checks the client id, and takes a named mutex so
 * the same profile cannot run twice. It then checks the saved license and shows the main window.
 * Unhandled exceptions go to the temp log and to a crash history file, and both writes share one
 * lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Linq;
using dorvonix.Services;

namespace dorvonix
{
    public partial class App : Application
    {
        /// <summary>
        /// This is the default until InitializeLog replaces it with a path for the chosen profile.
        /// </summary>
        private static string _logPath = Path.Combine(Path.GetTempPath(), "dorvonix.log");
        /// <summary>
        /// Log and WriteCrashReport both lock this, so lines from different threads don't
        /// interleave in the files.
        /// </summary>
        private static readonly object LogSync = new();
        /// <summary>
        /// Held from startup until OnExit, and null when multiple instances are allowed.
        /// </summary>
        private Mutex? _instanceMutex;

        public App()
        {
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // ExceptionObject is not always an Exception; in that case null is logged.
                var exception = e.ExceptionObject as Exception;
                Log("APPDOMAIN", exception);
                WriteCrashReport("APPDOMAIN", exception);
            };
        }

        private static string CrashHistoryPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "dorvonix", "crash-history.log");

        private static void WriteCrashReport(string source, Exception? exception)
        {
            // Every failure is swallowed, so reporting a crash can never throw from inside a
            // handler.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CrashHistoryPath)!);
                string entry =
                    $"=== {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] ==={Environment.NewLine}" +
                    $"{exception}{Environment.NewLine}{Environment.NewLine}";
                lock (LogSync)
                    File.AppendAllText(CrashHistoryPath, entry);
            }
            catch
            {
            }
        }

        private static void InitializeLog(string? profileName)
        {
            // For example, profile "B" gives dorvonix-B.log, and a null or blank profile keeps
            // dorvonix.log.
            string suffix = string.IsNullOrWhiteSpace(profileName)
                ? "dorvonix.log"
                : "dorvonix-" + profileName + ".log";
            _logPath = Path.Combine(Path.GetTempPath(), suffix);
            // WriteAllText truncates the file, so each launch starts a fresh log.
            try { File.WriteAllText(_logPath, $"start {DateTime.Now:O}\n"); }
            catch { }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The arguments are --write-user-cfg, config path, port, result file. The branch
            // returns before the profile, log, mutex and license steps run.
            if (e.Args.Length >= 4
                && e.Args[0].Equals("--write-user-cfg", StringComparison.OrdinalIgnoreCase))
            {
                // A port that is not a number, such as "abc", falls back to 50051.
                if (!int.TryParse(e.Args[2], out int port))
                    port = 50051;
                try
                {
                    Services.GameSetupService.PatchConfig(e.Args[1], port, out string name);
                    File.WriteAllText(e.Args[3], "OK " + name);
                    Shutdown(0);
                }
                catch (Exception ex)
                {
                    // The caller reads "OK name" or "ERROR message" from the result file along
                    // with exit code 0 or 1.
                    try { File.WriteAllText(e.Args[3], "ERROR " + ex.Message); } catch { }
                    Shutdown(1);
                }
                return;
            }
            string? profileArg = GetArgValue(e.Args, "--profile");
            if (profileArg != null)
            {
                // The profile is set before InitializeLog because the log file name depends on
                // AppPaths.ProfileName.
                if (!AppPaths.UseProfile(profileArg, out string profileError))
                {
                    MessageBox.Show(profileError, "DORNETIA profile");
                    Shutdown(2);
                    return;
                }
            }
            else
            {
                AppPaths.UseDefault();
            }

            InitializeLog(AppPaths.ProfileName);
            Guid? instanceId = null;
            string? instanceIdArg = GetArgValue(e.Args, "--client-id");
            if (!string.IsNullOrWhiteSpace(instanceIdArg))
            {
                // Guid.Empty is rejected as well as text that cannot be parsed.
                if (!Guid.TryParse(instanceIdArg, out var parsedInstanceId) || parsedInstanceId == Guid.Empty)
                {
                    MessageBox.Show("Invalid --client-id value. Use a Guid.", "DORNETIA profile");
                    Shutdown(2);
                    return;
                }
                instanceId = parsedInstanceId;
            }
            PlatoonCommsViewModel.ConfigureInstance(AppPaths.ProfileName, instanceId);
            bool allowMultiple = e.Args.Any(argument => argument.Equals("--allow-multiple", StringComparison.OrdinalIgnoreCase));
            if (!allowMultiple)
            {
                // The name is upper-cased, so "b" and "B" share one mutex, and no profile maps to
                // DEFAULT.
                string mutexName = "Local\\SelreBex_" + (AppPaths.ProfileName ?? "default").ToUpperInvariant();
                try
                {
                    _instanceMutex = new Mutex(true, mutexName, out bool created);
                    if (!created)
                    {
                        _instanceMutex.Dispose();
                        _instanceMutex = null;
                        MessageBox.Show(
                            "This DORNETIA profile is already running.\n\nUse a different profile, for example:\nSelreBex.exe --profile B",
                            "DORNETIA // TACTICAL LINK");
                        Shutdown(2);
                        return;
                    }
                }
                catch (Exception exception)
                {
                    Log("INSTANCE MUTEX", exception);
                }
            }
            // Explicit shutdown keeps the app alive when the license dialog closes, because no
            // main window exists yet.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Running on the thread pool and blocking avoids a deadlock on the UI synchronization
            // context.
            LicenseCheckResult license = Task.Run(BetaLicenseService.VerifySavedAsync).GetAwaiter().GetResult();
            if (!license.Allowed)
            {
                var dialog = new LicenseWindow(license.Message, BetaLicenseService.LoadSavedKey());
                if (dialog.ShowDialog() != true)
                {
                    Shutdown(0);
                    return;
                }
            }

            var window = new MainWindow();
            MainWindow = window;
            // From here on, closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // ReleaseMutex throws if this thread does not own the mutex, which is why the call
                // is guarded.
                _instanceMutex?.ReleaseMutex();
            }
            catch
            {
            }
            _instanceMutex?.Dispose();
            _instanceMutex = null;
            base.OnExit(e);
        }
        /// <summary>
        /// Accepts "--profile B" or "--profile=B", ignoring case, and the first match wins. A
        /// trailing flag with no value returns "", and a missing flag returns null.
        /// </summary>
        private static string? GetArgValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return i + 1 < args.Length ? args[i + 1] : "";
                if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return a.Substring(name.Length + 1);
            }
            return null;
        }
        public static void Log(string tag, Exception? exception = null)
        {
            try
            {
                lock (LogSync)
                    File.AppendAllText(_logPath, $"{DateTime.Now:HH:mm:ss.fff} {tag} {exception}\n");
            }
            catch
            {
            }
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log("DISPATCHER", e.Exception);
            WriteCrashReport("DISPATCHER", e.Exception);
            MessageBox.Show(
                $"{e.Exception}{Environment.NewLine}{Environment.NewLine}Saved to: {CrashHistoryPath}",
                "SelreBex error");
            // Marking the exception handled keeps the app running after the error box is shown.
            e.Handled = true;
        }
    }
}
