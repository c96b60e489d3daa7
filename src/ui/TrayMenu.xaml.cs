/*
 * Implements a tray menu of four buttons that open the main window, a login server, help and an
 * about window. The labels come from resource keys in SwitchLanguage, which then invalidates
 * layout so that MeasureOverride runs and gives all four buttons the width of the widest label.
 * The Loaded handler sets the common width once more from the measured widths. Each click handler
 * starts its action and then closes the hosting Popup. The login server and about actions are
 * queued on the Dispatcher, so they run after the handler returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using dalnenix.lc.utils;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for TrayMenu.xaml
    /// </summary>
    public partial class TrayMenu : UserControl
    {
        public TrayMenu()
        {
            // Must come before SwitchLanguage, because the button fields are only set once the
            // XAML is loaded.
            InitializeComponent();
            SwitchLanguage();
        }

        /// <summary>
        /// Can be called again after a language change. It expects each button's Content to be a
        /// TextBlock; any other content makes the cast yield null and the assignment throws.
        /// </summary>
        public void SwitchLanguage()
        {
            (buttonOpenMain.Content as TextBlock).Text = ResourceExchange.KeyToResource("menu.content.mainwnd");
            (buttonLoginServer.Content as TextBlock).Text = ResourceExchange.KeyToResource("menu.content.login");
            (buttonHelp.Content as TextBlock).Text = ResourceExchange.KeyToResource("menu.content.help");
            (buttonAbout.Content as TextBlock).Text = ResourceExchange.KeyToResource("menu.content.about");
            // Without this, the buttons would keep widths sized for the previous labels until
            // something else triggered a layout pass.
            this.InvalidateMeasure();
        }

        /// <summary>
        /// Sizes every button to the desired width of the widest text before the base layout runs,
        /// so the common width holds through each measure pass. Each TextBlock is invalidated
        /// first so that labels changed by SwitchLanguage are measured again.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            (buttonOpenMain.Content as TextBlock).InvalidateMeasure();
            (buttonOpenMain.Content as TextBlock).Measure(availableSize);
            (buttonLoginServer.Content as TextBlock).InvalidateMeasure();
            (buttonLoginServer.Content as TextBlock).Measure(availableSize);
            (buttonHelp.Content as TextBlock).InvalidateMeasure();
            (buttonHelp.Content as TextBlock).Measure(availableSize);
            (buttonAbout.Content as TextBlock).InvalidateMeasure();
            (buttonAbout.Content as TextBlock).Measure(availableSize);

            // Starts from the first label and only grows, so the result is never narrower than any
            // label.
            double width = (buttonOpenMain.Content as TextBlock).DesiredSize.Width;
            width = Math.Max(width, (buttonLoginServer.Content as TextBlock).DesiredSize.Width);
            width = Math.Max(width, (buttonHelp.Content as TextBlock).DesiredSize.Width);
            width = Math.Max(width, (buttonAbout.Content as TextBlock).DesiredSize.Width);

            buttonOpenMain.Width = width;
            buttonLoginServer.Width = width;
            buttonHelp.Width = width;
            buttonAbout.Width = width;

            // The base pass measures the children with the button widths already fixed.
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Runs after the first layout, so ActualWidth holds the widths set in MeasureOverride. The
        /// widest one is applied to all four, e.g. 80, 120, 95 and 60 give 120 for every button.
        /// </summary>
        private void TrayMenu_Loaded(object sender, RoutedEventArgs e)
        {
            double width;

            width = buttonOpenMain.ActualWidth;
            // On a tie, the current value is kept; the result is the same either way.
            width = ((width > buttonLoginServer.ActualWidth) ? width : buttonLoginServer.ActualWidth);
            width = ((width > buttonHelp.ActualWidth) ? width : buttonHelp.ActualWidth);
            width = ((width > buttonAbout.ActualWidth) ? width : buttonAbout.ActualWidth);

            buttonOpenMain.Width = width;
            buttonLoginServer.Width = width;
            buttonHelp.Width = width;
            buttonAbout.Width = width;
        }

        private void ButtonOpenMain_Click(object sender, RoutedEventArgs e)
        {
            // The main window is brought forward before the popup closes.
            WindowManagement.ShowAndActivateDialog(Application.Current.MainWindow);
            CloseMenu();
        }

        private void ButtonLoginServer_Click(object sender, RoutedEventArgs e)
        {
            // Queued at Normal priority with a null argument, so OpenLoginServer receives null and
            // runs after this handler has closed the menu.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new EventReceived(OpenLoginServer), null);
            CloseMenu();
        }

        private void ButtonHelp_Click(object sender, RoutedEventArgs e)
        {
            // The result of CreateOrOpen is cast to HelpViewer and used directly, so it must be a
            // HelpViewer here.
            HelpViewer helpViewer = WindowManagement.CreateOrOpen(typeof(HelpViewer), true) as HelpViewer;
            helpViewer.Navigate();
            CloseMenu();
        }

        private void ButtonAbout_Click(object sender, RoutedEventArgs e)
        {
            EventReceived eventHandler = new EventReceived(PopupAboutWnd);
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, eventHandler, null);
            CloseMenu();
        }

        /// <summary>
        /// A non-null param is treated as a string to start. A null param shows a notice and
        /// returns the user to the main window instead.
        /// </summary>
        private void OpenLoginServer(object param)
        {
            if (param != null)
            {
                try
                {
                    System.Diagnostics.Process.Start(param as string);
                }
                catch (Exception ex)
                {
                    // Start failures are logged and not rethrown, so the dispatcher callback never
                    // surfaces an exception.
                    LogManagement.Error(ex.ToFullString());
                }
            }
            else
            {
                MessageBox.Show(ResourceExchange.KeyToResource("menu.info.loginserver.urlisrequired"), ResourceExchange.KeyToResource("menu.loginserver.title"), MessageBoxButton.OK, MessageBoxImage.Information);
                WindowManagement.ShowAndActivateDialog(Application.Current.MainWindow);
            }
        }

        private void PopupAboutWnd(object param)
        {
            WindowManagement.CreateOrOpen(typeof(About), true);
        }

        /// <summary>
        /// Only acts when the menu's direct parent is a Popup; under any other parent this does
        /// nothing.
        /// </summary>
        private void CloseMenu()
        {
            Popup popup = this.Parent as Popup;
            if (popup != null)
                popup.IsOpen = false;
        }
    }
}
