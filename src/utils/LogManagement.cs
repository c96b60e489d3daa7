/*
 * Formats log lines with an optional caller header and passes them to the native logger in
 * IESLCRT.dll. ConfigureSetting stores a field mask on a lazily created singleton and hands the
 * file path, level and rotation limits to the native side; until it runs, the mask is kNone and
 * headers carry only "- ". Each level method turns its argument into a string and calls WriteLog.
 * WriteLog has ConfigureHeader build the module name and header from the caller's stack frame,
 * then sends both to LC_Log. FileName, OutputLevel and OutputField read their values from the
 * configuration file through ResourceExchange.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using Microsoft.VisualBasic.ApplicationServices;
using System.Reflection;
using System.IO;

namespace dalnenix.lc.utils
{
    public class LogManagement
    {
        public static readonly string DEFAULTLOG = "client.log";
        /// <summary>
        /// Header bit flags: kThreadId 1, kFileName 2, kLineNum 4, kFunction 8, kProcessId 16, so
        /// kAll is 31.
        /// </summary>
        public static readonly uint kNone		= 0;
        public static readonly uint kThreadId   = 1 << 0;
        public static readonly uint kFileName	= 1 << 1;
        public static readonly uint kLineNum	= 1 << 2;
        public static readonly uint kFunction	= 1 << 3;
        public static readonly uint kProcessId	= 1 << 4;
        public static readonly uint kAll		= kThreadId | kFileName | kLineNum | kFunction | kProcessId;

        /// <summary>
        /// Stack depth of the caller as seen from ConfigureHeader: frame 0 is ConfigureHeader, 1 is
        /// WriteLog, 2 is the level method such as Error, and 3 is the code that called it. Any new
        /// entry point that adds or drops a frame must pass a different value.
        /// </summary>
        protected const int FRAMEID = 3;
        protected const string LogLib = "liblog.dll";
        /// <summary>
        /// Returned by WriteLog and ConfigureSetting when they catch an exception. Their other
        /// return values come from the native calls.
        /// </summary>
        private const int rcFail = 1;

        /// <summary>
        /// Passed to LC_Log as its int value, where lower numbers are more severe.
        /// </summary>
        public enum LogLevel : int
        {
            FATAL = 0,
            ERROR = 1,
            WARNING = 2,
            AUDIT = 3,
            INFO = 4,
            DETAIL = 5,
            TRACE = 6,
            ALL = 7
        };

        [DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        protected static extern int LC_Log(LogLevel level, string module, string msg);

        [DllImport("IESLCRT.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        protected static extern int LC_ApplyLoggerSetting(string logPath, UInt32 logLevel, Int32 filesize, Int32 backups);

        private static LogManagement inst = null;
        private static object thisLock = new object();

        /// <summary>
        /// ConfigureHeader reads this mask on every log call, and only ConfigureSetting changes it.
        /// </summary>
        private UInt32 flag = kNone;

        protected static LogManagement Logger
        {
            get
            {
                // The lock makes concurrent first calls build a single instance.
                lock (thisLock)
                {
                    if (inst == null)
                    {
                        inst = new LogManagement();
                    }

                    return inst;
                }
            }
        }

        /// <summary>
        /// Falls back to client.log when the configuration has no LogName entry, has an empty one,
        /// or cannot be read.
        /// </summary>
        public static string FileName
        {
            get
            {
                string fileName = null;

                try
                {
                    fileName = ResourceExchange.LoadPropertyFromConf("LogName");
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = DEFAULTLOG;
                    }
                }
                catch (Exception)
                {
                    fileName = DEFAULTLOG;
                }
                return fileName;
            }
        }

        public static UInt32 OutputLevel
        {
            get
            {
                UInt32 ouputLevel = (UInt32)LogLevel.INFO;

                try
                {
                    // When the key is missing, ERROR (1) is written to the configuration and then
                    // read back, so an untouched file ends up logging at ERROR.
                    if (ResourceExchange.LoadPropertyFromConf("LogLevel") == null)
                    {
                        ResourceExchange.SavePropertyToConf("LogLevel", ((UInt32)LogLevel.ERROR).ToString());
                    }

                    ouputLevel = UInt32.Parse(ResourceExchange.LoadPropertyFromConf("LogLevel"));

                    // Values above ALL are clamped, so "LogLevel=9" yields 7.
                    if (ouputLevel > (UInt32)LogLevel.ALL)
                    {
                        ouputLevel = (UInt32)LogLevel.ALL;
                    }
                }
                catch (Exception)
                {
                    // A value that fails to parse, such as "abc", gives ALL (7). So does a second
                    // read that still finds nothing because the save did not succeed.
                    ouputLevel = (UInt32)LogLevel.ALL;
                }

                return ouputLevel;
            }
        }

        public static UInt32 OutputField
        {
            get
            {
                UInt32 outputF = kNone;

                try
                {
                    // A missing LogField entry makes the loader return null and Parse throw, so
                    // the catch below supplies the default.
                    outputF = UInt32.Parse(ResourceExchange.LoadPropertyFromConf("LogField"));

                    // Any mask above 31 is replaced by kAll. Values from 0 to 31 are kept as they
                    // are.
                    if (outputF > kAll)
                    {
                        outputF = kAll;
                    }
                }
                catch (Exception)
                {
                    // 31 with kFunction cleared gives 23: process id, thread id, file name and
                    // line number, but no method name.
                    outputF = kAll & ~kFunction;
                }

                return outputF;
            }
        }

        public static int ConfigureSetting(string logName, UInt32 logLevel, UInt32 flag)
        {
            try
            {
                // AppDataPath starts and ends with a backslash, so logName can be appended
                // directly to this folder path.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Utilities.AppDataPath;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // The mask is stored before the native call, so it takes effect even when
                // LC_ApplyLoggerSetting returns a failure code.
                Logger.flag = flag;
                // Log files are limited to 50 * 1024 * 1024 = 52,428,800 bytes with 3 backups. The
                // native return code is passed back unchanged.
                int retCode = LogManagement.LC_ApplyLoggerSetting(path + logName, logLevel, 50 * 1024 * 1024, 3);
                return retCode;
            }
            catch (Exception)
            {
                return rcFail;
            }
        }

        public static int Fatal(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.FATAL);
        }

        public static int Fatal(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.FATAL);
        }

        public static int Fatal(string message)
        {
            return WriteLog(message, FRAMEID, LogLevel.FATAL);
        }

        /// <summary>
        /// string.Format runs before WriteLog's try block, so a malformed format string or a wrong
        /// argument count throws FormatException to the caller. A call with a single string binds
        /// to the message overload, where braces are logged as written.
        /// </summary>
        public static int Error(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.ERROR);
        }

        public static int Error(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.ERROR);
        }

        public static int Error(string message)
        {
            return WriteLog(message, FRAMEID, LogLevel.ERROR);
        }

        public static int Warning(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.WARNING);
        }

        public static int Warning(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.WARNING);
        }

        public static int Warning(string message)
        {
            return WriteLog(message, FRAMEID, LogLevel.WARNING);
        }

        public static int Info(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.INFO);
        }

        public static int Info(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.INFO);
        }

        public static int Info(string message)
        {
            return WriteLog(message, FRAMEID, LogLevel.INFO);
        }

        /// <summary>
        /// Debug writes at DETAIL (5), between INFO and TRACE.
        /// </summary>
        public static int Debug(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.DETAIL);
        }

        public static int Debug(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.DETAIL);
        }

        public static int Debug(string message)
        {
            return WriteLog(message, FRAMEID, LogLevel.DETAIL);
        }

        public static int Trace(string format, params object[] args)
        {
            return WriteLog(string.Format(format, args), FRAMEID, LogLevel.TRACE);
        }

        public static int Trace(StringBuilder message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.TRACE);
        }

        public static int Trace(string message)
        {
            return WriteLog(message.ToString(), FRAMEID, LogLevel.TRACE);
        }

        protected static void ConfigureHeader(ref string module, ref StringBuilder header, int frameId)
        {
            StackTrace trace = new StackTrace(true);
            // File names and line numbers are only available when debug symbols are present.
            // Without them GetFileName returns null, the module falls back to NorvaVio, and the
            // line number reads 0.
            StackFrame frame = trace.GetFrame(frameId);
            if ((Logger.flag & LogManagement.kFileName) == LogManagement.kFileName)
            {
                module = frame.GetFileName();
                if (module != null)
                {
                    int index = module.LastIndexOf('\\') + 1;
                    module = module.Substring(index, module.Length - 3 - index);
                }
                else
                {
                    module = "NorvaVio";
                }
            }
            else
            {
                module = "NorvaVio";
            }

            // Header parts appear in the order process, thread, line, method. With mask 23 a line
            // reads like "P[4120] T[9] L[86] - message", because the file name goes into module
            // rather than the header.
            if ((Logger.flag & LogManagement.kProcessId) == LogManagement.kProcessId)
            {
                header.AppendFormat("P[{0}] ", Process.GetCurrentProcess().Id);
            }

            if ((Logger.flag & LogManagement.kThreadId) == LogManagement.kThreadId)
            {
                header.AppendFormat("T[{0}] ", Thread.CurrentThread.ManagedThreadId);
            }

            if ((Logger.flag & LogManagement.kLineNum) == LogManagement.kLineNum)
            {
                header.AppendFormat("L[{0}] ", frame.GetFileLineNumber());
            }

            if ((Logger.flag & LogManagement.kFunction) == LogManagement.kFunction)
            {
                header.AppendFormat("M[{0}] ", frame.GetMethod().Name);
            }

            // "- " for a good looking
            header.Append("- ");
        }

        protected delegate int OutputMethod(string module, string message);

        /// <summary>
        /// Same steps as the LogLevel overload, but the finished module and text go to outputMethod
        /// instead of LC_Log, and its int result is returned.
        /// </summary>
        protected static int WriteLog(string message, int frameId, OutputMethod outputMethod)
        {
            try
            {
                string module = string.Empty;
                StringBuilder header = new StringBuilder();
                ConfigureHeader(ref module, ref header, frameId);

                header.Append(message);
                return outputMethod(module, header.ToString());
            }
            catch (Exception)
            {
                return rcFail;
            }
        }

        protected static int WriteLog(string message, int frameId, LogLevel level)
        {
            // Exceptions are turned into rcFail, including a null frame when the stack holds fewer
            // than frameId + 1 frames and any failure in LC_Log itself.
            try
            {
                string module = string.Empty;
                StringBuilder header = new StringBuilder();
                ConfigureHeader(ref module, ref header, frameId);

                header.Append(message);
                return LC_Log(level, module, header.ToString());
            }
            catch (Exception)
            {
                return rcFail;
            }
        }
    }
}
