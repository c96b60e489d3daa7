using System;
using System.Windows;
using System.Windows.Controls;
using dalnenix.lc.utils;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// About.xaml 的交互逻辑
    /// </summary>
    public partial class About : BasicWindow
    {
        public About()
        {
            InitializeComponent();
        }

        #region Handle events

        /// <summary>
        /// Closing goes through WindowManagement by window type rather than calling Close on this
        /// instance.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            WindowManagement.Close(typeof(About));
        }

        #endregion //Handle events

        #region IWindow Members

        /// <summary>
        /// The param array is ignored; all three texts come from the executing assembly's
        /// attributes.
        /// </summary>
        public override void SetParam(object[] param)
        {
            Microsoft.VisualBasic.ApplicationServices.AssemblyInfo assInfo = new Microsoft.VisualBasic.ApplicationServices.AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
            textBlockName.Text = assInfo.Description;
            textBlockVersion.Text = ResourceExchange.KeyToResource("about.version", assInfo.Version.ToString());
            textBlockCopyright.Text = assInfo.Copyright;
        }

        public override void SwitchLanguage()
        {
            Microsoft.VisualBasic.ApplicationServices.AssemblyInfo assInfo = new Microsoft.VisualBasic.ApplicationServices.AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
            textBlockName.Text = assInfo.Description;
            textBlockVersion.Text = ResourceExchange.KeyToResource("about.version", assInfo.Version.ToString());
            textBlockCopyright.Text = assInfo.Copyright;
        }
        #endregion //IWindow Members
    }
}
