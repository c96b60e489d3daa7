/*
 * Either checks whether an activation key already exists or exports a request file, then lets the
 * user confirm with OK. The constructor arguments decide which: with no request file name,
 * Window_Initialized calls License_ActivationKeyExists, otherwise License_ExportRequest with the
 * key and file name. Results arrive through the static LicenseManagementEvent. Information_Updated
 * queues OnRefreshDialog, or an automatic OK click, onto the UI thread, and UpdateRequestElements
 * turns ActivateStatus and LicenseKeyStatus into the visible parts. OK closes with DialogResult
 * true, after validating the typed key when LicenseKeyStatus is With.
 */
using System;
using System.Windows;
using dalnenix.lc.ui.control;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using dalnenix.lc.utils;
using ToolTip = System.Windows.Controls.ToolTip;
using Button = System.Windows.Controls.Button;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// ReqKeyDialog.xaml 的互動邏輯
    /// </summary>
    public partial class ReqKeyDialog : BasicWindow
    {
        private string activationKey = "";
        private string requestFileName = "";
                
        public ReqKeyDialog()
        {
            InitializeComponent();
        }

        public ReqKeyDialog(string Key, string FileName)
        {
            // Stored before InitializeComponent builds the window, so they are already set for
            // Window_Initialized, which picks the operation from RequestFileName.
            ActivationKey = Key;
            RequestFileName = FileName;
            InitializeComponent();
        }
        
        public String ActivationKey
        {
            get { return activationKey; }
            set { activationKey = value; }
        }

        public String RequestFileName
        {
            get { return requestFileName; }
            set { requestFileName = value; }
        }
        private void Window_Initialized(object sender, EventArgs e)
        {
            DataManagement.LicenseManagementEvent += new NotificationEventHandler(Information_Updated);
            activationKeyControl.ValidationKeyChanged += new ActivationKeyControl.KeyChangedHandler(activationKeyControl_ValidationKeyChanged);
            
            // The result area shows from the start, and OK stays disabled until the operation
            // reports back or a valid key is typed.
            gridExportRequestKey.Visibility = Visibility.Collapsed;
            gridExportRequestResult.Visibility = Visibility.Visible;

            buttonOk.IsEnabled = false;
            
            // An empty name, as left by the parameterless constructor, means only the key check
            // runs.
            if (RequestFileName.Length == 0)
			{
                DataManagement.License_ActivationKeyExists(sender);
			}
			else
			{
                DataManagement.License_ExportRequest(ActivationKey, RequestFileName);
            }
        }

        private void activationKeyControl_ValidationKeyChanged(object sender, Boolean isValid)
        {
            // Copies the key control's own validity result to OK.
            buttonOk.IsEnabled = isValid;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            DataManagement.LicenseManagementEvent -= new NotificationEventHandler(Information_Updated);
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // OK is disabled before validation, so an invalid key returns with it still disabled
            // until the key control reports a change. When LicenseKeyStatus is not With, no key is
            // read and ActivationKey keeps its constructor value.
            buttonOk.IsEnabled = false;
            String s = "";
            if (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.With)
	        {
	            s = activationKeyControl.getActivationKey();
	            if (!KeyManagement.validate_activecode(s))
	            {
	                return;
                }
                activationKey = s;
            }
            // Setting DialogResult closes a window shown with ShowDialog and returns this value to
            // the caller.
            DialogResult = true;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

		#region Information_Updated

        private void Information_Updated(object sender, NotificationEventArgs e)
        {
            LogManagement.Debug(((DataManagement.eActionType)sender).ToString());
            
            switch ((DataManagement.eActionType)sender)
            {
                case DataManagement.eActionType.ActivationKeyExists:
					{
						// A completed check that needs no key (Without) turns straight into an
						// automatic OK click, with the status first set to Activating; the refresh
						// is skipped in that case. Any other completed check resets to None, so
						// the key entry grid can show.
						if((DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) && (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.Without))
						{
                            DataManagement.ActivateStatus = DataManagement.eActivateStatus.Activating;
							EventReceived invoker = new EventReceived(OnRaiseButtonOkEvent);
							this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, invoker, e.DataObject);
							break;
						}
						else if(DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
						{
                            DataManagement.ActivateStatus = DataManagement.eActivateStatus.None;
						}
						EventReceived updater = new EventReceived(OnRefreshDialog);
						this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, updater, e.DataObject);
						break;
					}
                case DataManagement.eActionType.ExportRequest:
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

        private void OnRaiseButtonOkEvent(Object param)
        {
            // Raising Click runs ButtonOk_Click directly; with LicenseKeyStatus Without it skips
            // key reading and sets DialogResult true.
            RoutedEventArgs routedEventArgs = new RoutedEventArgs(ButtonBase.ClickEvent);
            buttonOk.RaiseEvent(routedEventArgs);
        }

		private void OnRefreshDialog(Object param)
        {
            // The waiting animation bitmap is loaded once, on the first refresh.
            if (imageActivating.Bitmap == null)
            {
                imageActivating.Bitmap = ResourceExchange.ImageSourceToBitmap(ResourceExchange.KeyToResource("detectprocess.waiting"));
            }

            if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating)
            {
                textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("reqkeydialog.info.exporting");
                textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            }
            else if (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated)
            {
                LCResult lcResult = DataManagement.ActivationResult;

                if (lcResult == LCResult.LCERR_SUCCESSFUL)
                {
                    textBlockSetActivateResult.Text = ResourceExchange.KeyToResource("reqkeydialog.info.lcresult.success") ;
                    textBlockSetActivateResult.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                    imageActivateResult.Source = ResourceExchange.UriToImageSource(ResourceExchange.KeyToResource("detectresult.success"));

                    // After a successful key check that needs no key, OK is clicked at once, the
                    // same way OnRaiseButtonOkEvent does it.
                    if (DataManagement.ActionType == DataManagement.eActionType.ActivationKeyExists && DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.Without)
                    {
                        buttonOk.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    }
                }
                else
                {
                    DisplayLCResultErrors(DataManagement.ActivationResult, textBlockSetActivateResult, imageActivateResult);
                }
            }
            
            UpdateRequestElements();
        }
        #endregion

        #region Function

        private void UpdateRequestElements()
        {
            // Example: None with LicenseKeyStatus With shows the key entry grid and collapses the
            // result grid. Activated shows the result grid, the result image and buttonOk2.
            gridExportRequestKey.Visibility = ((DataManagement.ActivateStatus == DataManagement.eActivateStatus.None) && (DataManagement.LicenseKeyStatus == DataManagement.eLicenseKeyStatus.With)) ? Visibility.Visible : Visibility.Collapsed;
            gridExportRequestResult.Visibility = (DataManagement.ActivateStatus != DataManagement.eActivateStatus.None) ? Visibility.Visible : Visibility.Collapsed;
            imageActivating.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activating) ? Visibility.Visible : Visibility.Hidden;
            imageActivateResult.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) ? Visibility.Visible : Visibility.Hidden;
            buttonOk2.Visibility = (DataManagement.ActivateStatus == DataManagement.eActivateStatus.Activated) ? Visibility.Visible : Visibility.Hidden;

            // OK is disabled only when a key may be needed and the control's text is empty. With
            // Without it is always enabled here, and with a non-empty key it is enabled even
            // before validation.
            buttonOk.IsEnabled = !((DataManagement.LicenseKeyStatus != DataManagement.eLicenseKeyStatus.Without) && (activationKeyControl.getActivationKey().Length <= 0));
        }
        #endregion
    }
}
