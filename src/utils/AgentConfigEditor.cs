/*
 * Reads and writes boolean settings under the Intel\IES registry key through one lazily created
 * shared instance. The setter stores a per-error-code flag for the current user, and the getters
 * read user or machine values with Registry.GetValue, so a missing key or value reads as false.
 */
using Microsoft.Win32;
using System;

namespace dalnenix.lc.utils
{
    class AgentConfigEditor
    {
        public static AgentConfigEditor GetInstance()
        {
            return Nested.instance;
        }
        private AgentConfigEditor()
        {
        }

        public int setNotShowWarningConfig(bool showwarning_config, LCResult errorCode)
        {
            try
            {
                // Opens Software for writing; CreateSubKey opens Intel and IES if present or
                // creates them.
                using (RegistryKey SoftwareKey = Registry.CurrentUser.OpenSubKey("Software", true))
                using (RegistryKey IntelKey = SoftwareKey.CreateSubKey("Intel"))
                using (RegistryKey IESKey = IntelKey.CreateSubKey("IES"))
                {
                    // The name uses the code's magnitude, so a code of -5 gives "NotShowWarning5".
                    string valueName = "NotShowWarning" + Math.Abs(Convert.ToDecimal(errorCode)).ToString();

                    // A bool is written as the string "True" or "False", which Convert.ToBoolean
                    // parses back on read.
                    IESKey.SetValue(valueName, showwarning_config);
                }
            }
            catch (Exception ex)
            {
                LogManagement.Error("Unable to set NotShowWarning reg key: " + ex.ToFullString());
            }
            // Returns 0 even when the write fails, because the catch only logs.
            return 0;
        }

        public bool getNotShowWarningConfig(LCResult errorCode)
        {
            string valueName = "NotShowWarning" + Math.Abs(Convert.ToDecimal(errorCode)).ToString();
            bool showwarning_config = Convert.ToBoolean(Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Intel\\IES\\", valueName, 0));

            return showwarning_config;
        }

        public bool getCombineKeyConfig()
        {
            bool CombineKey = Convert.ToBoolean(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Intel\\IES\\", "{701C5DED-246B-4E02-8BD1-C8956058843F}", 0));

            return CombineKey;
        }

        public bool getDisableDeactivate()
        {
            bool DisableDeactivate = Convert.ToBoolean(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Intel\\IES\\", "{D2583C3F-CD98-4430-A357-C3D2FC5AFB0E}", 0));

            return DisableDeactivate;
        }

        /// <summary>
        /// The static constructor runs on first access to Nested, so the instance is built on the
        /// first GetInstance call.
        /// </summary>
        private class Nested
        {
            internal static readonly AgentConfigEditor instance;

            static Nested()
            {
                instance = new AgentConfigEditor();
            }
        }
    }

}
