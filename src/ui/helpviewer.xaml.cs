/*
 * Shows a culture-specific help page in the window's embedded web browser. Navigate calls
 * FindHelpFile, which builds the file path from a resource format pattern, the executing
 * assembly's directory and a culture name, and stores it in defaultURL. If no file is found, the
 * window is closed and no navigation happens.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.VisualBasic.ApplicationServices;
using dalnenix.lc.utils;
using System.Reflection;

namespace dalnenix.lc.ui
{
    /// <summary>
    /// Interaction logic for helpviewer.xaml
    /// </summary>
    public partial class HelpViewer : BasicWindow
    {        
        /// <summary>
        /// Holds the help file path chosen by FindHelpFile; while it is null, Navigate skips
        /// navigation.
        /// </summary>
        private String defaultURL;
        #region Constructor
        /// <summary>
        /// Help Viewer constructor
        /// </summary>
        public HelpViewer()
        {
            InitializeComponent();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// method to navigate to proper help file according to locale
        /// </summary>
        public void Navigate()
        {
            // Any failure in lookup or navigation is logged in full and closes this window instead
            // of propagating.
            try
            {
                //Search for proper help file
                FindHelpFile();
                if (defaultURL != null)
                {
                    // RelativeOrAbsolute lets the local file path be accepted as a Uri.
                    Uri uri = new Uri(defaultURL, UriKind.RelativeOrAbsolute);
                    webBrowser.Navigate(uri);
                }
            }
            catch (Exception ex)
            {
                LogManagement.Warning(Utilities.ToFullString(ex));
                WindowManagement.Close(this.GetType());
            }
        }
        #endregion

        #region Protected Methods
        protected void FindHelpFile()
        {
            // The resource value is a format pattern whose {0} receives a culture name; for a
            // pattern "help\{0}.html" and culture "fr-FR", the result is "help\fr-FR.html".
            string strDefaultHelpRelativePath = ResourceExchange.KeyToResource("helpviewer.defaulturl");
            // Without a pattern, defaultURL is left unassigned.
            if (string.IsNullOrEmpty(strDefaultHelpRelativePath) == true) return;
            //Get root path of application
            AssemblyInfo ass = new AssemblyInfo(Assembly.GetExecutingAssembly());
            string strDefaultHelpFilename = ass.DirectoryPath + string.Format(strDefaultHelpRelativePath, ResourceExchange.CurrentCulture);
            if (File.Exists(strDefaultHelpFilename) == false)
            {
                //try default culture
                LogManagement.Warning("Help web page({0}) cannot be found, show as default culture: {1}",
                    ResourceExchange.CurrentCulture, ResourceExchange.DefaultCulture);
                // Falls back to the default culture's file when the current culture has none.
                strDefaultHelpFilename = ass.DirectoryPath + string.Format(strDefaultHelpRelativePath, ResourceExchange.DefaultCulture);
                if (File.Exists(strDefaultHelpFilename) == false)
                {
                    LogManagement.Warning("Help web page cannot be found: {0}", strDefaultHelpFilename);
                    // With neither file present, the window closes and defaultURL is not assigned.
                    WindowManagement.Close(this.GetType());
                    return;
                }
            }
            defaultURL = strDefaultHelpFilename;
        }
        #endregion
    }
}
