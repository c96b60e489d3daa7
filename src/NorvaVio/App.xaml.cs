/*
 * Logs the application's and a system DLL's versions, sets up DataManagement and the culture
 * resources, and reads an optional "-verify" first argument. Outside verify mode it requires admin
 * rights, or else shows a message and exits. It then creates the notify icon and main window,
 * showing the main window only outside verify mode. On exit DataManagement is uninitialized, and
 * any unhandled dispatcher exception is logged before the process is ended.
 */
using System;
using System.IO;
using System.Windows;
using dalnenix.lc.utils;
using dalnenix.lc.ui;
using System.Diagnostics;

namespace NorvaVio
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string Version { get; protected set; }
        public static string Culture { get; set; }
        public const string GUID = "1643AA6E-810F-4C25-936B-55745E5C2B13";
        public NotifyIcon NotifyIcon { get; set; }
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Microsoft.VisualBasic.ApplicationServices.AssemblyInfo assInfo = new Microsoft.VisualBasic.ApplicationServices.AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
            Version = assInfo.Version.ToString();
            LogManagement.Fatal(AppDomain.CurrentDomain.FriendlyName + " v" + Version);
            // If the DLL's version info can't be read, the failure is logged and startup goes on.
            try
            {
                string filePath = Path.Combine(Environment.SystemDirectory, "IESLCRT.dll");
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                LogManagement.Fatal("IESLCRT.dll v" + versionInfo.FileVersion);
            }
            catch (Exception exp)
            {
                LogManagement.Error("get IESLCRT.dll version failed, " + Utilities.ToFullString(exp));
            }

			// Only the first command-line argument is looked at; it stays empty when none is
			// given.
			string param = "";
			if ( e.Args.Length > 0 )
			{
                param = e.Args[0];
			}

            DataManagement.Initialize();

            Culture = ResourceExchange.CurrentCulture;
            // hack
            ResourceExchange.CurrentCulture = Culture;
            // The culture's resources are loaded before any text lookup, so the admin message
            // below is shown in the current language.
            ResourceExchange.UpdateCultureResource(Culture);

            // The match ignores case, so "-VERIFY" works too; any other argument is ignored.
            if ( param.ToLower().CompareTo("-verify") == 0)
            {
                DataManagement.VerifyMode = true;
            }

            bool isRunAsAdmin = UserTokenInformation.IsAdmin();
            LogManagement.Warning("Application: UserTokenInformation IsAdmin={0}. ", isRunAsAdmin);
            // A normal launch without admin rights ends here with exit code 0, before any window
            // is created.
            if (!DataManagement.VerifyMode && !isRunAsAdmin)
            {
                LogManagement.Error("Application: not VerifyMode and not admin, application exit");
                System.Windows.MessageBox.Show(ResourceExchange.KeyToResource("mainwnd.info.lcresult.needadmin"), ResourceExchange.KeyToResource("mainwnd.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                Environment.Exit(0);
            }

            // Both windows are created even in verify mode; only showing the main window depends
            // on it.
            NotifyIcon = WindowManagement.CreateOrOpen(typeof(NotifyIcon)) as NotifyIcon;
            MainWindow = WindowManagement.CreateOrOpen(typeof(MainWnd));
            if (!DataManagement.VerifyMode)
            {
                WindowManagement.ShowAndActivateDialog(MainWindow);
            }
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            DataManagement.Uninitialize();
        }

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The thread id falls back to -1 and the detail to null when the event data or
            // dispatcher thread is missing.
            LogManagement.Fatal("The application v{0} will exit forcibly;\n Sender:{1}; From Thread:{2};\n Detail:{3}", Version, sender, e != null && e.Dispatcher != null && e.Dispatcher.Thread != null ? e.Dispatcher.Thread.ManagedThreadId : -1, e != null ? Utilities.ToFullString(e.Exception) : null);
            // Marking the exception handled stops WPF's default crash handling; the process is
            // then ended with exit code 0.
            e.Handled = true;
            Environment.Exit(0);
        }
    }
}
