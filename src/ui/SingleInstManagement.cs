using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualBasic.ApplicationServices;

namespace dalnenix.lc.ui
{
    class SingleInstManagement : Microsoft.VisualBasic.ApplicationServices.WindowsFormsApplicationBase
    {
        #region Members
        private static SingleInstManagement instance = null;
        public NorvaVio.App App { get; private set; }
        #endregion
        #region Properties
        public static String CurrentCulture
        {
            get
            {
                if (instance == null) return null;
                return instance.Culture.Name;
            }
            set
            {
                if (instance != null && !String.IsNullOrEmpty(value))
                {
                    instance.ChangeCulture(value);
                    instance.ChangeUICulture(value);
                }
            }
        }
        #endregion
        #region Constructor
        protected SingleInstManagement()
        {
            this.IsSingleInstance = true;
        }
        #endregion
        #region Entry
        [STAThread]
        public static void Main(string[] args)
        {
            int tier = RenderCapability.Tier >> 16;
            utils.LogManagement.ConfigureSetting(utils.LogManagement.FileName, utils.LogManagement.OutputLevel, utils.LogManagement.OutputField);
	    
            Microsoft.VisualBasic.ApplicationServices.AssemblyInfo info = new AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
            utils.LogManagement.Info("Start NorvaVio v" + info.Version + "...");
            utils.LogManagement.Debug("Enter..." + tier);
            try
            {
#if !DEBUG
                Dispatcher.CurrentDispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(CurrentDispatcher_UnhandledException);
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);
                AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                AppDomain.CurrentDomain.DomainUnload += new EventHandler(CurrentDomain_DomainUnload);
#endif
                instance = new SingleInstManagement();
                instance.Run(args);
            }
            catch (Exception err)
            {
                utils.LogManagement.Error("Startup the application failed, detail: " + utils.Utilities.ToFullString(err));
            }
        }
        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs)
        {
            this.App = new NorvaVio.App();
            this.App.InitializeComponent();
            try
            {
                this.App.Run();
            }
            catch (Exception err)
            {
                utils.LogManagement.Error("Startup application failed: " + utils.Utilities.ToFullString(err));
            }
            base.OnStartup(eventArgs);
            return false;
        }
        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs)
        {
            try
            {
                utils.LogManagement.Warning("The application is already running.");
                bool b_admin = utils.UserTokenInformation.IsAdmin();
                
                utils.LogManagement.Warning("SingleInstManagement: UserTokenInformation IsAdmin={0}. ",b_admin);
                if (!b_admin)
                {
                    utils.LogManagement.Error("SingleInstManagement: not admin, application exit");
                    MessageBox.Show(dalnenix.lc.utils.ResourceExchange.KeyToResource("mainwnd.info.lcresult.needadmin"), dalnenix.lc.utils.ResourceExchange.KeyToResource("mainwnd.title"), MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    Environment.Exit(0);
                }
 

                if (App.MainWindow == null)
                {
                    App.MainWindow = utils.WindowManagement.CreateOrOpen(typeof(MainWnd));
                }
                
                utils.DataManagement.VerifyMode = (eventArgs.CommandLine.Count != 0);
                if (!utils.DataManagement.VerifyMode && utils.WindowManagement.GetExistingWindow(typeof(WarningWnd)) == null)
                {
                    // Open license activator window
				    utils.WindowManagement.ShowAndActivateDialog(App.MainWindow);

                    utils.DataManagement.VerifyRetryCount = 5;
                    if (utils.DataManagement.VerifyRetryTimer != null)
                    {
                        utils.DataManagement.VerifyRetryTimer.Stop();
                        utils.DataManagement.VerifyRetryTimer.Close();
                        utils.DataManagement.VerifyRetryTimer = null;
                        utils.DataManagement.License_Verify();
                    }
                }
                
                // Managed by notify icon on tray!
			    _ = App.NotifyIcon;
            }
            catch (Exception err)
            {
                utils.LogManagement.Error("Duplicated instances occurred, " + utils.Utilities.ToFullString(err));
                Environment.Exit(0);
            }
            base.OnStartupNextInstance(eventArgs);
        }
        protected override void OnShutdown()
        {
            utils.LogManagement.Error("OnShutdown v{0} The application shuts down.", NorvaVio.App.Version);
            base.OnShutdown();
        }
        protected override bool OnUnhandledException(Microsoft.VisualBasic.ApplicationServices.UnhandledExceptionEventArgs args)
        {
            utils.LogManagement.Fatal("OnUnhandledException v{0}; ExitApplication:{1}; Exception:{2}", NorvaVio.App.Version, args.ExitApplication, utils.Utilities.ToFullString(args.Exception));
			return base.OnUnhandledException(args);
        }
    	#endregion
    	#region Event Handler for error
		protected static void CurrentDispatcher_UnhandledException(Object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			utils.LogManagement.Error("CurrentDispatcher_UnhandledException v{0} occurred;\n Sender:{1}; From Thread:{2};\n Detail:{3}", NorvaVio.App.Version, sender, (e!=null && e.Dispatcher!=null && e.Dispatcher.Thread!=null)?e.Dispatcher.Thread.ManagedThreadId:-1, ((e!=null)?utils.Utilities.ToFullString(e.Exception):null));
			e.Handled = true;
		}
		protected static void CurrentDomain_ProcessExit(Object sender, EventArgs args)
		{
			utils.LogManagement.Fatal("CurrentDomain_ProcessExit v{0}; Sender:{1}; Args:{2}", NorvaVio.App.Version, sender, args);
		}
		protected static void CurrentDomain_DomainUnload(Object sender, EventArgs args)
		{
			utils.LogManagement.Fatal("CurrentDomain_DomainUnload v{0}; Sender:{1}; Args:{2}", NorvaVio.App.Version, sender, args);
		}
		protected static void CurrentDomain_UnhandledException(Object sender, System.UnhandledExceptionEventArgs args)
		{
			utils.LogManagement.Fatal("CurrentDomain_UnhandledException v{0} is terminating {1}; Sender:{2}; ExceptionObject:{3}, Detail:{4}", NorvaVio.App.Version, (args!=null)?args.IsTerminating.ToString():null, sender, (args!=null)?args.ExceptionObject:null, args);
		}
		#endregion
	}
}
