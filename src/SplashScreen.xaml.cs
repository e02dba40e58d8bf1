/*
 * Shows the splash window for about one second via a DispatcherTimer, then replaces it with the
 * main window, or reports the error and shuts the application down if the main window cannot be
 * created.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace JalraTec
{
    public partial class SplashScreen : Window
    {
        DispatcherTimer timer = new DispatcherTimer();

        public SplashScreen()
        {
            InitializeComponent();

            timer.Tick  += new EventHandler(timer_SplashScreen);
            timer.Interval = new TimeSpan(0, 0, 1);
            timer.Start();
        }

        public void timer_SplashScreen(object sender, EventArgs e)
        {
            // Stopping first makes the swap run only once.
            timer.Stop();

            try
            {
                var mw = new MainWindow();
                // The main window is assigned and shown before this one closes, so an open window
                // remains throughout.
                Application.Current.MainWindow = mw;
                mw.Show();
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not start JalraTec.\n\n" + ex.Message,
                                "JalraTec",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }
    }
}
