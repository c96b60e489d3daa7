/*
 * Shows a tray balloon whose icon, title and message are set from outside, with the title and
 * message given as resource arrays rather than as text. Each array holds a resource key at index
 * 0, followed by its format arguments. The setters resolve the array through
 * ResourceExchange.KeyToResource and remember it only when the lookup succeeds. SwitchLanguage can
 * then resolve the same arrays again for the new culture.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for NotifyBalloon.xaml
    /// </summary>
    public partial class NotifyBalloon : UserControl
    {
        public NotifyBalloon()
        {
            InitializeComponent();
        }

        #region Properties
		public System.Windows.Media.ImageSource IconSource { set {
            utils.LogManagement.Trace(((value==null) ? null : value.ToString() ));
                iconTitle.Source = value; } }
		private object[] captionUri = null;
        /// <summary>
        /// An array like { "balloon.title.upgradefailed" } gives an empty argument list, while {
        /// key, 5 } passes 5 as the single argument. A null or empty array, or a key with no
        /// resource, leaves both the shown title and the stored array unchanged.
        /// </summary>
        public object[] CaptionUri { set {
            utils.LogManagement.Trace(((value==null) ? null : value.ToString() ));
                    if (value==null || value.Length<1) return;
                    String keyword = value[0] as String;
					object[] param = new object[value.Length-1];
					Array.Copy(value, 1, param, 0, param.Length);
					String text = null;
                    if ((text=utils.ResourceExchange.KeyToResource(keyword, param))==null) return;
                    this.captionUri = value;
                    textBlockTitle.Text = text; } }
		private object[] descriptionUri = null;
        public object[] DescriptionUri { set {
            utils.LogManagement.Trace(((value==null) ? null : value.ToString() ));
                    if (value==null || value.Length<1) return;
                    String keyword = value[0] as String;
					object[] param = new object[value.Length-1];
					Array.Copy(value, 1, param, 0, param.Length);
					String text = null;
                    if ((text=utils.ResourceExchange.KeyToResource(keyword, param))==null) return;
                    this.descriptionUri = value;
                    textBlockMessage.Text = text; } }
        #endregion

		#region Interfaces
		/// <summary>
		/// Re-resolves only the arrays stored by the setters; while a field is still null, its text
		/// block keeps whatever it last showed.
		/// </summary>
		public void SwitchLanguage() {
                                if (captionUri!=null)
                                {
                                    String keyword = captionUri[0] as String;
					                object[] param = new object[captionUri.Length-1];
					                Array.Copy(captionUri, 1, param, 0, param.Length);
					                textBlockTitle.Text = utils.ResourceExchange.KeyToResource(keyword, param);
                                }
                                if (descriptionUri!=null)
                                {
                                    String keyword = descriptionUri[0] as String;
					                object[] param = new object[descriptionUri.Length-1];
					                Array.Copy(descriptionUri, 1, param, 0, param.Length);
					                textBlockMessage.Text = utils.ResourceExchange.KeyToResource(keyword, param); } }
		#endregion
	}
}
