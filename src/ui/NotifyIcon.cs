/*
 * Runs the tray icon window, keeping the icon, tooltip and popup balloon in step with license
 * events and opening the main window on a double click. License events arrive through
 * DataManagement.LicenseManagementEvent and are queued on the window's dispatcher before any
 * control is touched. A ViewLicenseFile action refreshes the icon and tooltip and then asks for a
 * balloon, and a disabled tray menu is turned back on by a timer. Each closed balloon calls
 * UpdateBalloon again, so balloons follow one another while DataManagement.NextBalloon reports a
 * reason other than BR_NONE.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for NotifyIcon.xaml
    /// </summary>
    public partial class NotifyIcon : BasicWindow
    {
        public NotifyIcon()
        {
            InitializeComponent();
        }
        #region Interface
        public override void SwitchLanguage()
        {
            trayBalloon.SwitchLanguage();
            trayTooltip.SwitchLanguage();
            trayMenu.SwitchLanguage();
        }
        #endregion
        #region Events
        private void Window_Initialized(object sender, EventArgs e)
        {
            utils.DataManagement.LicenseManagementEvent += new utils.NotificationEventHandler(Info_Updated);
            trayIcon.TrayMouseDoubleClick += new RoutedEventHandler(Icon_DoubleClicked);
            trayIcon.BalloonClosed += new RoutedEventHandler(Balloon_Closed);
        }
        /// <summary>
        /// Removing freshly built delegates works because delegate equality compares target and
        /// method, so the handlers added in Window_Initialized are the ones detached.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            utils.DataManagement.LicenseManagementEvent -= new utils.NotificationEventHandler(Info_Updated);
            utils.LogManagement.Info("Notification icon is closed.");
            if (trayIcon != null)
            {
                trayIcon.TrayMouseDoubleClick -= new RoutedEventHandler(Icon_DoubleClicked);
                trayIcon.BalloonClosed -= new RoutedEventHandler(Balloon_Closed);

                trayIcon.Dispose();
            }
        }
        private void Icon_DoubleClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                utils.WindowManagement.ShowAndActivateDialog(Application.Current.MainWindow);
            }
            catch (Exception err)
            {
                utils.LogManagement.Fatal("Error occurred while double clicked quickly, " + utils.Utilities.ToFullString(err));
            }
        }
        private void Balloon_Closed(object sender, RoutedEventArgs e)
        {
            UpdateBalloon();
        }
        private void Info_Updated(object sender, dalnenix.lc.utils.NotificationEventArgs e)
        {
            // The action type travels in the sender argument, not in the event args.
            var action = (dalnenix.lc.utils.DataManagement.eActionType)sender;
            // update tray icon, tooltip related to license management
            if (action == dalnenix.lc.utils.DataManagement.eActionType.ViewLicenseFile)
            {
                utils.EventReceived notifyFunc = new utils.EventReceived(UpdateTrayIcon);
                // Queued at Normal priority on this window's dispatcher so the tray controls are
                // updated on their own thread; e.DataObject is handed to UpdateTrayIcon, which
                // does not read it.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, notifyFunc, e.DataObject);
            }
            // Starts at most one timer per window, and only while the menu is disabled; its
            // callback turns the menu back on after 6 seconds.
            if (!trayIcon.MenuEnabled && !dalnenix.lc.utils.SafetyTimer.IsRunning(this))
            {
				dalnenix.lc.utils.SafetyTimer.StartTimer(new dalnenix.lc.utils.SafetyTimer.EventCallback(Status_Updated), 1, new TimeSpan(6 * dalnenix.lc.utils.SafetyTimer.UNIT_SECOND), this);
            }
        }
        private void Status_Updated(object sender, utils.SafetyTimer.TimerEventArgs e)
        {
            utils.EventReceived notifyFunc = new utils.EventReceived(UpdateStatus);
            // The timer callback does not touch the menu itself; it queues UpdateStatus on the
            // dispatcher, and UpdateStatus sets MenuEnabled back to true.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, notifyFunc, e.data);
        }
        #endregion
        #region Protected
        protected void UpdateStatus(object param)
        {
            trayIcon.MenuEnabled = true;
        }
        public void UpdateTrayIcon(object param)
        {
            // Always takes the first image of iconList and an empty description list, so the
            // tooltip ends up with the upgrading caption and no description rows.
            int index = 0;
            IList<Object[]> items = new List<Object[]>();
            Object[] caption = new String[] { "trayicon.tooltip.title.upgrading" };
            var item = iconList.Items.GetItemAt(index) as Image;
            trayIcon.Icon = utils.ResourceExchange.ImageSourceToIcon(item.Source);
            trayTooltip.IconSource = item.Source;
            trayTooltip.CaptionUri = caption;
            trayTooltip.DescriptionUris = items;
            // Shows a balloon only if DataManagement.NextBalloon currently reports a reason.
            UpdateBalloon();
        }
        protected void UpdateBalloon()
        {
			try
			{
				var reason = dalnenix.lc.utils.DataManagement.NextBalloon;
				if (reason != dalnenix.lc.utils.BalloonManager.BalloonReason.BR_NONE)
				{
					// BR_DEVICE_STATUS sets only the icon and message, so the balloon keeps
					// whatever caption it showed before; a reason matching neither branch shows
					// the balloon with its previous content unchanged.
					if (reason == dalnenix.lc.utils.BalloonManager.BalloonReason.BR_DEVICE_STATUS)
					{
						trayBalloon.IconSource = utils.ResourceExchange.UriToImageSource(utils.ResourceExchange.KeyToResource("balloon.icon.warning"));
						trayBalloon.DescriptionUri = new String[] { "balloon.message.abouttoexpire" };
					}
					else if (reason == dalnenix.lc.utils.BalloonManager.BalloonReason.BR_DOWNLOAD_FAILURE)
					{
						trayBalloon.IconSource = utils.ResourceExchange.UriToImageSource(utils.ResourceExchange.KeyToResource("balloon.icon.error"));
						trayBalloon.CaptionUri = new String[] { "balloon.title.upgradefailed" };
						trayBalloon.DescriptionUri = new String[] { "balloon.message.upgradefailed" };
					}
					// Shown with a slide animation for 15000 ms; any exception from the lookups or
					// the display is swallowed by the empty catch, so a failed balloon leaves the
					// tray icon running.
					trayIcon.ShowPopupBalloon(PopupAnimation.Slide, 15000);
				}
			}
			catch (Exception) { }
        }
        #endregion
        #region Culture

        protected void ParseDataAsStatus(ref int trayIconIndex, ref Object[] tipCaption, ref IList<Object[]> tipItems)
        {
            tipItems.Clear();
        }
        #endregion
    }
}
