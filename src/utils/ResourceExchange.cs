/*
 * Handles language selection, a key=value configuration file, and conversions between resource
 * URIs, WPF images and System.Drawing types. The culture in use comes from the configuration's
 * "Local" key, else from a registry language id. Setting it persists the choice, saves application
 * settings and switches the current thread's cultures. UpdateCultureResource separately moves the
 * matching language dictionary to the end of the application's merged dictionaries.
 * LoadPropertyFromConf and SavePropertyToConf read and rewrite the whole UTF-16 file named by
 * Utilities.ConfFile, and LogManagement uses them for its own settings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

namespace dalnenix.lc.utils
{
    internal static class ResourceExchange
    {
        #region Properties

        public static string[] SupportedCultures
        {
            get
            {
                // Language dictionaries are recognised by a source beginning "res/lang/". After
                // that prefix is cut, Remove keeps the first five characters, so
                // "res/lang/de-DE.xaml" gives "de-DE".
                IList<string> supportedCulture = new List<string>();

                foreach (ResourceDictionary dictionary in Application.Current.Resources.MergedDictionaries)
                {
                    if (dictionary.Source.OriginalString.StartsWith("res/lang/"))
                    {
                        string culture = dictionary.Source.OriginalString.Remove(0, "res/lang/".Length);
                        culture = culture.Remove(".xaml".Length);
                        supportedCulture.Add(culture);
                    }
                }

                // Sorting gives callers the same order whatever the merge order of the
                // dictionaries.
                var result = from c in supportedCulture
                             orderby c
                             select c;

                return result.ToArray<string>();
            }
        }

        public static string DefaultCulture
        {
            get
            {
                return "en-US";
            }
        }

        public static string SetupCulture
        {
            get
            {
                // GetValue returns null when the key is missing and "" when only the value is
                // missing; both fall to the default branch and give en-US. The stored value must
                // be a string, or the cast throws.
                string lcid = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Intel\IES", "IES_LC_SETUP_LANGUAGE", "");

                string sc = "en-US";
                // Maps numeric Windows language ids to culture names. Any id not listed also
                // yields en-US.
                switch (lcid)
                {
                    case "1031":
                        sc = "de-DE";
                        break;
                    case "1033":
                        sc = "en-US";
                        break;
                    case "1034":
                        sc = "es-ES";
                        break;
                    case "1040":
                        sc = "it-IT";
                        break;
                    case "2058":
                        sc = "es-MX";
                        break;
                    case "1036":
                        sc = "fr-FR";
                        break;
                    case "1046":
                        sc = "pt-BR";
                        break;
					case "2052":
                        sc = "zh-CN";
                        break;
                    default:
                        break;
                }
                return sc;
            }
        }

        public static string CurrentCulture
        {
            get
            {
                // Precedence is the saved "Local" entry first, then the registry language, then
                // en-US.
                string culture = LoadCultureFromConf();
                if (!string.IsNullOrEmpty(culture))
                {
                    return culture;
                }

                if (!string.IsNullOrEmpty(SetupCulture))
                {
                    return SetupCulture;
                }

                if (!string.IsNullOrEmpty(DefaultCulture))
                {
                    return DefaultCulture;
                }

                return null;
            }

            set
            {
                // Use default culture when the value is not assigned.
                if (string.IsNullOrEmpty(value))
                {
                    value = DefaultCulture;
                }

                // Writing it here means the next CurrentCulture read returns it from the
                // configuration.
                SaveCultureToConf(value);

                try
                {
                    // A failure to save the application settings is logged and does not stop the
                    // culture switch.
                    NorvaVio.Properties.Settings.Default.Save();
                }
                catch (Exception e)
                {
                    LogManagement.Warning("Fail to save culture, " + e.ToFullString());
                }

                // CreateSpecificCulture turns a neutral name such as "de" into a specific culture
                // such as "de-DE". Both assignments affect only the calling thread.
                System.Threading.Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(value);
                System.Threading.Thread.CurrentThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Matching is by suffix, so "de-DE" finds "res/lang/de-DE.xaml". When nothing matches,
        /// en-US.xaml is tried, and null is returned if that is absent too.
        /// </summary>
        public static ResourceDictionary UpdateCultureResource(string culture)
        {
            string requestedResource = string.Format("{0}.xaml", culture);
            ResourceDictionary dictionary = Application.Current.Resources.MergedDictionaries.FirstOrDefault<ResourceDictionary>(d => d.Source.OriginalString.EndsWith(requestedResource));
            if (dictionary == null)
            {
                requestedResource = string.Format("{0}.xaml", DefaultCulture);
                dictionary = Application.Current.Resources.MergedDictionaries.FirstOrDefault<ResourceDictionary>(d => d.Source.OriginalString.EndsWith(requestedResource));
            }

            if (dictionary != null)
            {
                LogManagement.Info("Switch Language to " + dictionary.Source.OriginalString);
                // Removing and re-adding moves the dictionary to the end of MergedDictionaries.
                // WPF searches merged dictionaries from last to first, so its keys override the
                // same keys in other language files.
                Application.Current.Resources.MergedDictionaries.Remove(dictionary);
                Application.Current.Resources.MergedDictionaries.Add(dictionary);
            }

            return dictionary;
        }

        private static string LoadCultureFromConf()
        {
            string culture = LoadPropertyFromConf("Local");

            LogManagement.Debug("Exit, Culture: " + culture + "!");

            return culture;
        }

        private static void SaveCultureToConf(string culture)
        {
            LogManagement.Debug("Enter..." + culture);
            SavePropertyToConf("Local", culture);
        }

        public static string LoadPropertyFromConf(string keyword)
        {
            // keyword is trimmed before the try, so a null keyword throws to the caller instead of
            // being logged.
            keyword = keyword.Trim();
            string property = null;
            try
            {
                using (StreamReader streamReader = new StreamReader(Utilities.ConfFile, Encoding.Unicode))
                {
                    string confContent = string.Empty;
                    while ((confContent = streamReader.ReadLine()) != null)
                    {
                        confContent = confContent.Trim();
                        // Matching ignores letter case and surrounding spaces, and the key must be
                        // followed by "=" after optional spaces. For keyword "Log", a line
                        // "LogLevel=1" is skipped, while "  local = de-DE" gives "de-DE" for
                        // "Local". The first matching line wins.
                        if (confContent.StartsWith(keyword, StringComparison.OrdinalIgnoreCase))
                        {
                            confContent = confContent.Remove(0, keyword.Length).Trim();
                            if (confContent.StartsWith("=", StringComparison.OrdinalIgnoreCase))
                            {
                                property = confContent.Remove(0, "=".Length).Trim();
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable file is logged as a warning and returns null, the same
                // result as an absent key.
                LogManagement.Warning("Fail to parse [" + keyword + "] from " + Utilities.ConfFile + ", Detail:" + e.ToFullString());
            }

            return property;
        }

        public static void SavePropertyToConf(string keyword, string property)
        {
            keyword = keyword.Trim();
            LogManagement.Debug("Enter..." + keyword + ":" + property);
            try
            {
                // If configuration file is not found, create configuration file.
                if (!File.Exists(Utilities.ConfFile))
                {
                    // Opening and closing a writer is enough to create an empty file, so the
                    // reader below has a file to open.
                    StreamWriter fileWriter = new StreamWriter(Utilities.ConfFile, true, Encoding.Unicode);
                    fileWriter.Close();
                }

                string ouputContent;
                using (StreamReader streamReader = new StreamReader(Utilities.ConfFile, Encoding.Unicode))
                {
                    ouputContent = streamReader.ReadToEnd();
                }
                // keyword goes into the pattern unescaped, so keys must be plain text. A line
                // matches as the loader reads it: in any letter case, with spaces around the key.
                // ".*" consumes the "\r" and "\n*" the line break, so "Local=de-DE\r\n" is removed
                // whole.
                string restrPattern = "^[ \\t]*" + keyword + "[ \\t]*=.*\\n*";
                ouputContent = Regex.Replace(ouputContent, restrPattern, "", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                // The file is truncated and rewritten with the remaining lines, then the key is
                // appended. An updated key therefore always moves to the last line.
                using (StreamWriter streamWriter = new StreamWriter(Utilities.ConfFile, false, Encoding.Unicode))
                {
                    streamWriter.Write(ouputContent);

                    // property must be non-null. It is trimmed, so "de-DE " is stored as "de-DE".
                    var content = keyword + "=" + property.Trim();
                    streamWriter.WriteLine(content);

                    streamWriter.Flush();
                }
            }
            catch (Exception e)
            {
                LogManagement.Warning("Fail to save [" + keyword + "] to " + Utilities.ConfFile + ", Detail:" + e.ToFullString());
            }
        }

        public static string KeyToResource(this string key, params object[] args)
        {
            // TryFindResource returns null for an unknown key. Without args the result is then
            // null; with args a missing key makes string.Format throw.
            string format = Application.Current.TryFindResource(key) as string;
            if ((args == null) || (args.Length == 0))
            {
                return format;
            }
            else
            {
                // Formatting follows the current thread's culture, which the CurrentCulture setter
                // changes.
                return string.Format(CultureInfo.CurrentCulture, format, args);
            }
        }

        public static ImageSource UriToImageSource(this string imageUri)
        {
            if (imageUri == null)
            {
                return null;
            }

            // UriSource must be set between BeginInit and EndInit. The path is taken as relative
            // to the application.
            BitmapImage bmi = new BitmapImage();
            bmi.BeginInit();
            bmi.UriSource = new Uri(imageUri, UriKind.Relative);
            bmi.EndInit();

            return bmi;
        }

        public static System.Drawing.Icon ImageSourceToIcon(this ImageSource imageSource)
        {
            if (imageSource == null)
            {
                return null;
            }

            // Relies on the image source's string form being its URI, which GetResourceStream then
            // reads from the application's resources. A null stream is reported as
            // ArgumentException.
            Uri uri = new Uri(imageSource.ToString());
            var streamResource = Application.GetResourceStream(uri);
            if (streamResource == null)
            {
                throw new ArgumentException("Failed to parse the image source.");
            }

            return new System.Drawing.Icon(streamResource.Stream);
        }

        public static System.Drawing.Bitmap ImageSourceToBitmap(this string imageUri)
        {
            if (imageUri == null)
            {
                return null;
            }

            try
            {
                // Any failure, such as a resource that is not found or data that is not an image,
                // becomes the same ArgumentException, and the original exception is dropped.
                Uri uri = new Uri(imageUri, UriKind.Relative);
                var streamResource = Application.GetResourceStream(uri);

                return new System.Drawing.Bitmap(streamResource.Stream);
            }
            catch (Exception)
            {
                throw new ArgumentException("Failed to parse the image source.");
            }
        }

        #endregion
    }
}
