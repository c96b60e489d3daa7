/*
 * Base class for tests that use the conf file. xUnit runs its constructor before every test, so
 * each test starts with a log named LogName, LogLevel 7 and LogField 0. Parallel runs are turned
 * off for the whole assembly because all tests share these files.
 */
using System;
using System.IO;
using System.Text;
using dalnenix.lc.utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaVio.Tests
{
    /// <summary>
    /// Starts each test from a known conf file and configures the log from it, as
    /// SingleInstManagement.Main does.
    /// </summary>
    public abstract class KnownConf
    {
        protected const string LogName = "norvavio-tests.log";

        protected KnownConf()
        {
            WriteConf("LogName=" + LogName, "LogLevel=7", "LogField=0");
            LogManagement.ConfigureSetting(LogManagement.FileName, LogManagement.OutputLevel, LogManagement.OutputField);
        }

        protected static string AppDataFile(string name)
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Utilities.AppDataPath + name;
        }

        protected static void WriteConf(params string[] lines)
        {
            // AppDataFile with an empty name gives the folder itself, which is created if it is
            // missing.
            Directory.CreateDirectory(AppDataFile(""));
            // The file is written as UTF-16, and ReadConf reads it with the same encoding.
            File.WriteAllLines(Utilities.ConfFile, lines, Encoding.Unicode);
        }

        protected static string ReadConf()
        {
            return File.ReadAllText(Utilities.ConfFile, Encoding.Unicode);
        }
    }
}
