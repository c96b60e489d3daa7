using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace dalnenix.lc.ui.control
{
    /// <summary>
    /// The tray icon as a WPF element. It owns a TrayIconComponent and shows the menu, the tooltip
    /// and the balloon that it is handed, each directly in a Popup.
    /// </summary>
    public class TrayIcon : FrameworkElement, IDisposable
    {
        private readonly TrayIconComponent component = new TrayIconComponent();
        private readonly Popup menuPopup = new Popup { Placement = PlacementMode.Mouse, StaysOpen = false };
        private readonly Popup tooltipPopup = new Popup { Placement = PlacementMode.Mouse };
        private readonly Popup balloonPopup = new Popup { Placement = PlacementMode.AbsolutePoint, AllowsTransparency = true };
        private readonly DispatcherTimer balloonTimer = new DispatcherTimer();

        public event RoutedEventHandler TrayMouseDoubleClick;
        public event RoutedEventHandler BalloonClosed;

        public TrayIcon()
        {
            this.Visibility = Visibility.Collapsed;
            component.MouseDoubleClick += (sender, e) => Raise(TrayMouseDoubleClick);
            component.MouseClick += Component_MouseClick;
            component.PopupOpen += (sender, e) => tooltipPopup.IsOpen = true;
            component.PopupClose += (sender, e) => tooltipPopup.IsOpen = false;
            balloonTimer.Tick += BalloonTimer_Tick;
        }

        /// <summary>
        /// Setting an icon puts it in the tray.
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get { return component.Icon; }
            set
            {
                component.Icon = value;
                component.Visible = true;
            }
        }

        /// <summary>
        /// A right click opens the menu only while this is set. A plain property, read from worker
        /// threads too.
        /// </summary>
        public bool MenuEnabled { get; set; }

        public UIElement Menu
        {
            get { return menuPopup.Child; }
            set { menuPopup.Child = value; }
        }

        public UIElement Tooltip
        {
            get { return tooltipPopup.Child; }
            set { tooltipPopup.Child = value; }
        }

        public UIElement Balloon
        {
            get { return balloonPopup.Child; }
            set { balloonPopup.Child = value; }
        }

        /// <summary>
        /// Shows the balloon above the tray for the given time, then raises BalloonClosed.
        /// </summary>
        public void ShowPopupBalloon(PopupAnimation animation, int milliseconds)
        {
            balloonTimer.Stop();
            balloonPopup.PopupAnimation = animation;
            balloonPopup.HorizontalOffset = SystemParameters.WorkArea.Right;
            balloonPopup.VerticalOffset = SystemParameters.WorkArea.Bottom;
            balloonPopup.IsOpen = true;
            balloonTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
            balloonTimer.Start();
        }

        /// <summary>
        /// Takes the icon out of the tray.
        /// </summary>
        public void Dispose()
        {
            balloonTimer.Stop();
            menuPopup.IsOpen = tooltipPopup.IsOpen = balloonPopup.IsOpen = false;
            component.Visible = false;
            component.Dispose();
        }

        private void Component_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right && MenuEnabled)
            {
                tooltipPopup.IsOpen = false;
                menuPopup.IsOpen = true;
            }
        }

        private void BalloonTimer_Tick(object sender, EventArgs e)
        {
            balloonTimer.Stop();
            balloonPopup.IsOpen = false;
            Raise(BalloonClosed);
        }

        private void Raise(RoutedEventHandler handler)
        {
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }
    }
}
