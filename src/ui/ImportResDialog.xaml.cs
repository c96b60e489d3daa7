/*
 * Runs one license file operation (importing a response, restoring a license from a file, or
 * backing one up) and shows its progress and result. The caller sets DialogType and DstFilePath
 * before the window loads, and Window_Loaded then titles the window and starts the matching
 * DataManagement call. Progress comes back on DataManagement.LicenseManagementEvent and is queued
 * onto the UI thread. There OnRefreshDialog rewrites the status text and image from the shared
 * ActivateStatus and ActivationResult. The OK button clears a finished status and sets
 * DialogResult from the outcome.
 */
using dalnenix.lc.utils;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for ImportResDialog.xaml
    /// </summary>
    public partial class ImportResDialog : BasicWindow
    {
        public enum eDialogType
        {
            ImportResponseDlg = 0,
            BackupLicenseDlg = 1,
            RestoreLicenseDlg = 2,
        }

        /// <summary>
        /// Read when the window loads and again on every refresh, so it must be set before the
        /// window is shown.
        /// </summary>
        private eDialogType dialogType = eDialogType.ImportResponseDlg;
        /// <summary>
        /// Passed unchanged to the chosen DataManagement call, and empty until the caller sets
        /// DstFilePath.
        /// </summary>
        private string filePath = "";


        public ImportResDialog()
        {
            InitializeComponent();
        }

        public eDialogType DialogType
        {
            get { return dialogType; }
            set { dialogType = value; }
        }

        public string DstFilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Subscribing at initialization, before Window_Loaded starts the operation, means no
            // progress notification is missed. Window_Closed removes the handler.
            DataManagement.LicenseManagementEvent += 
                new NotificationEventHandler(Information_Updated);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The operation starts as soon as the window loads, with no user action. An unlisted
            // type keeps the default title and starts nothing.
            switch (dialogType)
            {
                case eDialogType.ImportResponseDlg:
                    this.Title = ResourceExchange.KeyToResource("importresdialog.title");
                    DataManagement.License_ImportResponse(DstFilePath);
                    break;
                case eDialogType.RestoreLicenseDlg:
                    this.Title = ResourceExchange.KeyToResource("restorelicdialog.title");
                    DataManagement.License_ImportFile(DstFilePath);
                    break;
                case eDialogType.BackupLicenseDlg:
                    this.Title = ResourceExchange.KeyToResource("backuplicdialog.title");
                    DataManagement.License_ExportFile(DstFilePath);
                    break;
                default: break;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // A newly created delegate still removes the earlier subscription, because delegates
            // compare equal by target and method. Without this, the static event would keep
            // referencing and calling the closed window.
            DataManagement.LicenseManagementEvent -= 
                new NotificationEventHandler(Information_Updated);
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // A finished Activated status goes back to None. An Activating status is left as it
            // is.
            if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated)
            {
                DataManagement.ActivateStatus =
                    DataManagement.eActivateStatus.None;
            }
            // Backup counts as success whatever ActivationResult holds, while import and restore
            // succeed only on LCERR_SUCCESSFUL. Setting DialogResult also closes a window opened
            // with ShowDialog.
            if (DialogType == eDialogType.BackupLicenseDlg ||
                DataManagement.ActivationResult == LCResult.LCERR_SUCCESSFUL)
            {
                DialogResult = true;
            }
            else
            {
                DialogResult = false;
            }
        }

        private void Information_Updated(object sender, NotificationEventArgs e)
        {
            LogManagement.Debug (((DataManagement.eActionType)sender).ToString());
            // The sender carries the action type, not the raising object. Only the three file
            // actions this dialog starts refresh it, and other notifications on the shared event
            // are ignored.
            switch((DataManagement.eActionType)sender)
            {
                case DataManagement.eActionType.ExportLicense:
                case DataManagement.eActionType.ImportLicense:
                case DataManagement.eActionType.ImportResponse:
                    EventReceived data = new EventReceived(OnRefreshDialog);
                    // BeginInvoke queues the refresh on the window's dispatcher thread, so
                    // controls are only updated there, whichever thread raised the event.
                    this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, data, e.DataObject);
                    break;
                default: break;
            }
        }

        private void OnRefreshDialog(object param)
        {
            // The waiting animation is loaded on the first refresh and reused afterwards.
            if (imageActivating.Bitmap == null)
            {
                imageActivating.Bitmap = ResourceExchange.ImageSourceToBitmap(
                    ResourceExchange.KeyToResource("detectprocess.waiting"));
            }
            // ActivationResult is only consulted once the status reaches Activated. Any status
            // other than Activating or Activated changes no text and only reaches the visibility
            // update.
            if (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activating)
            {
                switch (dialogType)
                {
                    case eDialogType.ImportResponseDlg:
                        textBlockSetActivateResult.Text =
                            ResourceExchange.KeyToResource("importresdialog.info.activating");
                        break;
                    case eDialogType.RestoreLicenseDlg:
                        textBlockSetActivateResult.Text =
                            ResourceExchange.KeyToResource("restorelicdialog.info.activating");
                        break;
                    case eDialogType.BackupLicenseDlg:
                        textBlockSetActivateResult.Text =
                            ResourceExchange.KeyToResource("backuplicdialog.info.activating");
                        break;
                    default: break;
                }
                textBlockSetActivateResult.Foreground = System.Windows.Media.Brushes.Black;
            }
            else if (DataManagement.ActivateStatus == 
                DataManagement.eActivateStatus.Activated)
            {
                switch (DataManagement.ActivationResult)
                {
                    case LCResult.LCERR_SUCCESSFUL:
                        switch (dialogType)
                        {
                            case eDialogType.ImportResponseDlg:
                                textBlockSetActivateResult.Text =
                                    ResourceExchange.KeyToResource("importresdialog.info.lcresult.success");
                                break;
                            case eDialogType.RestoreLicenseDlg:
                                textBlockSetActivateResult.Text =
                                    ResourceExchange.KeyToResource("restorelicdialog.info.lcresult.success");
                                break;
                            case eDialogType.BackupLicenseDlg:
                                textBlockSetActivateResult.Text =
                                    ResourceExchange.KeyToResource("backuplicdialog.info.lcresult.success");
                                break;
                            default: break;
                        }
                        textBlockSetActivateResult.Foreground = System.Windows.Media.Brushes.Black;
                        imageActivateResult.Source = ResourceExchange.UriToImageSource(
                            ResourceExchange.KeyToResource("detectresult.success"));
                        break;
                    default:
                        // Every non-success code, for any dialog type, is rendered by
                        // DisplayLCResultErrors into the same text block and result image.
                        DisplayLCResultErrors(DataManagement.ActivationResult,
                            textBlockSetActivateResult, imageActivateResult);
                        break;
                }
            }
            UpdateRequestElements();
        }

        /// <summary>
        /// While Activating, the waiting image shows and OK is hidden. Once Activated, the result
        /// image and OK show. For any other status both images are hidden and OK is visible.
        /// </summary>
        private void UpdateRequestElements()
        {
            imageActivating.Visibility = (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activating) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            imageActivateResult.Visibility = (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activated) ?
                System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            buttonOk.Visibility = (DataManagement.ActivateStatus ==
                DataManagement.eActivateStatus.Activating) ?
                System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
        }

    } //End of class ImportResDialog
} //End of namespace dalnenix.lc.ui
