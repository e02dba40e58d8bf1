/*
 * Installs three process-wide exception handlers at startup. Exceptions on the UI dispatcher are
 * shown to the user and marked handled so the window stays open. Fatal AppDomain exceptions and
 * unobserved task exceptions are appended to a log file under the local application data folder.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace JalraTec
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are registered before base.OnStartup, so they already cover any Startup
            // event handlers it raises.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            base.OnStartup(e);
        }

        private static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("The launcher hit an unexpected problem, but it will try to stay open.\n\n" + e.Exception.Message, "JalraTec", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled stops WPF from shutting the application down after the
            // message box closes.
            e.Handled = true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // This event cannot keep the process alive, so the handler only records the failure.
            // ExceptionObject need not be an Exception, which is why there is fallback text.
            Exception exception = e.ExceptionObject as Exception;
            LogUnhandledException(exception == null ? "Unknown fatal exception" : exception.ToString());
        }

        private static void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogUnhandledException(e.Exception.ToString());
            // SetObserved keeps the runtime from escalating the faulted task as unhandled.
            e.SetObserved();
        }

        private static void LogUnhandledException(string message)
        {
            // Every failure is swallowed because this runs inside exception handlers, where a
            // second exception would hide the first. Each line starts with a round-trip UTC
            // timestamp.
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string logDir = Path.Combine(appData, "JalraTec", "Logs");
                Directory.CreateDirectory(logDir);
                File.AppendAllText(Path.Combine(logDir, "launcher-errors.log"), DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
