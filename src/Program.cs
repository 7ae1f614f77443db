/*
 * Runs a WPF installer window as one instance per session, using a named mutex to refuse a second
 * launch and reporting startup errors in a message box.
 */
using System;
using System.Threading;
using System.Windows;

namespace ParaCubeInstaller
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            using (Mutex mutex = new Mutex(false, @"Local\ParaCube.Cloud.Setup.Frontend"))
            {
                bool acquired;
                try
                {
                    // A zero timeout polls without blocking, and false means another process
                    // already owns the mutex.
                    acquired = mutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still granted to this thread, so it counts as owned.
                    acquired = true;
                }
                if (!acquired)
                {
                    MessageBox.Show("参数魔方云平台安装程序已在运行。", "参数魔方云平台");
                    return;
                }
                try
                {
                    Application app = new Application();
                    app.Run(new InstallerWindow());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "安装程序无法启动", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // This point is reached only after acquiring, because the non-acquired case
                    // returns earlier.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
