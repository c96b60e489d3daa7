/*
 * Warns about the license state and lets the user activate from the warning itself or move on to
 * the main window. Window_Loaded picks the messages once, from LicenseStatus, LicenseKeyStatus,
 * ActivationResult and whether the user is an administrator. After that, UpdateActivationElements
 * switches between the activation input and the result panel according to the shared
 * ActivateStatus. Activation is started through DataManagement.License_Activation, and its
 * progress arrives on LicenseManagementEvent, where it is queued onto the UI thread and rendered
 * by OnRefreshDialog. Closing this window also closes MainWnd, unless userClose was cleared
 * because the user was handed over to it.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Media;
using dalnenix.lc.ui.control;
using dalnenix.lc.utils;
using System.ComponentModel;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace dalnenix.lc.ui
{
	/// <summary>
	/// Interaction logic for WarningWnd.xaml
	/// </summary>
	public partial class WarningWnd : BasicWindow
	{
        /// <summary>
        /// True when closing should also close MainWnd. It is cleared just before Close on the
        /// paths that hand the user over to MainWnd.
        /// </summary>
        bool userClose = true;

        public WarningWnd()
		{
			// Load and parse item from xaml. 
			this.InitializeComponent();
            // The "do not show" preference is stored per ActivationResult, so the box reflects the
            // setting for the current result. checkBoxNotShow_StatusChanged writes back under the
            // same key.
            checkBoxNotShow.IsChecked =
                AgentConfigEditor.GetInstance().getNotShowWarningConfig(DataManagement.ActivationResult);
            // Clearing the inlines first leaves the hyperlink holding only the localized run.
            // SwitchLanguage repeats this when the language changes.
            hyperlinkAdvanced.Inlines.Clear();
            hyperlinkAdvanced.Inlines.Add(new Run(ResourceExchange.KeyToResource("warningwnd.fieldkey.advanced")));
		}

        //Gets called when the UI language has been changed.
        public override void SwitchLanguage()
        {
            hyperlinkAdvanced.Inlines.Clear();
            hyperlinkAdvanced.Inlines.Add(new Run(ResourceExchange.KeyToResource("warningwnd.fieldkey.advanced")));
        }

        private void Window_Initialized(object sender, System.EventArgs e)
        {
            // Subscribing here, before Window_Loaded, lets activation notifications reach the
            // window from the start. Window_Closed removes the handler.
            DataManagement.LicenseManagementEvent +=
                new NotificationEventHandler(Information_Updated);
            activationKeyControl.ValidationKeyChanged +=
                new ActivationKeyControl.KeyChangedHandler(
                activationKeyControl_ValidationKeyChanged);

            // Sets the initial layout before Window_Loaded runs. The visibility changes Loaded
            // makes afterwards apply on top of it until the next call.
            UpdateActivationElements();
        }

        private void activationKeyControl_ValidationKeyChanged(object sender, bool isValid)
        {
            // The activate button is enabled only while the key control reports a valid key.
            buttonActivate.IsEnabled = isValid;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            bool isAdmin = UserTokenInformation.IsAdmin();
            // Only one message applies. With AboutToExpired and DaysToExpire 7, the "3" in the
            // text becomes "7". AboutToExpired with 10 or more days left, or an Invalid license
            // for an administrator, ends in the empty text.
            if (DataManagement.LicenseStatus ==
                DataManagement.eLicenseStatus.AboutToExpired &&
                DataManagement.DaysToExpire < 10)
            {
                textBlockFreeTrial.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.freetrial3days");
                textBlockFreeTrial.Text =
                    textBlockFreeTrial.Text.Replace("3", DataManagement.DaysToExpire.ToString());
            }
            else if (DataManagement.LicenseStatus ==
                DataManagement.eLicenseStatus.Invalid && !isAdmin)
            {
                textBlockFreeTrial.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.notactivate");
                // Opaque, almost pure red marks the warning states.
                textBlockFreeTrial.Foreground =
                    new SolidColorBrush(Color.FromArgb(255, 255, 1, 1));
            }           
            else if (DataManagement.LicenseStatus ==
                DataManagement.eLicenseStatus.Expired)
            {
                textBlockFreeTrial.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.freetrialexpired");
                textBlockFreeTrial.Foreground =
                    new SolidColorBrush(Color.FromArgb(255, 255, 1, 1));
            }
            else 
            {
                textBlockFreeTrial.Text = "";
            }

            // With a key, the key input stays and the button asks to activate with it. Without a
            // key, the key input is hidden. Any other key status keeps the XAML defaults.
            if (DataManagement.LicenseKeyStatus ==
                DataManagement.eLicenseKeyStatus.With)
            {
                textBlockConn.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.activatewithkey");
                buttonActivate.Content =
                    ResourceExchange.KeyToResource("warningwnd.button.activate");
            }
            else if (DataManagement.LicenseKeyStatus ==
                DataManagement.eLicenseKeyStatus.Without)
            {
                textBlockConn.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.activate");
                activationKeyControl.Visibility = Visibility.Hidden;
                buttonActivate.Content = 
                    ResourceExchange.KeyToResource("warningwnd.button.activatenow");
            }

            // A clock-windback result replaces the trial text with the error, with no result image
            // passed, and hides the activation and advanced controls. The connection text stays
            // visible only for non-administrators.
            if (DataManagement.ActivationResult == LCResult.LCERR_CLOCK_WINDBACK)
            {
                DisplayLCResultErrors(DataManagement.ActivationResult,
                                      textBlockFreeTrial, null);
                textBlockConn.Visibility = isAdmin ?
                    Visibility.Hidden : Visibility.Visible;
                buttonActivate.Visibility = Visibility.Hidden;
                textBlockAdvanced.Visibility = Visibility.Hidden;
                imageAdvanced.Visibility = Visibility.Hidden;
            }

            // For non-administrators this overrides whichever connection text was set above.
            if (isAdmin == false)
            {
                textBlockConn.Text =
                    ResourceExchange.KeyToResource("warningwnd.info.contactadmin");
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            DataManagement.LicenseManagementEvent -=
                new NotificationEventHandler(Information_Updated);
        }

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
            // Closing always proceeds. When the user closed this window directly, MainWnd is
            // closed along with it.
            e.Cancel = false;
            if (userClose == true)
            {
                WindowManagement.Close(typeof(MainWnd));
            }
        }

        private void checkBoxNotShow_StatusChanged(object sender, RoutedEventArgs e)
        {
            bool setting = (bool)checkBoxNotShow.IsChecked;
            // Saved under the current ActivationResult, the same key the constructor reads.
            AgentConfigEditor.GetInstance().setNotShowWarningConfig(setting,DataManagement.ActivationResult);
        }

        private void HyperlinkAdvanced_Click(object sender, RoutedEventArgs e)
        {
            // Leaves verify mode, makes MainWnd the application's main window, and opens it on the
            // Advanced tab before this window goes away.
            DataManagement.VerifyMode = false;
            Application.Current.MainWindow =
                WindowManagement.CreateOrOpen (typeof (MainWnd));
            WindowManagement.ShowAndActivateDialog(Application.Current.MainWindow);

            MainWnd mainWnd = ((MainWnd)Application.Current.MainWindow);
            mainWnd.SwitchTab(MainWnd.TabIndex.Advanced);

            this.Visibility = Visibility.Hidden;
            // userClose must be cleared before Close, because Window_Closing reads it and would
            // otherwise close the MainWnd just opened.
            this.userClose = false;
            this.Close();
        }

        private void ButtonActivate_Click(object sender, RoutedEventArgs e)
        {
            // Disabled at once so a second click cannot start another activation. If the key fails
            // validation, the method returns with the button still disabled until the key control
            // or UpdateActivationElements enables it again.
            buttonActivate.IsEnabled = false;
            // When the license has no key, this empty string is what License_Activation receives.
            string activationKey = "";
            if (DataManagement.LicenseKeyStatus ==
                DataManagement.eLicenseKeyStatus.With)
            {
                activationKey = activationKeyControl.getActivationKey();
                if (!KeyManagement.validate_activecode(activationKey))
                {
                    return;
                }
            }
            DataManagement.License_Activation(activationKey);
        }

        private void ButtonQuit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // Only a finished activation is acted on, and its status goes back to None. On success
            // the user moves to MainWnd, verification starts, and this window closes without
            // closing MainWnd. On failure, the None status makes UpdateActivationElements show the
            // activation input again.
            if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated)
            {
                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;

                if (DataManagement.ActivationResult == LCResult.LCERR_SUCCESSFUL)
                {
                    DataManagement.VerifyMode = false;
                    Application.Current.MainWindow =
                        WindowManagement.CreateOrOpen(typeof(MainWnd));
                    WindowManagement.ShowAndActivateDialog(Application.Current.MainWindow);

                    DataManagement.License_Verify();
                    this.Visibility = Visibility.Hidden;
                    this.userClose = false;
                    this.Close();
                }
            }
            UpdateActivationElements();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated)
            {
                // userClose is still true here, so closing also closes MainWnd.
                DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
            }
            this.Close();
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to None before replaying the click lets ButtonActivate_Click run the whole
            // activation again, key validation included.
            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
            buttonActivate.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void Information_Updated(object sender, NotificationEventArgs e)
        {
            // Only Activate notifications refresh this window. The refresh is queued on the
            // window's dispatcher thread, so controls are only touched there.
            switch ((DataManagement.eActionType)sender)
            {
                case DataManagement.eActionType.Activate:
                    EventReceived data = new EventReceived(OnRefreshDialog);
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, data, e.DataObject);
                    break;
                default: break;
            }
        }

        private void OnRefreshDialog(object param)
        {
            // The waiting animation is loaded once and reused.
            if (imageActivating.Bitmap == null)
            {
                imageActivating.Bitmap = ResourceExchange.ImageSourceToBitmap(
                    ResourceExchange.KeyToResource("detectprocess.waiting"));
            }
            if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activating)
            {
                textBlockSetActivateResult.Text =
                    ResourceExchange.KeyToResource("mainwnd.info.activating");
                textBlockSetActivateResult.Foreground = System.Windows.Media.Brushes.Black;
            }
            else if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated)
            {
                // Non-success codes, including LCERR_NO_INTERNET, go to DisplayLCResultErrors for
                // both the text and the result image.
                switch (DataManagement.ActivationResult)
                {
                    case LCResult.LCERR_SUCCESSFUL:
                        textBlockSetActivateResult.Text =
                            ResourceExchange.KeyToResource("mainwnd.info.lcresult.success");
                        textBlockSetActivateResult.Foreground = System.Windows.Media.Brushes.Black;
                        imageActivateResult.Source = ResourceExchange.UriToImageSource(
                            ResourceExchange.KeyToResource("detectresult.success"));
                        break;
                    default:
                        DisplayLCResultErrors(DataManagement.ActivationResult,
                            textBlockSetActivateResult, imageActivateResult);
                        break;
                }
            }
            UpdateActivationElements();
        }

        /// <summary>
        /// Recomputes every state-dependent control from ActivateStatus, ActivationResult, the key
        /// status and the administrator check. It runs after initialization, after each refresh and
        /// after OK.
        /// </summary>
        private void UpdateActivationElements()
        {
            bool isAdmin = UserTokenInformation.IsAdmin();
            // None shows the activation input and the trial text. Any other status collapses them
            // and shows the result panel.
            gridActivateLic.Visibility =
                (DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            textBlockFreeTrial.Visibility = 
                (DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            gridActivateResult.Visibility =
                (DataManagement.ActivateStatus != DataManagement.eActivateStatus.None) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            imageActivating.Visibility = (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activating) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            imageActivateResult.Visibility = (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            // The activation button and the first cancel button appear only for administrators in
            // the None state, and the key control mirrors the activate button.
            buttonActivate.Visibility =
                ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) &&
                 isAdmin) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            activationKeyControl.Visibility = buttonActivate.Visibility;
            buttonCancel1.Visibility =
                ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) &&
                 isAdmin) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // Example: Activated with LCERR_NO_INTERNET hides OK and shows Retry and Cancel.
            // Activated with LCERR_SUCCESSFUL shows OK and hides both.
            ButtonOk.Visibility =
                ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) &&
                 (DataManagement.ActivationResult != LCResult.LCERR_NO_INTERNET)) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            ButtonRetry.Visibility = DataManagement.ActivationResult ==
                LCResult.LCERR_NO_INTERNET ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            ButtonCancel.Visibility = DataManagement.ActivationResult ==
                LCResult.LCERR_NO_INTERNET ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            // Non-administrators get a plain OK, and administrators get the advanced link instead.
            buttonOk1.Visibility = (isAdmin == false) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            textBlockAdvanced.Visibility = isAdmin ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            imageAdvanced.Visibility = isAdmin ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;

            // Without a key the button is enabled regardless of input. With a key, any non-empty
            // entry enables it, and ButtonActivate_Click validates the key on click.
            buttonActivate.IsEnabled = (DataManagement.LicenseKeyStatus ==
                DataManagement.eLicenseKeyStatus.Without) ||
                (activationKeyControl.getActivationKey().Length > 0);
        }
	}
}
