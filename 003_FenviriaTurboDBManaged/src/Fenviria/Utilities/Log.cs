/*
 * Forwards every log setting, event subscription and message to one shared FileLog that is created
 * the first time any member needs it. CloseLog closes that instance only if it already exists.
 */
using System;

namespace Fenviria.Utilities {
    #region TS32[Obfuscation("")]
    internal static class Log {
        static FileLog theLog;
        internal static string LogFileDirectory {get {return MyLog.LogFileDirectory;} set {MyLog.LogFileDirectory = value;}}
        internal static TurboDBLogLevel MinLogLevel {get {return MyLog.MinLogLevel;} set {MyLog.MinLogLevel = value;}}

        internal static event TurboDBLogEvent EventLogged {add {MyLog.EventLogged += value;} remove {MyLog.EventLogged -= value;}}

        internal static void LogError(string format, params Object[] values) {MyLog.LogError(format, values);}
        internal static void LogWarning(string format, params Object[] values) {MyLog.LogWarning(format, values);}
        internal static void LogInfo(string format, params Object[] values) {MyLog.LogInfo(format, values);}
        internal static void LogTrace(string format, params Object[] values) {MyLog.LogTrace(format, values);}
        
        /// <summary>
        /// Reads the field rather than MyLog, so closing never creates a log just to close it.
        /// </summary>
        internal static void CloseLog() {
            if(theLog!=null)
                theLog.Close();
        }

        [Obsolete("Use the static member functions of Log to issue a log message.")]
        internal static FileLog TheLog {get{return MyLog;}}

        /// <summary>
        /// Creates the instance on first access, so setting LogFileDirectory or MinLogLevel before
        /// logging applies to the same object.
        /// </summary>
        static FileLog MyLog {
            get {
                if(theLog == null)
                    theLog = new FileLog();
                return theLog;
            }
        }
    }
    #endregion
}
