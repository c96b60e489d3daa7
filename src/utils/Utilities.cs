/*
 * Supplies the shared configuration file location and two ToFullString extensions used in log
 * messages, plus DeviceStatus and CertInfo, which only hold values.
 */
using System;
using System.Text;
using System.Reflection;
using Microsoft.VisualBasic.ApplicationServices;


namespace dalnenix.lc.utils
{
    internal static class Utilities
    {
        public static readonly string AppDataPath;

        static Utilities()
        {
			// Leading and trailing backslashes let callers append this to a special-folder path
			// and put a file name right after it.
			AppDataPath = "\\Intel\\IES\\";
        }

        public static string ConfFile
        {
            get
            {
                // Rebuilt on every access from the common application data folder, AppDataPath,
                // the executing assembly's name and ".cfg".
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + AppDataPath;
                AssemblyInfo assemblyInfo = new AssemblyInfo(Assembly.GetExecutingAssembly());
                return path + assemblyInfo.AssemblyName + ".cfg";
            }
        }

        public static string ToFullString(this LCDate datetime)
        {
            StringBuilder full = new StringBuilder();
            // Each number follows its letter without padding.
            full.AppendFormat("Y{0}-M{1}-D{2}", datetime.year, datetime.month, datetime.day);
            return full.ToString();
        }

        public static string ToFullString(this Exception ex)
        {
            StringBuilder full = new StringBuilder();
            // Each part is null-checked, so a null exception gives a string with all five fields
            // empty. InnerException and TargetSite appear through their ToString.
            full.AppendFormat("Message: {0};\n Source: {1};\n TargetSite: {2};\n InnerException: {3};\n StackTrace: {4}",
                ex != null ? ex.Message : null,
                ex != null ? ex.Source : null,
                ex != null ? ex.TargetSite : null,
                ex != null ? ex.InnerException : null,
                ex != null ? ex.StackTrace : null);

            return full.ToString();
        }
    }

    public class DeviceStatus
    {
        public StatusLogo Logo;						// logo icon
        public StatusCaption Caption;				// caption text
        public StatusDesc Description;				// description text
        public ShowWarning ShowWarning;				// Show warning flag
        public DateTime ExpirationDate;				// license expire date
        public uint RemainingDays;					// if it is trial license, remaining days
        public Int32 BootCount;						// boot count
        public Int32 BootTick;						// boot tick
        /// <summary>
        /// Created with the object, so NewCertificate is not null on a new DeviceStatus.
        /// </summary>
        public CertInfo NewCertificate = new CertInfo();
        public Int32 ReturnCode;
        public Int32 DeviceError;
    }

    public class CertInfo
    {
        public bool Enabled;						// new certificate exist
        public DateTime ExpirationDate;				// new certificate expire date
        public Int32 BootCount;						// boot count
    }
}
