/*
 * Writes diagnostic messages to an optional text file and to subscribers of an event, dropping
 * messages below a minimum level. FileLog holds the state: the target directory, the writer, a
 * flag that stops repeated file-creation attempts, and the handler list. The static Log class
 * forwards every call to one lazily created FileLog. Each log call formats its text, appends a
 * period, raises the event and writes a line. The file is opened on the first write after a
 * directory is set, and closing only drops the writer, so a later write opens a new file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Fenviria.Utilities {
    class FileLog : IDisposable {
        TurboDBLogEvent eventLogged;
        string logFileDirectory;
        /// <summary>
        /// Set when the directory is missing or opening a file throws; while it is set and no
        /// writer exists, WriteLine makes no further attempts until LogFileDirectory is assigned
        /// again.
        /// </summary>
        bool logFileCreationFailed;
        StreamWriter logWriter;
        TurboDBLogLevel minLevel;
        readonly object writerLock = new object();

        internal FileLog() {
            logFileCreationFailed = false;
            // Starts at Error; each log method passes a message only when minLevel is at or below
            // the level it checks.
            minLevel = TurboDBLogLevel.Error;
        }

        internal void Close() {
            lock (writerLock) {
                if (logWriter != null) {
                    logWriter.Close();
                    // Clearing the writer means a later WriteLine creates a new file rather than
                    // writing to a closed stream.
                    logWriter = null;
                }
            }
        }

        internal TurboDBLogLevel MinLogLevel {
            get { return minLevel; }
            set { minLevel = value; }
        }

        internal string LogFileDirectory {
            get { return logFileDirectory; }
            set {
                // Null or empty turns file output off. One trailing separator is trimmed, e.g.
                // "logs/" becomes "logs", because WriteLine appends its own separator before the
                // file name.
                if (string.IsNullOrEmpty(value))
                    logFileDirectory = null;
                else if (value[value.Length - 1] == Path.DirectorySeparatorChar ||
                    value[value.Length - 1] == Path.AltDirectorySeparatorChar) {
                    logFileDirectory = value.Substring(0, value.Length - 1);
                } else {
                    logFileDirectory = value;
                }
                // Resetting the flag lets the next write retry file creation in the new directory.
                this.logFileCreationFailed = false;
            }
        }

        internal event TurboDBLogEvent EventLogged {
            add {
                TurboDBLogEvent prevHandler;
                TurboDBLogEvent currHandler = this.eventLogged;
                // Lock-free subscribe: combine with the list just read and publish it only if the
                // field still holds that list; if another thread changed it meanwhile,
                // CompareExchange returns the newer list and the loop retries with it.
                do {
                    prevHandler = currHandler;
                    TurboDBLogEvent newHandler = (TurboDBLogEvent)Delegate.Combine(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.eventLogged, newHandler, prevHandler);
                } while ((object)currHandler != (object)prevHandler);
            }
            remove {
                TurboDBLogEvent prevHandler;
                TurboDBLogEvent currHandler = this.eventLogged;
                // Same retry loop as add, removing the handler instead of combining it.
                do {
                    prevHandler = currHandler;
                    TurboDBLogEvent newHandler = (TurboDBLogEvent)Delegate.Remove(prevHandler, value);
                    currHandler = Interlocked.CompareExchange(ref this.eventLogged, newHandler, prevHandler);
                } while ((object)currHandler != (object)prevHandler);
            }
        }

        internal void LogError(string format, params object[] values) {
            if (minLevel <= TurboDBLogLevel.Error) {
                // The try covers formatting, the file write and every event handler.
                try {
                    string text = string.Format(format, values) + ".";
                    WriteLine("ERR", text);
                    OnLogEvent(DateTime.Now, TurboDBLogLevel.Error, text);
                } catch (Exception) {
                    // Logging must not throw an exception
                }
            }
        }

        
        internal void LogWarning(string format, params object[] values) {
            if (minLevel <= TurboDBLogLevel.Warning) {
                // Format errors and exceptions from handlers or the file write reach the caller
                // here, since there is no try block as in LogError.
                string text = string.Format(format, values) + ".";
                OnLogEvent(DateTime.Now, TurboDBLogLevel.Warning, text);
                WriteLine("WAR", text);
            }
        }

        internal void LogInfo(string format, params object[] values) {
            if (minLevel <= TurboDBLogLevel.Info) {
                string text = string.Format(format, values) + ".";
                OnLogEvent(DateTime.Now, TurboDBLogLevel.Info, text);
                WriteLine("INF", text);
            }
        }
        
        internal void LogTrace(string format, params object[] values) {
            if (minLevel <= TurboDBLogLevel.Info) {
                string text = string.Format(format, values) + ".";
                OnLogEvent(DateTime.Now, TurboDBLogLevel.Trace, text);
                WriteLine("TRC", text);
            }
        }

        internal void LogDebug(string format, params object[] values) {
        }
        
        #region IDisposable Members

        void IDisposable.Dispose() {
            Close();
        }

        #endregion
      
        private void OnLogEvent(DateTime timestamp, TurboDBLogLevel level, string message) {
            // Handlers run synchronously on the logging thread, in the order they were added.
            if (eventLogged != null) eventLogged.Invoke(timestamp, level, message);
        }

        private void WriteLine(string category, string text) {
            // Double-checked: the unlocked test skips the creation block once the writer exists.
            if (logWriter == null) {
                lock (writerLock) {
                    // Checked again under the lock so two threads cannot both create a writer;
                    // creation is skipped when no directory is set or after an earlier failure.
                    if (logWriter == null && !string.IsNullOrEmpty(LogFileDirectory) && !this.logFileCreationFailed) {
                        if (Directory.Exists(logFileDirectory)) {
                            Random random = new Random();
                            // Up to 100 tries, each with a name from TurboDBLog0.txt to
                            // TurboDBLog99.txt picked at random; passing false overwrites an
                            // existing file of that name. Each failed try sets the flag, and a
                            // success breaks out with the writer set.
                            for (int i = 0; i < 100; i++) {
                                try {
                                    string path = logFileDirectory + Path.DirectorySeparatorChar + "TurboDBLog" + random.Next(100).ToString() + ".txt";
                                    logWriter = new StreamWriter(path, false);
                                    // AutoFlush makes each line reach the file as soon as it is
                                    // written.
                                    logWriter.AutoFlush = true;
                                    logWriter.WriteLine("TurboDB Managed");
                                    break;
                                } catch (Exception) {
                                    this.logFileCreationFailed = true;
                                }
                            }
                        } else {
                            this.logFileCreationFailed = true;
                        }
                    }
                }
            }
            // Writing under the same lock keeps Close from disposing the writer mid-line and keeps
            // lines from different threads apart.
            lock (writerLock) {
                if (logWriter != null) {
                    // Line layout: timestamp to milliseconds, managed thread id right-aligned in
                    // four characters, category, then the text.
                    logWriter.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,4} {2:-4} {3}", DateTime.Now,
                        Thread.CurrentThread.ManagedThreadId, category, text));
                }
            }
        }
    }

    static class Log {
        /// <summary>
        /// Created on first access through MyLog and reused afterwards; nothing here replaces it.
        /// </summary>
        static FileLog theLog = null;

        internal static string LogFileDirectory {
            get { return MyLog.LogFileDirectory; }
            set { MyLog.LogFileDirectory = value; }
        }

        internal static TurboDBLogLevel MinLogLevel {
            get { return MyLog.MinLogLevel; }
            set { MyLog.MinLogLevel = value; }
        }

        internal static event TurboDBLogEvent EventLogged {
            add { MyLog.EventLogged += value; }
            remove { MyLog.EventLogged -= value; }
        }

        internal static void LogError(string format, params object[] values) {
            MyLog.LogError(format, values);
        }
        
        internal static void LogWarning(string format, params object[] values) {
            MyLog.LogWarning(format, values);
        }

        internal static void LogInfo(string format, params object[] values) {
            MyLog.LogInfo(format, values);
        }

        internal static void LogTrace(string format, params object[] values) {
            MyLog.LogTrace(format, values);
        }

        internal static void CloseLog() {
            // Does nothing if no log was ever created, rather than creating one just to close it.
            if (theLog != null) theLog.Close();
        }

        [Obsolete("Use the static member functions of Log to issue a log message.")]
        internal static FileLog TheLog { get { return MyLog; } }


        private static FileLog MyLog {
            get {
                if (theLog == null) theLog = new FileLog();
                return theLog;
            }
        }
    }
}
