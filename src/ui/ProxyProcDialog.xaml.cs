/*
 * Lets a user pick a request file, hands it to DataManagement.Proxy_ProcessRequest, and then
 * follows the outcome through the static state in DataManagement. The window subscribes to
 * LicenseManagementEvent when initialized and unsubscribes on close. Each notification for a proxy
 * request or response export is queued onto the UI thread. There OnRefreshDialog reads
 * ActivateStatus, ActionType and ActivationResult to set the status text and, after a successful
 * request, offers to save the response. Every refresh ends with UpdateRequestElements, which turns
 * that state into which grids, images and buttons are shown.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Forms;
using System.Windows.Threading;
using dalnenix.lc.ui.control;
using System.Windows.Media.Animation;
using dalnenix.lc.utils;

using EventHandler = System.EventHandler;
using Button = System.Windows.Controls.Button;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using TextChangedEventArgs = System.Windows.Controls.TextChangedEventArgs;
using TextChangedEventHandler = System.Windows.Controls.TextChangedEventHandler;
using WindowState = System.Windows.WindowState;
using RoutedEventArgs = System.Windows.RoutedEventArgs;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// ProxyProcDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ProxyProcDialog : BasicWindow
    {
        /// <summary>
        /// Starts empty; in this class only the OutputFile property reads or writes it.
        /// </summary>
        private string outputFile = "";
        
        public ProxyProcDialog()
        {
            InitializeComponent();
        }

        public String OutputFile
        {
            get { return outputFile; }
            set { outputFile = value; }
        }
        
        private void Window_Initialized(object sender, EventArgs e)
        {
            // The handler is attached before anything else runs. ActivateStatus is then reset to
            // None so a status left by an earlier operation does not carry into this window's
            // first layout.
            DataManagement.LicenseManagementEvent += new NotificationEventHandler(Information_Updated);
            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;

            // The path box starts disabled and is enabled only after a file is chosen in
            // ButtonBrowseReqFile_Click. UpdateRequestElements then shows the import grid and
            // keeps Submit disabled while the path is empty.
            textBoxReqFile.IsEnabled = false;
			UpdateRequestElements();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Removing a newly built delegate still detaches the handler, because delegates for
            // the same method on the same instance compare equal. Without this, the static event
            // would keep a reference to the closed window and keep calling it.
            DataManagement.LicenseManagementEvent -= new NotificationEventHandler(Information_Updated);
        }
        private void textBoxReqFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the invalid-path warning left by an earlier submit. Submit follows
            // whether the box holds text; UpdateRequestElements later also requires ActivateStatus
            // to be None.
            imageInvalidPath.Visibility =
            textBlockInvalidPath.Visibility = Visibility.Hidden;

            buttonSubmit.IsEnabled = (textBoxReqFile.Text.Length > 0);
        }

        private void ButtonBrowseReqFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog op = new System.Windows.Forms.OpenFileDialog();
            op.Filter = "All files (*.*)|*.*";
            op.FilterIndex = 1;
            op.RestoreDirectory = true;

            // On Cancel the box keeps its previous text and enabled state.
            if (op.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                textBoxReqFile.Text = op.FileName;
                textBoxReqFile.IsEnabled = true;
            }
        }

        private void ButtonSubmit_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while DataManagement is already handling a license operation, so a second
            // click cannot start another request.
            if (DataManagement.IsManagingLicense)
            {
                return;
            }
            
            // File.Exists returns false rather than throwing for an empty or malformed path, so
            // such input also ends here with the warning shown and nothing sent.
            if (!File.Exists(textBoxReqFile.Text))
            {
                imageInvalidPath.Visibility =
                textBlockInvalidPath.Visibility = Visibility.Visible;
                return;
            }
            
            imageInvalidPath.Visibility =
            textBlockInvalidPath.Visibility = Visibility.Hidden;

            // Only starts the request; progress and the result arrive later through
            // LicenseManagementEvent and Information_Updated.
            DataManagement.Proxy_ProcessRequest(textBoxReqFile.Text);
        }

        private static void OnSaveRspFile(Object obj)
        {
            if (DataManagement.IsManagingLicense)
            {
                return;
            }
            SaveFileDialog sd = new SaveFileDialog();

            sd.FileName = "ActivationResponse.bin";
            sd.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
            sd.FilterIndex = 1;
            sd.RestoreDirectory = true;

            if (sd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                DataManagement.Proxy_ExportResponse(sd.FileName);
            }
        }
        
        private void ButtonQuit_Click(object sender, RoutedEventArgs e)
        {
            // ActivateStatus is static on DataManagement, so it is reset before closing and the
            // next window that reads it starts idle.
            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
            Close();
        }

        private void ButtonRetry_Click(object sender, RoutedEventArgs e)
        {
            // Resetting to None and then raising Click on Submit reruns ButtonSubmit_Click with
            // the same path, including its busy and file checks.
            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;

            RoutedEventArgs routedEventArgs = new RoutedEventArgs(ButtonBase.ClickEvent);
            buttonSubmit.RaiseEvent(routedEventArgs);
        }


		#region Information_Updated

        /// <summary>
        /// The event's sender carries the action type, so it is cast to eActionType for logging and
        /// dispatch, and only the two proxy actions reach the dialog. BeginInvoke queues
        /// OnRefreshDialog on the window's UI thread without waiting, because the controls it
        /// touches belong to that thread.
        /// </summary>
        private void Information_Updated(object sender, NotificationEventArgs e)
        {
            LogManagement.Debug(((DataManagement.eActionType)sender).ToString());
            switch ((DataManagement.eActionType)sender)
            {

               
                case DataManagement.eActionType.ProxyProcessRequest:
	            case DataManagement.eActionType.ProxyExportResponse:
					{
						EventReceived updater = new EventReceived(OnRefreshDialog);
						this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updater, e.DataObject);
						break;
					}
                default:
                    break;
            }
        }

        #endregion

		#region Events

        private void OnRefreshDialog(Object param)
        {
            // The waiting animation bitmap is loaded once, on the first refresh.
            if (imageActivating.Bitmap == null)
            {
                imageActivating.Bitmap = ResourceExchange.ImageSourceToBitmap(ResourceExchange.KeyToResource("detectprocess.waiting"));
            }
            // While Activating, only a progress message is set, chosen by which proxy action is
            // running; any other ActionType leaves the earlier text.
            if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating)
            {
                if (DataManagement.ActionType == DataManagement.eActionType.ProxyProcessRequest)
                {
                    textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("proxyprocdialog.info.submitting");
                }
                else if(DataManagement.ActionType == DataManagement.eActionType.ProxyExportResponse)
                {
                    textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("proxyprocdialog.info.downloading");
                }
                textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
            else if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
            {
                LCResult lcResult = DataManagement.ActivationResult;

                if (lcResult == LCResult.LCERR_SUCCESSFUL)
                {
                    // After a successful request the user is asked where to save the response.
                    // Choosing a file starts Proxy_ExportResponse. Cancelling resets
                    // ActivateStatus to None, so UpdateRequestElements below returns to the import
                    // grid.
                    if (DataManagement.ActionType == DataManagement.eActionType.ProxyProcessRequest)
                    {
                        SaveFileDialog sd = new SaveFileDialog();

                        sd.FileName = "ActivationResponse.bin";
                        sd.Filter = "bin files (*.bin)|*.bin|All files (*.*)|*.*";
                        sd.FilterIndex = 1;
                        sd.RestoreDirectory = true;

                        if (sd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            DataManagement.Proxy_ExportResponse(sd.FileName);
                        } 
                        else 
                        {
                            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
                        }
                    }
                    textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("proxyprocdialog.info.lcresult.success");
                    textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                    imageActivateResult.Source = ResourceExchange.UriToImageSource(ResourceExchange.KeyToResource("detectresult.success"));
                }
                else
                {
                    // Any other result code goes to DisplayLCResultErrors together with the same
                    // text block and result image.
                    DisplayLCResultErrors(DataManagement.ActivationResult, textBlockSetActivateResult, imageActivateResult);
                }
            }
            
            UpdateRequestElements();
        }
        #endregion

        #region Function

        private void UpdateRequestElements()
        {
            // Example: Activated with LCERR_NO_INTERNET shows the result grid and image, hides OK,
            // and shows Retry and Cancel. With LCERR_SUCCESSFUL instead, OK shows and Retry and
            // Cancel hide.
            gridImportRequestResult.Visibility = (DataManagement.ActivateStatus != DataManagement.eActivateStatus.None) ? Visibility.Visible : Visibility.Hidden;
            // Collapsed rather than Hidden, so the import grid gives up its layout space while the
            // result grid shows.
            gridImportRequest.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) ? Visibility.Visible : Visibility.Collapsed;
            imageActivating.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating) ? Visibility.Visible : Visibility.Hidden;
            imageActivateResult.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) ? Visibility.Visible : Visibility.Hidden;
            buttonOk.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) && (DataManagement.ActivationResult != LCResult.LCERR_NO_INTERNET)) ? Visibility.Visible : Visibility.Hidden;
            buttonRetry.Visibility = (DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? Visibility.Visible : Visibility.Hidden;
            buttonCancel.Visibility = (DataManagement.ActivationResult == LCResult.LCERR_NO_INTERNET) ? Visibility.Visible : Visibility.Hidden;
            
            // Submit is enabled only while idle with a non-empty path, which overrides whatever
            // textBoxReqFile_TextChanged last set.
            buttonSubmit.IsEnabled = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) && (textBoxReqFile.Text.Length > 0));
        }
        #endregion

    }
}
