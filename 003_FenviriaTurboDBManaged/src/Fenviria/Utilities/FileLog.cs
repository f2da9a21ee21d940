/*
 * Writes log messages to an optional text file and also raises them through the EventLogged event.
 * Each Log method checks its level against MinLogLevel, formats the message with a trailing
 * period, and passes it to both outputs. The file is opened lazily on the first write, once
 * LogFileDirectory names an existing directory. A single lock object guards opening, writing and
 * closing the writer. Setting the directory clears the failure flag, so the next write can try to
 * open a file again.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Fenviria.Utilities {
	/// <summary>
	/// A simplified file logging class which can log error messages and timestamped info messages to a logging file in a specified directory.
	/// A new logging file will be created for each instance.
	/// </summary>
	internal class FileLog : IDisposable {
		/// <summary>
		/// Constructs an empty new FileLog instance.
		/// </summary>
		internal FileLog() {
			logFileCreationFailed = false;
			// Error is the default threshold. Each Log method tests minLevel against its level
			// with <=, so the order of the TurboDBLogLevel values decides which calls pass.
			this.minLevel = TurboDBLogLevel.Error;
		}


		/// <summary>
		/// Closes the logging file and disposes all resources.
		/// </summary>
		internal void Close() {
			// Closing takes the same lock as writing, so a write in progress finishes first.
			// Because the writer is set back to null, a later write opens a new file with a new
			// random name.
			lock (logFileLock) {
				if (this.logWriter != null) {
					this.logWriter.Close();
					this.logWriter = null;
				}
			}
		}


		internal TurboDBLogLevel MinLogLevel {
			get { return minLevel; }
			set { minLevel = value; }
		}

		
		/// <summary>
		/// Gets or sets the log file directory.
		/// </summary>
		internal string LogFileDirectory {
			get { return this.logFileDirectory; }
			set {
				if (string.IsNullOrEmpty(value)) {
					this.logFileDirectory = null;
				} else if (value[value.Length - 1] == Path.DirectorySeparatorChar || value[value.Length - 1] == Path.AltDirectorySeparatorChar) {
					// A single trailing separator is stripped because WriteLine adds its own. For
					// example, "logs/" becomes "logs".
					this.logFileDirectory = value.Substring(0, value.Length - 1);
				} else {
					this.logFileDirectory = value;
				}
				// This clears an earlier failure so that the next write tries to open a file in
				// the new directory.
				this.logFileCreationFailed = false;
			}
		}


		internal event TurboDBLogEvent EventLogged;


		internal void LogError(string format, params object[] values) {
			if (minLevel <= TurboDBLogLevel.Error) {
				// Only the error path swallows exceptions, including FormatException from a bad
				// format string and I/O errors. The warning, info and trace paths let such
				// exceptions reach the caller.
				try {
					string message = string.Format(format, values) + ".";
					// Errors are written to the file before the event is raised. The other levels
					// raise the event first.
					WriteLine("ERR", message);
					OnLogEvent(DateTime.Now, TurboDBLogLevel.Error, message);
				}
				catch (Exception) { }
			}
		}


		internal void LogWarning(string format, params object[] values) {
			if (minLevel <= TurboDBLogLevel.Warning) {
				string message = string.Format(format, values) + ".";
				OnLogEvent(DateTime.Now, TurboDBLogLevel.Warning, message);
				WriteLine("WAR", message);
			}
		}


		internal void LogInfo(string format, params object[] values) {
			if (minLevel <= TurboDBLogLevel.Info) {
				string message = string.Format(format, values) + ".";
				OnLogEvent(DateTime.Now, TurboDBLogLevel.Info, message);
				WriteLine("INF", message);
			}
		}


		internal void LogTrace(string format, params object[] values) {
			if (minLevel <= TurboDBLogLevel.Info) {
				string message = string.Format(format, values) + ".";
				OnLogEvent(DateTime.Now, TurboDBLogLevel.Trace, message);
				WriteLine("TRC", message);
			}
		}


		internal void LogDebug(string format, params object[] values) {
		}


		#region IDisposable Members

		void IDisposable.Dispose() {
			Close();
		}
		#endregion


		/// <summary>
		/// Handlers run synchronously on the logging thread. When no handler is attached, nothing
		/// is raised.
		/// </summary>
		private void OnLogEvent(DateTime timestamp, TurboDBLogLevel level, string message) {
			if (this.EventLogged != null) {
				EventLogged(timestamp, level, message);
			}
		}


		private void WriteLine(string category, string text) {
			// Create the log file objet if not already done.
			if (logWriter == null) {
				// The null check is repeated inside the lock so that two threads racing past the
				// first check cannot both open a file.
				lock (logFileLock) {
					if (logWriter == null && !string.IsNullOrEmpty(this.LogFileDirectory) && !this.logFileCreationFailed) {
						// The directory is never created. If it is missing, the failure flag stops
						// every later write from retrying until LogFileDirectory is set again.
						if (Directory.Exists(logFileDirectory)) {
							Random random = new Random();
							// Each attempt picks a name from TurboDBLog0.txt to TurboDBLog99.txt.
							// Opening with append false overwrites an existing file of that name,
							// so the loop only moves on when opening throws, for up to 100 tries.
							for (int i = 0; i < 100; ++i) {
								try {
									string logFileName = logFileDirectory + Path.DirectorySeparatorChar
										+ "TurboDBLog" + random.Next(100).ToString() + ".txt";
									logWriter = new StreamWriter(logFileName,false);
									// AutoFlush makes each line reach the file without waiting for
									// Close.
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
			// perform logging
			lock (logFileLock) {
				if (logWriter != null) {
					// Each line holds the local time to milliseconds, the managed thread id
					// right-aligned in four characters, the category tag and the text.
					logWriter.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1,4} {2:-4} {3}", DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, category, text);
				}
			}
		}



		private readonly object logFileLock = new object();
		private string logFileDirectory;
		private bool logFileCreationFailed;
		private StreamWriter logWriter;
		private TurboDBLogLevel minLevel;
	}
}
