using System;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;

namespace ZenroLix
{
	/// <summary>
	/// Setup logging to Windows Event Log with the ability to fine tune
	/// which logs should be logged (aka production debug ready)
	/// </summary>
	/// <remarks>
	/// The Event Log level value is the sum of the following : <br/>
	///   normal - 1 <br/>
	///   classInit - 64 <br/>
	///   debug - 128
	/// </remarks>
	public class GalleniaEventLog
	{
		/// <summary>
		/// One EventLog for the whole process, created on first use by Initialize.
		/// </summary>
		private static EventLog eventLog;

		/// <summary>
		/// Source of the event log entries
		/// </summary>
		public static string Source
		{
			get
			{
				Initialize();
				return eventLog.Source;
			}
			set
			{
				Initialize();
				eventLog.Source = value;
			}
		}

        /// <summary>
        /// Creates the EventLog when needed and picks a source only when none is set, so a Source
        /// set earlier is kept. Both registry branches choose the same source. Only the missing-key
        /// branch also writes an information entry.
        /// </summary>
        private static void Initialize()
		{ 
			if (eventLog == null)
			{
				eventLog = new EventLog();
			}
			// A new EventLog has an empty Source, so this runs once per process unless Source is
			// set first.
			if (eventLog.Source.Length == 0)
			{
				//
				// See if the event source is already registered.
				// 
				try
				{
					RegistryKey test;
					test = Microsoft.Win32.Registry.LocalMachine.
						OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Eventlog\\Application\\Vector Networks", false);

					if(test==null)
					{
						// Source must be set before LogInformation below. That call runs
						// Initialize again, and with Source still empty it would recurse without
						// end.
						eventLog.Source = "Vector Networks";
						LogInformation("Initializing Northwind Event Log");
					}
					else
						eventLog.Source = "Vector Networks";
				}
				catch
				{
					// Reached when reading the registry throws. Entries then go under this source.
					eventLog.Source = ".NET Runtime";
				}
			}
		}

		/// <summary>
		/// The level is read from the registry on every call, so a change applies without a
		/// restart. A missing key, a missing value or a value that is not an Int32 all fall back to
		/// normal.
		/// </summary>
		private static int GetEventLogLevel()
		{
			try
			{
				using (RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Metaquest",false))
				{
					Object level = reg.GetValue("EventLogLevel");
					if (level!=null)
						return (Int32)level;
				}
			}
			catch {}
			
			// default is critical only
			return (int) GalleniaEventLog.EventLogLevel.normal;
		}

		private static bool ShouldLog(GalleniaEventLog.EventLogLevel level)
		{
			// normal entries are always written, even when the registry level is 0.
			if (level==EventLogLevel.normal)
				return true;

			// For example, a registry level of 192 (64 + 128) lets classInit and debug through,
			// and 65 lets classInit through but not debug.
			return ((int) level & GetEventLogLevel()) != 0;
		}

		#region LogError
		/// <summary>
		/// Logs a GalleniaException to the event log
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogError(GalleniaException e)
		{
			return LogError (e, EventLogLevel.normal);
		}

		/// <summary>
		/// Logs a GalleniaException to the event log with a catergory level
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <param name="level">A category to such as debug only</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogError(GalleniaException e, EventLogLevel level)
		{
			// A GalleniaException is written at most once. WasLogged is set only when the entry is
			// written, so an exception skipped by its level can still be logged later.
			if (ShouldLog(level)==true && e.WasLogged==false)
			{
				GalleniaEventLog.LogError((Exception) e);
				e.WasLogged=true;
			}
			return e;
		}

		/// <summary>
		/// Logs an Exception to the event log
		/// </summary>
		/// <param name="e">The Exception</param>
		public static void LogError(Exception e)
		{
			GalleniaEventLog.LogError(e, EventLogLevel.normal);
		}
		/// <summary>
		/// Logs an Exception to the event log with a category level
		/// </summary>
		/// <param name="e">The Exception</param>
		/// <param name="level">The category level</param>
		public static void LogError(Exception e, EventLogLevel level)
		{
			if (ShouldLog(level)==true)
			{
				// GalleniaWriteEntry uses eventLog without checking it. Without this call, a first
				// write would find no EventLog and be lost in its catch.
				Initialize();
				GalleniaWriteEntry(GetFormattedMessage(e), EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Logs an error message
		/// </summary>
		/// <param name="message">The message to log</param>
		public static void LogError(string message)
		{
			LogError(message,EventLogLevel.normal);
		}

        /// <summary>
        /// Logs an error message with a category level
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="level">The category level</param>
        public static void LogError(string message, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(message, EventLogEntryType.Error);
            }
        }

		/// <summary>
		/// Logs an error message along with method information 
		/// </summary>
		/// <remarks>Used to add additional infomration about the method called</remarks>
		/// <param name="message">The message to log</param>
		/// <param name="method">Name of the method </param>
		public static void LogError(string message, MethodBase method)
		{
			LogError(message,method,EventLogLevel.normal);
		}

        /// <summary>
        /// Logs an error message along with method information and a category level
        /// </summary>
        /// <remarks>Used to add additional infomration about the method called</remarks>
        /// <param name="message">The message to log</param>
        /// <param name="method">Name of the method </param>
        /// <param name="level">The category level</param>
        public static void LogError(string message, MethodBase method, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(GetFormattedMessage(message, method), EventLogEntryType.Error);
            }
        }

		#endregion
		#region LogWarning
		
		/// <summary>
		/// Logs a GalleniaException to the event log as a warning
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogWarning(GalleniaException e)
		{
			return LogWarning (e, EventLogLevel.normal);
		}

		/// <summary>
		/// Logs a GalleniaException to the event log with a catergory level as a warning
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <param name="level">A category to such as debug only</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogWarning(GalleniaException e, EventLogLevel level)
		{
			if (ShouldLog(level)==true && e.WasLogged==false)
			{
				LogWarning((Exception) e);
				e.WasLogged=true;
			}
			return e;
		}

		/// <summary>
		/// Logs an Exception to the event log as a warning
		/// </summary>
		/// <param name="e">The Exception</param>
		public static void LogWarning(Exception e)
		{
			LogWarning(e,EventLogLevel.normal);
		}

		/// <summary>
		/// Logs an Exception to the event log with a category level as a warning
		/// </summary>
		/// <param name="e">The Exception</param>
		/// <param name="level">The category level</param>
		public static void LogWarning(Exception e, EventLogLevel level)
		{
			if (ShouldLog(level)==true)
			{
				Initialize();
				GalleniaWriteEntry(GetFormattedMessage(e),EventLogEntryType.Warning);
			}
		}

		/// <summary>
		/// Logs a warning message
		/// </summary>
		/// <param name="message">The message to log</param>
		public static void LogWarning(string message)
		{
			LogWarning(message,EventLogLevel.normal);
		}

        /// <summary>
        /// Logs a warnong message with a category level
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="level">The category level</param>
        public static void LogWarning(string message, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(message, EventLogEntryType.Warning);
            }
        }

		/// <summary>
		/// Logs a warning message along with method information and as a warning
		/// </summary>
		/// <remarks>Used to add additional infomration about the method called.</remarks>
		/// <param name="message">The message to log</param>
		/// <param name="method">Name of the method </param>
		public static void LogWarning(string message, MethodBase method)
		{
			LogWarning(message,method,EventLogLevel.normal);
		}

        /// <summary>
        /// Logs a warning message along with method information and as a warning and a category level
        /// </summary>
        /// <remarks>Used to add additional infomration about the method called</remarks>
        /// <param name="message">The message to log</param>
        /// <param name="method">Name of the method </param>
        /// <param name="level">The category level</param>
        public static void LogWarning(string message, MethodBase method, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(GetFormattedMessage(message, method), EventLogEntryType.Warning);
            }
        }

		#endregion
		#region LogInformation

		/// <summary>
		/// Logs a GalleniaException to the event log
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogInformation(GalleniaException e)
		{
			return LogInformation(e, EventLogLevel.normal);
		}

		/// <summary>
		/// Logs a GalleniaException to the event log with a catergory level
		/// </summary>
		/// <param name="e">The GalleniaException thrown</param>
		/// <param name="level">A category to such as debug only</param>
		/// <returns>The same GalleniaException object</returns>
		public static GalleniaException LogInformation(GalleniaException e, EventLogLevel level)
		{
			if (ShouldLog(level)==true && e.WasLogged==false)
			{
				LogInformation((Exception) e);
				e.WasLogged=true;
			}
			return e;
		}

		/// <summary>
		/// Logs an Exception to the event log
		/// </summary>
		/// <param name="e">The Exception</param>
		public static void LogInformation(Exception e)
		{
			LogInformation(e, EventLogLevel.normal);
		}

		/// <summary>
		/// Logs an Exception to the event log with a category level
		/// </summary>
		/// <param name="e">The Exception</param>
		/// <param name="level">The category level</param>
		public static void LogInformation(Exception e, EventLogLevel level)
		{
			if (ShouldLog(level)==true)
			{
				Initialize();
				GalleniaWriteEntry(GetFormattedMessage(e),EventLogEntryType.Information);
			}
		}

		/// <summary>
		/// Logs an informational message
		/// </summary>
		/// <param name="message">The message to log</param>
		public static void LogInformation(string message)
		{
			LogInformation(message, EventLogLevel.normal);
		}

        /// <summary>
        /// Logs an informational message with a category level
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <param name="level">The category level</param>
        public static void LogInformation(string message, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(message, EventLogEntryType.Information);
            }
        }

		/// <summary>
		/// Logs an infomational  message along with method information 
		/// </summary>
		/// <remarks>Used to add additional infomration about the method called</remarks>
		/// <param name="message">The message to log</param>
		/// <param name="method">Name of the method </param>
		public static void LogInformation(string message, MethodBase method)
		{
			LogInformation(message,method, EventLogLevel.normal);
		}

        /// <summary>
        /// Logs an infomational  message along with method information and a category level
        /// </summary>
        /// <remarks>Used to add additional infomration about the method called</remarks>
        /// <param name="message">The message to log</param>
        /// <param name="method">Name of the method </param>
        /// <param name="level">The category level</param>
        public static void LogInformation(string message, MethodBase method, EventLogLevel level)
        {
            if (ShouldLog(level) == true)
            {
                Initialize();
                GalleniaWriteEntry(GetFormattedMessage(message, method), EventLogEntryType.Information);
            }
        }

		#endregion

		/// <summary>
		/// The values are bits so that the registry level can combine them. None never passes
		/// ShouldLog.
		/// </summary>
		public enum EventLogLevel
		{
			None = 0,
			normal = 1,
			classInit = 64, //Log when a class is initalized
			debug = 128
		}

		#region Event Log helpers

		/// <summary>
		/// Writes <paramref name="message"/> to the Event Log  
		/// with <paramref name="entryType"/> severity level. 
		/// </summary>
        private static void GalleniaWriteEntry(string message, EventLogEntryType entryType)
        {
            // Write failures are swallowed so that logging never throws into the caller.
            try
            {
                // Longer messages are split into parts of at most 16300 chars, each with a part
                // header. For example, 40000 chars become three entries of 16300, 16300 and 7400,
                // and 16381 chars become two entries of 16300 and 81.
                if (message.Length > 16380)
                {
                    int count = 1;
                    // {0} is the part number, starting at 1.
                    string partIndicator = "** LOG ENTRY SPLITTED BECAUSE TOO LARGE - PART #{0}" + Environment.NewLine + "--" + Environment.NewLine;
                    string overhead = message.Substring(0, 16300);
                    while (overhead.Length > 0)
                    {
                        eventLog.WriteEntry(string.Format(partIndicator, count) + overhead, entryType);
                        count++;
                        // (count - 1) * 16300 is where the next part starts. For example, part 3
                        // starts at 32600.
                        if ((count - 1) * 16300 < message.Length)
                        {
                            overhead = message.Substring(((count - 1) * 16300));
                            if (overhead.Length > 16300)
                                overhead = message.Substring(((count - 1) * 16300), 16300);
                        }
                        else overhead = string.Empty;
                    }
                }
                else
                    eventLog.WriteEntry(message, entryType);
            }
            catch
            {
            }
        }
        
        /// <summary>
		/// Formats an exception to be written to the event log
		/// </summary>
		/// <param name="e">The exception thrown</param>
		/// <returns>Formatted message</returns>
		private static string GetFormattedMessage(Exception e)
		{
			// The stack trace follows the message with no separator. An exception that was never
			// thrown has no stack trace, and nothing is appended for it.
			StringBuilder sb = new StringBuilder();
			sb.Append(e.Message);
			sb.Append(e.StackTrace);
			return sb.ToString();
		}

		/// <summary>
		/// Formats a message and method to be written to the event log
		/// </summary>
		/// <param name="message">The message to log</param>
		/// <param name="method">The method called</param>
		/// <returns>Formatted message</returns>
		private static string GetFormattedMessage(string message, MethodBase method)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(message);
			sb.Append(Environment.NewLine + Environment.NewLine);
			sb.Append("In method: ");
			// A null method throws here, before GalleniaWriteEntry and outside its catch, so the
			// exception reaches the caller.
			sb.Append(method.Name);
			return sb.ToString();
		}

		#endregion


    }

}
