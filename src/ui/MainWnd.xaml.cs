/*
 * Runs the main license-management window. Its three tabs show the installed license features, run
 * activation, and hold advanced actions such as backup, restore, deactivation, proxy settings and
 * the language choice. Clicks start work through DataManagement, which reports back by raising
 * LicenseManagementEvent. Information_Updated picks a handler from the action type carried as the
 * sender and queues it on the window's dispatcher. The handlers read the shared DataManagement
 * status fields (ActivateStatus, ActivationResult, LicenseStatus, LicenseKeyStatus) and redraw
 * through the Update*Elements methods. In verify mode the window closes itself or opens a warning
 * window depending on the result, and retries with one-shot timers when there is no internet.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using dalnenix.lc.utils;
using dalnenix.lc.ui.control;
using System.IO;
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Timers;
namespace dalnenix.lc.ui
{
    public partial class MainWnd : BasicWindow
    {
        /// <summary>
        /// Guards cultureRefreshing and cultureSwitched. Together the two flags stop the language
        /// combo box from treating its own rebuild as a user choice.
        /// </summary>
        private Object cultureLock = new Object();
        public bool verify;
        /// <summary>
        /// True only while UpdateCultureElements rebuilds the combo box. Selection changes raised
        /// during that rebuild are ignored.
        /// </summary>
        private bool cultureRefreshing = false;
        /// <summary>
        /// Set by the first language pick after a rebuild. While it is set, further picks are not
        /// recorded. The next time the Advanced tab is selected, the flag is cleared instead of
        /// rebuilding the list, so the pending choice stays visible.
        /// </summary>
        private bool cultureSwitched = false;

        /// <summary>
        /// SwitchTab maps these values to tabItemLI, tabItemAct and tabItemAdv respectively.
        /// </summary>
        public enum TabIndex
        {
            LicenseInformation,//0
            LicenseActivation, //1
            Advanced           //2
        }

        public MainWnd()
        {
            // The link texts are filled only after InitializeComponent, because the named XAML
            // elements do not exist before it runs.
            InitializeComponent();
            OnRefreshHyperlink();
        }

        /// <summary>
        /// Rebuilds every link label from the current culture's resources. Each Inlines collection
        /// is cleared first, so calling this again after a language switch replaces the text rather
        /// than appending to it.
        /// </summary>
        public void OnRefreshHyperlink()
        {
            hyperlinkBackupLicense.Inlines.Clear();
            hyperlinkBackupLicense.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.fieldkey.backuplic")));
            hyperlinkRestoreLicense.Inlines.Clear();
            hyperlinkRestoreLicense.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.fieldkey.restorelic")));
            hyperlinkProxyProcess.Inlines.Clear();
            hyperlinkProxyProcess.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.fieldkey.proxyprocess")));
            hyperlinkDeactivate.Inlines.Clear();
            hyperlinkDeactivate.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.fieldkey.deactivate")));
            hyperlinkViewLog.Inlines.Clear();
            hyperlinkViewLog.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.fieldkey.viewlog")));
            paragraphOfflineProcess.Inlines.Clear();
            paragraphOfflineProcess.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.paragraph.beforehyperlink")));
            paragraphOfflineProcess.Inlines.Add(new Run(" "));
            hyperlinkOfflineProcess.Inlines.Clear();
            hyperlinkOfflineProcess.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.paragraph.hyperlink")));
            // The hyperlink is added back after the paragraph was cleared, so the paragraph reads:
            // leading text, a space, the link, then the trailing text.
            paragraphOfflineProcess.Inlines.Add(hyperlinkOfflineProcess);
            // A space goes between the link and the trailing text only when that text is longer
            // than one character. An empty or single-character suffix, such as a full stop,
            // follows the link directly.
            if (ResourceExchange.KeyToResource("mainwnd.paragraph.afterhyperlink").Length > 1)
            {
                paragraphOfflineProcess.Inlines.Add(new Run(" "));
            }
            paragraphOfflineProcess.Inlines.Add(new Run(ResourceExchange.KeyToResource("mainwnd.paragraph.afterhyperlink")));
        }

        /// <summary>
        /// Redraws the links and the information and activation tabs from the current
        /// DataManagement state, using the new culture's resources. The refresh handlers ignore
        /// their parameter, so null is passed.
        /// </summary>
        public override void SwitchLanguage()
        {
            OnRefreshHyperlink();
            OnRefreshLicenseInfo(null);
            OnRefreshLicenseAct(null);
            OnRefreshSettings(null);
        }

        /// <summary>
        /// Sets IsSelected only when the target tab is not already selected. Selecting tabItemLI
        /// raises TabControl1_SelectionChanged, which reloads the license file unless an activation
        /// is running.
        /// </summary>
        public void SwitchTab(TabIndex tabIndex)
        {
            switch (tabIndex)
            {
                case TabIndex.LicenseInformation:
                    {
                        if (tabItemLI.IsSelected == false)
                            tabItemLI.IsSelected = true;
                        break;
                    }
                case TabIndex.LicenseActivation:
                    {
                        if (tabItemAct.IsSelected == false)
                            tabItemAct.IsSelected = true;
                        break;
                    }
                case TabIndex.Advanced:
                    {
                        if (tabItemAdv.IsSelected == false)
                            tabItemAdv.IsSelected = true;
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Subscribes to DataManagement notifications before any license work starts, so the result
        /// of the first start-up or verify call reaches Information_Updated. VerifyMode chooses
        /// between License_StartUp and License_Verify.
        /// </summary>
        private void Window_Initialized(object sender, EventArgs e)
        {
            // The event belongs to the DataManagement type, not to an instance, so Window_Closed
            // must unsubscribe. Otherwise the closed window would keep receiving notifications.
            DataManagement.LicenseManagementEvent += Information_Updated;
            activationKeyControl.ValidationKeyChanged += activationKeyControl_ValidationKeyChanged;
            UpdateActivationElements();
            UpdateAdvancedElements();
            if (DataManagement.VerifyMode)
            {
                DataManagement.License_StartUp();
            }
            else
            {
                DataManagement.License_Verify();
            }
        }

        /// <summary>
        /// Enables Activate only while the key control reports a valid key.
        /// UpdateActivationElements recomputes this enabled state whenever it redraws the tab.
        /// </summary>
        private void activationKeyControl_ValidationKeyChanged(object sender, bool isValid)
        {
            buttonActivate.IsEnabled = isValid;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            DataManagement.LicenseManagementEvent -= Information_Updated;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is never cancelled here.
            e.Cancel = false;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
        }

        private void HyperlinkReactivate_Click(object sender, RoutedEventArgs e)
        {
			// Every license action below runs only when IsManagingLicense is false, so a click
			// made while another operation is running does nothing.
			if (false == DataManagement.IsManagingLicense)
			{
            ConfirmDialog accessRequestedDlg = new ConfirmDialog();
            accessRequestedDlg.Owner = this;
			// The same ConfirmDialog serves both reactivation and deactivation; this flag selects
			// the reactivation mode. License_Reactivation runs only if the dialog returns true.
			accessRequestedDlg.Reactivate = true;
            if (accessRequestedDlg.ShowDialog() == true)
            {
                DataManagement.License_Reactivation();
            }
			}
        }

        private void HyperlinkDeactivate_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				ConfirmDialog accessRequestedDlg = new ConfirmDialog();
				accessRequestedDlg.Owner = this;
				// In non-reactivation mode, a confirmed dialog is followed by a fresh verify and a
				// switch to the information tab, so the new license state is shown.
				accessRequestedDlg.Reactivate = false;
				if (accessRequestedDlg.ShowDialog() == true)
				{
					DataManagement.License_Verify();
					SwitchTab(TabIndex.LicenseInformation);
				}
			}
        }

        private void HyperlinkProxyProcess_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				ProxyProcDialog proxyConfigDlg = new ProxyProcDialog();
				proxyConfigDlg.Owner = this;
				proxyConfigDlg.ShowDialog();
			}
        }

        private void HyperlinkBackupLicense_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
				saveFileDialog.Filter = "All files (*.*)|*.*|All files (*.*)|*.*";
				// FilterIndex is one-based, so 2 selects the second description/pattern pair in
				// Filter.
				saveFileDialog.FilterIndex = 2 ;
				saveFileDialog.RestoreDirectory = true ;

				if(saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					ImportResDialog resRequestedDlg = new ImportResDialog();
					resRequestedDlg.Owner = this;
					resRequestedDlg.DialogType = ImportResDialog.eDialogType.BackupLicenseDlg;
					// ImportResDialog receives the chosen path as DstFilePath in backup mode. Its
					// dialog result is not used afterwards.
					resRequestedDlg.DstFilePath = saveFileDialog.FileName;
					resRequestedDlg.ShowDialog();
				}
			}
        }

        private void HyperlinkRestoreLicense_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
				openFileDialog.Filter = "All files (*.*)|*.*|All files (*.*)|*.*";
				openFileDialog.FilterIndex = 2 ;
				openFileDialog.RestoreDirectory = true ;

				if(openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					ImportResDialog resRequestedDlg = new ImportResDialog();
					resRequestedDlg.Owner = this;
					resRequestedDlg.DialogType = ImportResDialog.eDialogType.RestoreLicenseDlg;
					resRequestedDlg.DstFilePath = openFileDialog.FileName;
					// Unlike backup, a successful restore reloads the license view through
					// License_ViewFile, so the information tab reflects the restored file.
					if (resRequestedDlg.ShowDialog() == true)
					{
						DataManagement.License_ViewFile();
					}
				}
			}
        }

        private void HyperlinkOfflineProcess_Click(object sender, RoutedEventArgs e)
        {
            HelpViewer helpViewer = WindowManagement.CreateOrOpen(typeof(HelpViewer), true) as HelpViewer;
            helpViewer.Navigate();
        }

        private void HyperlinkViewLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The log path is taken as the folder of Utilities.ConfFile: everything up to and
                // including the last backslash is kept and LogManagement.FileName is appended. For
                // example, C:\app\x.conf with FileName x.log gives C:\app\x.log. With no
                // backslash, LastIndexOf returns -1, Substring(0, 0) is empty, and the bare file
                // name is used.
                string logPath = Utilities.ConfFile.Substring(0, Utilities.ConfFile.LastIndexOf('\\') + 1) + LogManagement.FileName;
                ProcessStartInfo startInfo = new ProcessStartInfo("notepad.exe", logPath);
                Process.Start(startInfo);
            }
            catch (System.Exception exc)
            {
                // A failure to start notepad is only logged; the user sees no message.
                LogManagement.Error("Exception about ViewLog clicked. " + Utilities.ToFullString(exc));
            }
        }

        private void ButtonActivate_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				// The button is disabled before work starts, so a second click cannot begin a
				// parallel activation.
				buttonActivate.IsEnabled = false;
				string activationKey = "";
				// With a key, the text is checked by validate_activecode and the method stops if
				// the check fails. Without a key, an empty string is passed to License_Activation.
				if (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.With)
				{
					activationKey = activationKeyControl.getActivationKey();

					if (!KeyManagement.validate_activecode(activationKey))
					{
						return;
					}
				}
				DataManagement.License_Activation(activationKey);
			}
        }

        private void ButtonImportResponse_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
				openFileDialog.Filter = "All files (*.*)|*.*";
				openFileDialog.FilterIndex = 1 ;
				openFileDialog.RestoreDirectory = true ;

				// Returns early when the dialog is cancelled or when the chosen file no longer
				// exists on disk.
				if ((openFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) || (!File.Exists(openFileDialog.FileName)))
				{
					return ;
				}

				ImportResDialog resRequestedDlg = new ImportResDialog();
				resRequestedDlg.Owner = this;
				resRequestedDlg.DialogType = ImportResDialog.eDialogType.ImportResponseDlg;
				resRequestedDlg.DstFilePath = openFileDialog.FileName;
				// A true dialog result is followed by a fresh verify and a switch to the
				// information tab.
				if (resRequestedDlg.ShowDialog() == true)
				{
					DataManagement.License_Verify();
					SwitchTab(TabIndex.LicenseInformation);
				}
			}
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
			// Only an Activated status is reset to None. Verify and the tab switch follow only a
			// successful activation result.
			if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
            {
                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
                if (DataManagement.ActivationResult == LCResult.LCERR_SUCCESSFUL)
                {
                    DataManagement.License_Verify();
                    SwitchTab(TabIndex.LicenseInformation);
                }
            }
            // Clearing the key and redrawing returns the activation tab to the key-entry grid once
            // the status is None.
            activationKeyControl.clearTextBoxKey();
            UpdateActivationElements();
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
			// Drops an Activated result back to None without verifying. Retry and Cancel are shown
			// only for LCERR_NO_INTERNET.
			if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
            {
                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
            }
            UpdateActivationElements();
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            // Resets the status, then repeats the last action. For Activate it raises Click on
            // buttonActivate, so the same guard and key validation run again. For Reactivate it
            // calls License_Reactivation directly, without the confirmation dialog. Any other
            // action type only gets the status reset.
            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
            if (DataManagement.ActionType == DataManagement.eActionType.Activate)
            {
                buttonActivate.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            else if (DataManagement.ActionType == DataManagement.eActionType.Reactivate)
            {
                DataManagement.License_Reactivation();
            }
        }

        private void ButtonApply_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem comboBoxItem = comboBoxLanguage.SelectedItem as ComboBoxItem;
            // UpdateCultureElements stores the culture code in each item's DataContext. That code
            // becomes the current culture, the resources are reloaded, WindowManagement switches
            // language, and the combo box is rebuilt so its labels use the new language.
            ResourceExchange.CurrentCulture = comboBoxItem.DataContext as String;
            ResourceExchange.UpdateCultureResource(ResourceExchange.CurrentCulture);
            WindowManagement.SwitchLanguage();
            UpdateCultureElements();
        }

        private void ButtonExportRequest_Click(object sender, RoutedEventArgs e)
        {
			if (false == DataManagement.IsManagingLicense)
			{
				// Two ReqKeyDialog instances are used. The first collects the activation key. The
				// second is built with that key and the chosen .bin path once the save dialog
				// returns OK.
				ReqKeyDialog verifyKeyDlg = new ReqKeyDialog();
				verifyKeyDlg.Owner = this;
				if (verifyKeyDlg.ShowDialog() == true)
				{
					String activationKey = verifyKeyDlg.ActivationKey;

					System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog();
					saveFileDialog.FileName = "ActivationRequest.bin";
					saveFileDialog.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
					saveFileDialog.FilterIndex = 1 ;
					saveFileDialog.RestoreDirectory = true ;
					System.Windows.Forms.DialogResult result = saveFileDialog.ShowDialog();
					if (result == System.Windows.Forms.DialogResult.OK)
					{
						ReqKeyDialog verifyResKeyDlg = new ReqKeyDialog(activationKey, saveFileDialog.FileName);
						verifyResKeyDlg.Owner = this;
						verifyResKeyDlg.ShowDialog();
					}
				}
			}
        }

        private void ButtonHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpViewer helpViewer = WindowManagement.CreateOrOpen(typeof(HelpViewer), true) as HelpViewer;
            helpViewer.Navigate();
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            WindowManagement.CreateOrOpen(typeof(About), true);
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread because no SynchronizingObject is set. The timer is
        /// stopped, closed and nulled before verifying again, so the null check in
        /// OnLicenseVerified allows a new timer for the next retry.
        /// </summary>
        public static void VerifyRetryTimerEvent(Object source, ElapsedEventArgs e)
        {
            DataManagement.VerifyRetryTimer.Stop();
            DataManagement.VerifyRetryTimer.Close();
            DataManagement.VerifyRetryTimer = null;
            DataManagement.License_Verify();
        }

        /// <summary>
        /// Start-up counterpart of VerifyRetryTimerEvent. Nulling StartupRetryTimer lets
        /// OnStartUped schedule another retry if this attempt also finds no internet.
        /// </summary>
        public static void StartupRetryTimerEvent(Object source, ElapsedEventArgs e)
        {
            DataManagement.StartupRetryTimer.Stop();
            DataManagement.StartupRetryTimer.Close();
            DataManagement.StartupRetryTimer = null;
            DataManagement.License_StartUp();
        }

        /// <summary>
        /// Runs on the UI thread after a StartUp notification whose status is Activated.
        /// </summary>
        private void OnStartUped(object param)
        {
            // A library that failed to load is fatal: a message is shown and the process exits
            // with code 0.
            if (DataManagement.ActivationResult == LCResult.LCERR_DLL_NOT_LOADED)
            {
                MessageBox.Show(this, ResourceExchange.KeyToResource("mainwnd.info.lcresult.dllnotloaded"));
                System.Environment.Exit(0);
            }

            if (DataManagement.VerifyMode)
            {
                UserTokenInformation.IsAdmin();
                switch (DataManagement.ActivationResult)
                {
                    case LCResult.LCERR_SUCCESSFUL:
                        {
                            // A successful start-up warns only when the license is about to
                            // expire, fewer than 10 days remain, and the warning is not switched
                            // off for this result. With 9 days left the warning window opens; with
                            // 10 days the window closes.
                            if (DataManagement.LicenseStatus == DataManagement.eLicenseStatus.AboutToExpired &&
                                DataManagement.DaysToExpire < 10 && !AgentConfigEditor.GetInstance().getNotShowWarningConfig(DataManagement.ActivationResult))
                            {
                                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
                                WindowManagement.CreateOrOpen(typeof(WarningWnd), true);
                            }
                            else
                            {
                                Close();
                            }
                        }
                        break;

                    case LCResult.LCERR_NO_INTERNET:
                        {
                            // The count is pre-incremented. Starting from 0 with VerifyRetryMax of
                            // 3, failures one and two schedule a retry and failure three closes
                            // the window. The null check keeps at most one timer pending.
                            if (++DataManagement.VerifyRetryCount >= DataManagement.VerifyRetryMax)
                            {
                                Close();
                            }
                            else if (DataManagement.StartupRetryTimer == null)
                            {
                                // VerifyRetryInterval is multiplied by 1000 because Timer takes
                                // milliseconds; an interval of 30 gives 30000.
                                DataManagement.StartupRetryTimer = new Timer(1000 * DataManagement.VerifyRetryInterval);
                                DataManagement.StartupRetryTimer.Elapsed += StartupRetryTimerEvent;
                                // AutoReset false makes the timer fire once;
                                // StartupRetryTimerEvent then disposes it and retries.
                                DataManagement.StartupRetryTimer.AutoReset = false;
                                DataManagement.StartupRetryTimer.Start();
                            }
                        }
                        break;

                    case LCResult.LCERR_CLOCK_WINDBACK:
                    case LCResult.LCERR_NEED_ACTIVATION_KEY:
                    case LCResult.LCERR_EXPIRED_LICENSE:
                        {
                            // Each of these results opens WarningWnd unless the user switched the
                            // warning off for that specific result code.
                            if (AgentConfigEditor.GetInstance().getNotShowWarningConfig(DataManagement.ActivationResult))
                            {
                                Close();
                            }
                            else
                            {
                                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
                                WindowManagement.CreateOrOpen(typeof(WarningWnd), true);
                            }
                        }
                        break;

                    default:
                        {
                            Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Handles a finished verify in one of two modes. In verify mode it decides whether to
        /// close or warn. Otherwise it only sets the text of textBlockNoLicense.
        /// </summary>
        private void OnLicenseVerified(object param)
        {
            if (DataManagement.ActivationResult == LCResult.LCERR_DLL_NOT_LOADED)
            {
                MessageBox.Show(this, ResourceExchange.KeyToResource("mainwnd.info.lcresult.dllnotloaded"));
                System.Environment.Exit(0);
            }

            if (DataManagement.VerifyMode)
            {
                switch (DataManagement.ActivationResult)
                {
                    // In verify mode, a missing license file closes the window without a warning.
                    case LCResult.LCERR_NO_LICENSE_FILE:
                        {
                            Close();
                        }
                        break;

                    case LCResult.LCERR_NO_INTERNET:
                        {
                            // Uses the same pre-incremented retry count as start-up. Once the
                            // limit is reached, the license is marked Expired and the warning is
                            // shown instead of the window closing.
                            if (++DataManagement.VerifyRetryCount >= DataManagement.VerifyRetryMax)
                            {
                                DataManagement.LicenseStatus = DataManagement.eLicenseStatus.Expired;
                                WindowManagement.CreateOrOpen(typeof(WarningWnd), true);
                            }
                            else if (DataManagement.VerifyRetryTimer == null)
                            {
                                DataManagement.VerifyRetryTimer = new Timer(1000 * DataManagement.VerifyRetryInterval);
                                DataManagement.VerifyRetryTimer.Elapsed += VerifyRetryTimerEvent;
                                DataManagement.VerifyRetryTimer.AutoReset = false;
                                DataManagement.VerifyRetryTimer.Start();
                            }
                        }
                        break;

                    case LCResult.LCERR_SUCCESSFUL:
                        {
                            // Applies the start-up rule: the warning opens only below 10 remaining
                            // days when it has not been switched off; otherwise the window closes.
                            if (DataManagement.ActivationResult == LCResult.LCERR_EXPIRED_LICENSE ||
                                (DataManagement.LicenseStatus == DataManagement.eLicenseStatus.AboutToExpired &&
                                DataManagement.DaysToExpire < 10 && !AgentConfigEditor.GetInstance().getNotShowWarningConfig(DataManagement.ActivationResult)))
                            {
                                WindowManagement.CreateOrOpen(typeof(WarningWnd), true);
                            }
                            else
                            {
                                Close();
                            }
                        }
                        break;

                    default:
                        {
                            // Any other result in verify mode opens the warning window.
                            WindowManagement.CreateOrOpen(typeof(WarningWnd), true);
                        }
                        break;
                }
            }
            else
            {
                // Outside verify mode, the activation-key check is requested before the status
                // text is chosen.
                DataManagement.License_ActivationKeyExists(null);
				switch (DataManagement.ActivationResult)
				{
					// Each listed case returns with its own message. Results not listed fall
					// through to the generic no-license text after the switch.
					case LCResult.LCERR_GENERAL_FAILURE:
					case LCResult.LCERR_DEVICE_IDENTITY:
					case LCResult.LCERR_NO_INTERNET:
						{
							textBlockNoLicense.Text = GetLCErrorString(DataManagement.ActivationResult, "main");
							return ;
						}

					case LCResult.LCERR_CLOCK_WINDBACK:
						{
							DisplayLCResultErrors(DataManagement.ActivationResult, textBlockNoLicense, null);
							return ;
						}

					case LCResult.LCERR_SUCCESSFUL:
						{
							textBlockNoLicense.Text = ResourceExchange.KeyToResource("mainwnd.info.lcresult.success");
							// Foreground is reset to black because the same text block also shows
							// error messages.
							textBlockNoLicense.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
							return ;
						}

					default:
						{
						}
						break;
				}
				textBlockNoLicense.Text = ResourceExchange.KeyToResource("mainwnd.info.nolicense");
            }
        }

        private void OnLicenseActivationKeyExists(object param)
        {
			// Key checks started from a ReqKeyDialog are left to that dialog. For any other
			// sender, the license file is reloaded.
			if (!(DataManagement.ActionSender is ReqKeyDialog))
			{
				DataManagement.License_ViewFile();
			}
        }

        private void Information_Updated(Object sender, NotificationEventArgs e)
        {
            // The sender is cast to DataManagement.eActionType, so the event must be raised with
            // the action type as its sender; any other sender type throws InvalidCastException.
            // BeginInvoke queues each handler on the window's dispatcher, so the event may be
            // raised from any thread, such as the one a retry timer fires on.
            LogManagement.Debug(((DataManagement.eActionType)sender).ToString());
            switch ((DataManagement.eActionType)sender)
            {
                case DataManagement.eActionType.StartUp:
                    {
						// Start-up results are acted on only once ActivateStatus is Activated.
						if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
						{
							EventReceived eventReceived = new EventReceived(OnStartUped);
							this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived, e.DataObject);
						}
                        break;
                    }
                case DataManagement.eActionType.VerifyLicense:
                    {
                        // The information tab is redrawn on every verify notification. The
                        // close-or-warn logic runs only for a finished, Activated verify. Both are
                        // queued at Normal priority, so the refresh runs before OnLicenseVerified.
                        EventReceived eventReceived = new EventReceived(OnRefreshLicenseInfo);
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived, e.DataObject);
						if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
						{
							EventReceived eventReceived2 = new EventReceived(OnLicenseVerified);
							this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived2, e.DataObject);
						}
                        break;
                    }
                case DataManagement.eActionType.ActivationKeyExists:
                    {
						if (!(DataManagement.ActionSender is ReqKeyDialog))
						{
							if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
							{
								// The status is reset before queueing. OnRefreshLicenseAct then
								// sees None and only updates visibility, after which
								// OnLicenseActivationKeyExists reloads the file.
								DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
								EventReceived eventReceived2 = new EventReceived(OnRefreshLicenseAct);
								this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived2, e.DataObject);
								EventReceived eventReceived = new EventReceived(OnLicenseActivationKeyExists);
								this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived, e.DataObject);
							}
						}
                        break;
                    }
                case DataManagement.eActionType.ViewLicenseFile: // Verification process is not required.
                    {
                        if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
                        {
                            // An Activated status is cleared to None. OnRefreshLicenseInfo then
                            // rebuilds the feature list unless an activation is still running.
                            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
                        }
                        EventReceived eventReceived = new EventReceived(OnRefreshLicenseInfo);
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived, e.DataObject);
                        break;
                    }
                case DataManagement.eActionType.Activate:
                case DataManagement.eActionType.Reactivate:
                    {
                        EventReceived eventReceived = new EventReceived(OnRefreshLicenseAct);
                        this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventReceived, e.DataObject);
                        break;
                    }
                // These action types cause no UI update in this window.
                case DataManagement.eActionType.Deactivate:
                case DataManagement.eActionType.ExportLicense:
                case DataManagement.eActionType.ImportLicense:
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// While Activating, only the retrieving message is shown. Otherwise the status is forced
        /// to None and the list is rebuilt from DataManagement.FeatureList. A null or empty list
        /// shows the no-license text and the restore link; a non-empty list shows the list and the
        /// backup link.
        /// </summary>
        private void OnRefreshLicenseInfo(object param)
        {
            // The waiting image is loaded once, on the first refresh, and reused afterwards.
            if (imageVerifying.Bitmap == null)
            {
                imageVerifying.Bitmap = ResourceExchange.ImageSourceToBitmap(ResourceExchange.KeyToResource("detectprocess.waiting"));
            }
			if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating)
			{
				textBlockSetVerifyResult.Text = ResourceExchange.KeyToResource("mainwnd.info.retreiving");
				textBlockSetVerifyResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
			}
			else
			{
				DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
				listViewLicense.Items.Clear();
				List<FeatureAttributes> featureList = DataManagement.FeatureList;
				listViewLicense.Visibility = ((featureList == null) || (featureList.Count == 0)) ? Visibility.Hidden : Visibility.Visible;
				textBlockNoLicense.Visibility = ((featureList == null) || (featureList.Count == 0)) ? Visibility.Visible : Visibility.Hidden;
				gridBackupLicense.Visibility = ((featureList == null) || (featureList.Count == 0)) ? Visibility.Collapsed : Visibility.Visible;
				gridRestoreLicense.Visibility = ((featureList == null) || (featureList.Count == 0)) ? Visibility.Visible : Visibility.Collapsed;
				if ((featureList == null) || (featureList.Count == 0))
				{
					switch (DataManagement.ActivationResult)
					{
						case LCResult.LCERR_GENERAL_FAILURE:
						case LCResult.LCERR_DEVICE_IDENTITY:
							{
								textBlockNoLicense.Text = GetLCErrorString(DataManagement.ActivationResult, "main");
								break;
							}
						case LCResult.LCERR_CLOCK_WINDBACK:
							{
								DisplayLCResultErrors(DataManagement.ActivationResult, textBlockNoLicense, null);
								break;
							}
						default:
							{
								textBlockNoLicense.Text = ResourceExchange.KeyToResource("mainwnd.info.nolicense");
								break;
							}
					}
				}
				else
				{
					// licenseInfoTable keeps the expiry as ticks, with 0 for permanent or
					// unparsable dates, and is set as the list's DataContext. The visible rows are
					// the Tuple items added alongside it.
					System.Data.DataTable licenseInfoTable = new System.Data.DataTable();
					licenseInfoTable.Columns.Add("SoftwareName", typeof(String));
					licenseInfoTable.Columns.Add("Version", typeof(String));
					licenseInfoTable.Columns.Add("ExpirationDate", typeof(long));
					foreach (FeatureAttributes fa in featureList)
					{
						String dataString;
						long dataTick = 0L;
						// An expirationStatus of -1 marks a permanent license, and its date fields
						// are not read.
						if (fa.expirationStatus == -1)
						{
							dataString = ResourceExchange.KeyToResource("mainwnd.listview.licenceinfo.permanent");
						}
						else
						{
							// The date is assembled month/day/year and parsed with en-US rules,
							// then reformatted as a short date in the current UI culture. A
							// month-first string therefore appears day-first under de-DE.
							dataString = Convert.ToString(fa.expirationMon) + "/" + Convert.ToString(fa.expirationDay) + "/" + Convert.ToString(fa.expirationYear);
							try
							{
								DateTime expirationDate = DateTime.Parse(dataString, CultureInfo.GetCultureInfo("en-US"));
								dataString = expirationDate.ToString("d", CultureInfo.GetCultureInfo(ResourceExchange.CurrentCulture));
								dataTick = expirationDate.Ticks;
							}
							catch (System.Exception exc)
							{
								// A bad date, such as day 0, is logged. The row keeps the raw
								// month/day/year text and a tick of 0.
								LogManagement.Fatal("Exception about DateTime occurred, ignore it. " + Utilities.ToFullString(exc));
								dataTick = 0L;
							}
						}
						licenseInfoTable.Rows.Add(fa.name, fa.version, dataTick);
						listViewLicense.Items.Add(new Tuple<string, string, string>(fa.name, fa.version, dataString));
					}
					listViewLicense.DataContext = licenseInfoTable;
				}
			}
            UpdateInformationElements();
        }

        /// <summary>
        /// Handles three states. Activating shows the progress text. Activated shows either success
        /// or the error from DisplayLCResultErrors. None changes only visibility, through
        /// UpdateActivationElements.
        /// </summary>
        private void OnRefreshLicenseAct(object param)
        {
            // The waiting image is loaded once, the first time this tab is refreshed.
            if (imageActivating.Bitmap == null)
            {
                imageActivating.Bitmap = ResourceExchange.ImageSourceToBitmap(ResourceExchange.KeyToResource("detectprocess.waiting"));
            }
			if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating)
			{
				textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("mainwnd.info.activating");
				textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
			}
			else if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
			{
				switch (DataManagement.ActivationResult)
				{
					case LCResult.LCERR_SUCCESSFUL:
						{
							textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("mainwnd.info.lcresult.success");
							textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
							imageActivateResult.Source = ResourceExchange.UriToImageSource(ResourceExchange.KeyToResource("detectresult.success"));
							break;
						}
					default:
						{
							DisplayLCResultErrors(DataManagement.ActivationResult, textBlockSetActivateResult, imageActivateResult);
							break;
						}
				}
			}
            UpdateActivationElements();
        }

        private void OnRefreshSettings(object param)
        {
        }

        private void UpdateInformationElements()
        {
            // The other tabs are disabled while an activation runs or after a clock-windback
            // result.
            tabItemAct.IsEnabled = ((DataManagement.ActivateStatus != DataManagement.eActivateStatus.Activating) && (DataManagement.ActivationResult != LCResult.LCERR_CLOCK_WINDBACK));
            tabItemAdv.IsEnabled = ((DataManagement.ActivateStatus != DataManagement.eActivateStatus.Activating) && (DataManagement.ActivationResult != LCResult.LCERR_CLOCK_WINDBACK));

            imageVerifying.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating) ? (Visibility.Visible) : (Visibility.Hidden));
            // In the None state the license grid is shown. In Activating or Activated, the
            // verify-result grid replaces it.
            gridVerifyResult.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? (Visibility.Hidden) : (Visibility.Visible));
            gridLicenseInfo.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? (Visibility.Visible) : (Visibility.Collapsed));
        }

        private void UpdateActivationElements()
        {
            // While Activating, the other tabs are disabled and the spinner is shown. Activated
            // shows the result image.
            tabItemLI.IsEnabled = (DataManagement.ActivateStatus != DataManagement.eActivateStatus.Activating);
            tabItemAdv.IsEnabled = (DataManagement.ActivateStatus != DataManagement.eActivateStatus.Activating);

            imageActivating.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating) ? (Visibility.Visible) : (Visibility.Hidden));
            imageActivateResult.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) ? (Visibility.Visible) : (Visibility.Hidden));

            // OK appears after a finished activation unless the result was no-internet. Retry and
            // Cancel depend only on ActivationResult, not on the status.
            buttonOk.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) && (DataManagement.ActivationResult != LCResult.LCERR_NO_INTERNET)) ? (Visibility.Visible) : (Visibility.Hidden);
            buttonRetry.Visibility = ((DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? (Visibility.Visible) : (Visibility.Hidden));
            buttonCancel.Visibility = ((DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? (Visibility.Visible) : (Visibility.Hidden));

            gridActivateResult.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? (Visibility.Hidden) : (Visibility.Visible));
            gridActivateLic.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? (Visibility.Visible) : (Visibility.Collapsed));

			// With a key, the text depends on whether a valid license already exists. Without a
			// key, the key box is hidden and the button reads as one-step activation. Any other
			// key status leaves the text unchanged.
			if (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.With)
			{
				if (DataManagement.LicenseStatus == DataManagement.eLicenseStatus.Valid)
				{
					textBlockActInfo.Text = ResourceExchange.KeyToResource("mainwnd.fieldset.actinfohavelic");
				}
				else
				{
					textBlockActInfo.Text = ResourceExchange.KeyToResource("mainwnd.fieldset.actinfowithkey");
				}
				buttonActivate.Content = ResourceExchange.KeyToResource("mainwnd.button.activate");
			}
			else if (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.Without)
			{
				textBlockActInfo.Text = ResourceExchange.KeyToResource("mainwnd.fieldset.actinfowithoutkey");
				buttonActivate.Content = ResourceExchange.KeyToResource("mainwnd.button.activatenow");
				activationKeyControl.Visibility = Visibility.Collapsed;
			}

			// Without a key the button is always enabled. With a key it needs at least one
			// character; the full check happens in validate_activecode when the button is clicked.
			buttonActivate.IsEnabled = ((DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.Without) || (0 < activationKeyControl.getActivationKey().Length));
        }

        private void UpdateAdvancedElements()
        {
            // The deactivate text and icon are hidden, not collapsed, when DisableDeactKey is set,
            // so the layout keeps their space.
            textBlockDeactivate.Visibility = (DataManagement.DisableDeactKey == false) ? Visibility.Visible : Visibility.Hidden;
            imageDeactivate.Visibility     = (DataManagement.DisableDeactKey == false) ? Visibility.Visible : Visibility.Hidden;
        }

        private void UpdateCultureElements()
        {
            // The lock is reentrant for the same thread. Clearing the box or adding a selected
            // item can raise ComboBoxLanguage_SelectionChanged on this thread, which takes the
            // lock again and returns because cultureRefreshing is true.
            lock (cultureLock)
            {
                if (cultureRefreshing)
                {
                    return;
                }
                cultureRefreshing = true;
                comboBoxLanguage.Items.Clear();
                string curCulture = ResourceExchange.CurrentCulture;
                string[] supportedCultures = ResourceExchange.SupportedCultures;
                // An unsupported current culture falls back to DefaultCulture for preselection
                // only; ResourceExchange.CurrentCulture itself is not changed.
                if (supportedCultures.FirstOrDefault(d => d.Equals(curCulture)) == null)
                {
                    curCulture = ResourceExchange.DefaultCulture;
                }
                // Cultures without a label case are skipped by continue. The list therefore holds
                // only those of the eight named languages that are also supported.
                foreach (string cultureStr in supportedCultures)
                {
                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    switch (cultureStr)
                    {
                        case "en-US":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.en.us");
                            break;
                        case "de-DE":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.de.de");
                            break;
                        case "es-ES":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.es.es");
                            break;
                        case "it-IT":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.it.it");
                            break;
                        case "es-MX":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.es.mx");
                            break;
                        case "fr-FR":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.fr.fr");
                            break;
                        case "pt-BR":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.pt.br");
                            break;
                        case "zh-CN":
                            comboBoxItem.Content = ResourceExchange.KeyToResource("mainwnd.fieldvalue.language.zh.cn");
                            break;
                        default:
                            continue;
                    }
                    comboBoxItem.DataContext = cultureStr;
                    if (cultureStr == curCulture)
                    {
                        comboBoxItem.IsSelected = true;
                    }
                    comboBoxItem.FontSize = 11;
                    comboBoxLanguage.Items.Add(comboBoxItem);
                }
                cultureRefreshing = false;
            }
        }

        private void TabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from child selectors such as comboBoxLanguage. Checking
            // e.Source ignores those events, so only real tab changes are handled.
            if (!(e.Source is TabControl))
            {
                return;
            }

            if (tabItemAdv.IsSelected)
            {
                // Entering Advanced normally rebuilds the language list and disables Apply. If a
                // pick is pending, the flag is consumed once and the list is left as it is.
                lock (cultureLock)
                {
                    if (cultureSwitched)
                    {
                        cultureSwitched = false;
                        return;
                    }
                    if (cultureRefreshing == false)
                    {
                        UpdateCultureElements();
                        buttonApply.IsEnabled = false;
                    }
                }
            }
            else if (tabItemLI.IsSelected)
            {
				// Returning to the information tab reloads the license file unless an activation
				// is in progress.
				if (DataManagement.ActivateStatus != DataManagement.eActivateStatus.Activating)
				{
					DataManagement.License_ViewFile();
				}
            }
        }

        private void ComboBoxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lock (cultureLock)
            {
                // The first pick after a rebuild marks a pending switch and enables Apply. Picks
                // made during a rebuild, or while a switch is already pending, are ignored.
                if (cultureSwitched || cultureRefreshing)
                {
                    return;
                }
                cultureSwitched = true;
                buttonApply.IsEnabled = true;
            }
        }

        private void listViewLicenseColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if( e.OriginalSource is GridViewColumnHeader )
            {
                GridViewColumn clickedColumn = (e.OriginalSource as GridViewColumnHeader).Column;
                if( clickedColumn != null )
                {
                    // Sorting uses the clicked column's binding path. DisplayMemberBinding is cast
                    // with as, so the column is expected to bind through a Binding.
                    string bindingProperty = (clickedColumn.DisplayMemberBinding as Binding).Path.Path;

                    SortDescriptionCollection sortDescriptions = listViewLicense.Items.SortDescriptions;
                    ListSortDirection sortDirection = ListSortDirection.Ascending;
                    if( sortDescriptions.Count > 0 )
                    {
                        // An existing sort flips direction with (d + 1) % 2: Ascending 0 becomes
                        // Descending 1, and back to 0. The flip happens even when the clicked
                        // column differs from the one sorted before.
                        sortDirection = (ListSortDirection)(((int)sortDescriptions[0].Direction + 1) % 2);
                        sortDescriptions.Clear();
                    }
                    sortDescriptions.Add(new SortDescription(bindingProperty, sortDirection));
                }
            }
        }

        /// <summary>
        /// A plain row shape with three string properties whose names match the columns of the
        /// license DataTable.
        /// </summary>
        public class AppData
        {
            public string SoftwareName { get; set; }
            public string Version { get; set; }
            public string ExpirationDate { get; set; }

            public AppData()
            {
            }
        }
    }
}
