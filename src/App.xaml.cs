/*
 * Logs unhandled exceptions to error.log in the data folder. Background-thread exceptions arrive
 * through the AppDomain event. UI-thread ones go through OnUnhandled, which also shows the message
 * and marks the exception handled so the app keeps running.
 */
using System.IO;
using System.Windows;

namespace HeroesGearSetter
{
    public partial class App : Application
    {
        public App()
        {
            // 백그라운드 스레드 예외도 로그로 남긴다.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => Log(e.ExceptionObject as Exception);
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log(e.Exception);
            MessageBox.Show(e.Exception.Message, "오류", MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        }

        private static void Log(Exception? ex)
        {
            if (ex == null) return;
            // Failures while logging are swallowed, so the exception handlers themselves do not
            // throw.
            try
            {
                Directory.CreateDirectory(DataStore.Dir);
                File.AppendAllText(Path.Combine(DataStore.Dir, "error.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
