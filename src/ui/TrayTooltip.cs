/*
 * Builds the tray tooltip from an icon, a title resolved from a resource array, and a stack of
 * text rows, one per description array. Every array has the same form: a resource key at index 0,
 * followed by its format arguments. The setters keep only the arrays whose text resolved.
 * SwitchLanguage rebuilds the title and every row from those arrays after a culture change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for TrayTooltip.xaml
    /// </summary>
    public partial class TrayTooltip : UserControl
    {
        public TrayTooltip()
        {
            InitializeComponent();
        }

        #region Properties
		public System.Windows.Media.ImageSource IconSource { set {
            utils.LogManagement.Trace(((value==null) ? null : value.ToString() ));
                imageTitle.Source = value; } }
		private object[] captionUri = null;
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
		private IList<object[]> descriptionUris = null;
        /// <summary>
        /// A null list changes nothing; any other list clears all rows and rebuilds them from
        /// scratch. A null or empty entry ends the whole setter, so later entries are neither shown
        /// nor stored. An entry whose key has no resource is logged and skipped, and the rest still
        /// load. Only entries that produced a row are kept for SwitchLanguage.
        /// </summary>
        public IList<object[]> DescriptionUris { set {
            utils.LogManagement.Trace(((value==null) ? null : value.ToString() ));
                    if (value==null) return;
                    ResetTipItems();
                    if (descriptionUris!=null) descriptionUris.Clear();
                    else descriptionUris = new List<object[]>();
                    foreach (var v in value)
                    {
                        if (v==null || v.Length<1) return;
                        try
                        {
                            AddTipItem(v);
                            descriptionUris.Add(v);
                        }
                        catch (Exception err) { utils.LogManagement.Warning(utils.Utilities.ToFullString(err)); }
                    }} }
        #endregion
		#region Interfaces
		public void SwitchLanguage() {
                                if (captionUri!=null)
                                {
                                    String keyword = captionUri[0] as String;
					                object[] param = new object[captionUri.Length-1];
					                Array.Copy(captionUri, 1, param, 0, param.Length);
					                textBlockTitle.Text = utils.ResourceExchange.KeyToResource(keyword, param);
                                }
                                if (descriptionUris!=null)
                                {
                                    ResetTipItems();
                                    // Each stored entry becomes a new row carrying the current
                                    // culture's text.
                                    foreach (var v in descriptionUris)
                                    {
                                        AddTipItem(v);
                            }} }
		#endregion
		#region Protected
		/// <summary>
		/// Throws ArgumentException when the key has no resource, which is how the DescriptionUris
		/// setter decides to skip an entry; each successful call appends one wrapped 11-point Arial
		/// row to containerItems.
		/// </summary>
		protected void AddTipItem(object[] descUri)
        {
            String keyword = descUri[0] as String;
            object[] param = new object[descUri.Length-1];
			Array.Copy(descUri, 1, param, 0, param.Length);
			String text = null;
            if ((text=utils.ResourceExchange.KeyToResource(keyword, param))==null) throw new ArgumentException("Not found related resource for " + descUri[0]);
            TextBlock tb = new TextBlock();
            tb.FontFamily = new FontFamily("Arial");
			tb.FontSize = 11;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.Text = text;
            containerItems.Children.Add(tb);
        }
        protected void ResetTipItems()
        {
            containerItems.Children.Clear();
        }
        #endregion
}
}
