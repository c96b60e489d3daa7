/*
 * Each test rewrites the conf file with WriteConf to set the entries it checks. It then reads them
 * back through ResourceExchange, LogManagement or AgentConfigEditor, or reads the raw text with
 * ReadConf. All tests share one conf file and one log on disk, so they depend on test
 * parallelization being turned off.
 */
using System.Diagnostics;
using System.IO;
using dalnenix.lc.utils;
using Xunit;

namespace NorvaVio.Tests
{
    /// <summary>
    /// The conf file, the log that it sets up, the language choice and the warning window's
    /// "don't show again" flags.
    /// </summary>
    public class ConfAndLogTests : KnownConf
    {
        [Fact]
        public void Log_FollowsConfNameLevelAndHeaderFields()
        {
            string log = AppDataFile("norvavio-level.log");
            File.Delete(log);
            // LogLevel 2 lets warnings through but not info lines, and the header fields chosen by
            // LogField 16 include the process id "P[" but not the thread "T[".
            WriteConf("LogName=norvavio-level.log", "LogLevel=2", "LogField=16");
            // ConfigureSetting returns 0 on success. It is called again so the log takes up the
            // new entries instead of the setup from the constructor.
            Assert.Equal(0, LogManagement.ConfigureSetting(LogManagement.FileName, LogManagement.OutputLevel, LogManagement.OutputField));

            // Arguments are formatted into the message, which gives "kept warning".
            LogManagement.Warning("kept {0}", "warning");
            LogManagement.Info("left out");

            string text = File.ReadAllText(log);
            Assert.Contains("P[" + Process.GetCurrentProcess().Id + "] - kept warning", text);
            Assert.DoesNotContain("left out", text);
            Assert.DoesNotContain("T[", text);
        }

        [Fact]
        public void OutputLevel_MissingEntry_IsWrittenBackAsError()
        {
            WriteConf("LogName=" + LogName);
            // With no LogLevel entry, OutputLevel falls back to ERROR and writes that value back
            // into the conf as "1".
            Assert.Equal((uint)LogManagement.LogLevel.ERROR, LogManagement.OutputLevel);
            Assert.Equal("1", ResourceExchange.LoadPropertyFromConf("LogLevel"));
        }

        [Fact]
        public void SavePropertyToConf_ReplacesExistingEntry()
        {
            WriteConf("Local=en-US", "LogLevel=3");
            ResourceExchange.SavePropertyToConf("Local", "de-DE");
            string conf = ReadConf();
            // Splitting on '\n' leaves the '\r' that WriteAllLines adds, hence Trim. Single shows
            // that the old entry was replaced and no second "Local=" line was added.
            Assert.Equal("Local=de-DE", Assert.Single(conf.Split('\n'), line => line.StartsWith("Local=")).Trim());
            Assert.Contains("LogLevel=3", conf);

            // An entry in other letter case or with spaces before "=", as the loader accepts it.
            WriteConf("local = en-US");
            ResourceExchange.SavePropertyToConf("Local", "de-DE");
            Assert.Equal("de-DE", ResourceExchange.LoadPropertyFromConf("Local"));
        }

        [Fact]
        public void LoadPropertyFromConf_IgnoresCaseAndSkipsLongerKey()
        {
            // "LogLevelMax" starts with "LogLevel" but must not match it. The lookup also ignores
            // letter case and spaces around "=".
            WriteConf("LogLevelMax=9", "loglevel = 4");
            Assert.Equal("4", ResourceExchange.LoadPropertyFromConf("LogLevel"));
            // A key that is not in the file gives null.
            Assert.Null(ResourceExchange.LoadPropertyFromConf("LogField"));
        }

        [Fact]
        public void CurrentCulture_IsSavedAsLocalAndReadBack()
        {
            ResourceExchange.CurrentCulture = "de-DE";
            Assert.Contains("Local=de-DE", ReadConf());
            Assert.Equal("de-DE", ResourceExchange.CurrentCulture);

            // With an empty culture, the getter returns DefaultCulture.
            ResourceExchange.CurrentCulture = "";
            Assert.Equal(ResourceExchange.DefaultCulture, ResourceExchange.CurrentCulture);
        }

        [Fact]
        public void NotShowWarning_IsKeptPerResult()
        {
            AgentConfigEditor editor = AgentConfigEditor.GetInstance();
            // Flags are kept per LCResult, so setting one code leaves the flag of another code
            // unchanged.
            editor.setNotShowWarningConfig(true, LCResult.LCERR_EXPIRED_LICENSE);
            editor.setNotShowWarningConfig(false, LCResult.LCERR_NEED_ACTIVATION_KEY);

            Assert.True(editor.getNotShowWarningConfig(LCResult.LCERR_EXPIRED_LICENSE));
            Assert.False(editor.getNotShowWarningConfig(LCResult.LCERR_NEED_ACTIVATION_KEY));

            // Clearing a flag also takes effect, so a flag is not stuck once set.
            editor.setNotShowWarningConfig(false, LCResult.LCERR_EXPIRED_LICENSE);
            Assert.False(editor.getNotShowWarningConfig(LCResult.LCERR_EXPIRED_LICENSE));
        }
    }
}
