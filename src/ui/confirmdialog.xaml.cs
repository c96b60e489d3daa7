/*
 * Lets the user confirm either a license reactivation or a deactivation; the Reactivate flag picks
 * the mode and the texts. In reactivate mode, Yes only closes the dialog with a true result. In
 * deactivate mode, Yes passes the entered key to DataManagement.License_Deactivation and leaves
 * the dialog open. The window then listens to DataManagement.LicenseManagementEvent and, for each
 * Deactivate notification, redraws a progress or result panel from the shared
 * DataManagement.ActivateStatus and ActivationResult. The event subscription lasts from
 * Window_Initialized to Window_Closed.
 */
using System;
using System.Windows;
using dalnenix.lc.ui.control;
using dalnenix.lc.utils;
using System.Windows.Threading;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// ConfirmDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ConfirmDialog : BasicWindow
    {
        /// <summary>
        /// Starts true, so the dialog is in reactivate mode unless a caller clears it.
        /// </summary>
        private bool reactivate = true;

        public ConfirmDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Read by Window_Activated and ButtonYes_Click, so set it before the window is shown or
        /// the texts and the Yes action will not match.
        /// </summary>
        public bool Reactivate
        {
            get { return this.reactivate; }
            set { this.reactivate = value; }
        }

        private void Window_Initialized(object sender, System.EventArgs e)
        {
            // Handlers on a static event keep this window reachable, so Window_Closed removes this
            // one again.
            DataManagement.LicenseManagementEvent += new NotificationEventHandler(Information_Updated);

            this.activationKeyControl.ValidationKeyChanged += new ActivationKeyControl.KeyChangedHandler(this.activationKeyControl_ValidationKeyChanged);

            this.gridReactivateResult.Visibility = Visibility.Hidden;
            this.gridReactivateLic.Visibility = Visibility.Visible;

            // Yes stays disabled until the key control reports a valid key through
            // ValidationKeyChanged.
            this.buttonYes.IsEnabled = false;
        }

        private void activationKeyControl_ValidationKeyChanged(object sender, bool isValid)
        {
            this.buttonYes.IsEnabled = isValid;
        }

        /// <summary>
        /// Runs on every activation, so the title and help texts follow the current Reactivate
        /// value each time the window gains focus.
        /// </summary>
        private void Window_Activated(object sender, System.EventArgs e)
        {
            this.Title = Reactivate ? ResourceExchange.KeyToResource("confirmdialog.reactive.title")
                                      : ResourceExchange.KeyToResource("confirmdialog.deactive.title");

            this.TextBlock_1.Text = Reactivate ? ResourceExchange.KeyToResource("confirmdialog.reactive.helpinfo1")
                                         : ResourceExchange.KeyToResource("confirmdialog.deactive.helpinfo1");

            this.TextBlock_2.Text = Reactivate ? ResourceExchange.KeyToResource("confirmdialog.reactive.helpinfo2")
                                         : ResourceExchange.KeyToResource("confirmdialog.deactive.helpinfo2");
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // A new delegate is still removed, because delegates compare equal when their target
            // and method match.
            DataManagement.LicenseManagementEvent -= new NotificationEventHandler(Information_Updated);
        }

        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            // Deactivation does not close the dialog; its progress and result come back through
            // Information_Updated.
            if (this.Reactivate == false)
            {
                // Deactive
                DataManagement.License_Deactivation(this.activationKeyControl.getActivationKey());
            }
            else
            {
                // Setting DialogResult closes a modally shown dialog and hands the caller true.
                this.DialogResult = true;
            }
        }

        private void ButtonNo_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            // Retry raises Click on Yes again, so deactivation runs once more with the key still
            // held in the key control.
            this.buttonYes.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        /// <summary>
        /// The event's sender carries the action type, not an object, and is cast to eActionType.
        /// </summary>
        private void Information_Updated(object sender, NotificationEventArgs e)
        {
            LogManagement.Debug(((DataManagement.eActionType)sender).ToString());

            // Only Deactivate notifications change this dialog; other action types are just
            // logged.
            switch ((DataManagement.eActionType)sender)
            {
                case DataManagement.eActionType.Deactivate:
                    EventReceived exec_OnRefreshDialog = new EventReceived(this.OnRefreshDialog);

                    // BeginInvoke queues the redraw on this window's dispatcher, so the controls
                    // are touched on the UI thread whichever thread raised the event.
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, exec_OnRefreshDialog, e.DataObject);

                    break;
            }
        }

        private void OnRefreshDialog(Object param)
        {
            // The waiting bitmap is loaded once, on the first refresh, and kept for later ones.
            if (imageReactivating.Bitmap == null)
            {
                imageReactivating.Bitmap = ResourceExchange.ImageSourceToBitmap(ResourceExchange.KeyToResource("detectprocess.waiting"));
            }

            // While the status is Activating, the result text shows the deactivating message in
            // black.
            if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating)
            {
                this.textBlockSetReactivateResult.Text = ResourceExchange.KeyToResource("confirmdialog.info.deactivating");
                this.textBlockSetReactivateResult.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00));
            }
            else if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
            {
                LCResult lcResult = DataManagement.ActivationResult;
                if (lcResult == LCResult.LCERR_SUCCESSFUL)
                {
                    this.textBlockSetReactivateResult.Text = ResourceExchange.KeyToResource("confirmdialog.info.lcresult.success");
                    this.textBlockSetReactivateResult.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x00, 0x00));
                    this.imageReactivateResult.Source = ResourceExchange.UriToImageSource(ResourceExchange.KeyToResource("detectresult.success"));
                }
                else
                {
                    // Any result other than LCERR_SUCCESSFUL goes to DisplayLCResultErrors, which
                    // fills the same text block and image.
                    DisplayLCResultErrors(DataManagement.ActivationResult, this.textBlockSetReactivateResult
                                                            , this.imageReactivateResult);
                }
            }

            // Visibility is refreshed after the texts, so every refresh ends with the controls
            // matching the current status.
            UpdateDeactivationElements();
        }

        private void UpdateDeactivationElements()
        {
            this.imageReactivating.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating) ? Visibility.Visible : Visibility.Hidden;

            this.imageReactivateResult.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) ? Visibility.Visible : Visibility.Hidden;

            // Example: status Activated with LCERR_NO_INTERNET hides Ok and shows Retry and
            // Cancel; status Activated with LCERR_SUCCESSFUL shows Ok and hides both.
            this.buttonOk.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated
                                        && DataManagement.ActivationResult != LCResult.LCERR_NO_INTERNET) ? Visibility.Visible : Visibility.Hidden;

            // Retry and Cancel depend only on the result, not on the status.
            this.buttonRetry.Visibility = (DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? Visibility.Visible : Visibility.Hidden;
            this.buttonCancel.Visibility = (DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? Visibility.Visible : Visibility.Hidden;

            // Both panels share one grid cell. None shows the key entry, and every other
            // status shows the result panel.
            this.gridReactivateResult.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? Visibility.Hidden : Visibility.Visible;

            // Collapsed takes the key entry out of layout, while the result panel is only Hidden
            // when not in use.
            this.gridReactivateLic.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
