using System;
using System.IO;
using System.Text;
using System.Reflection;
namespace ZenroLix
{
	/// <summary>
	/// A simple logging utility that writes messages to a file, with optional
	/// timestamps and logging levels. The file name may be absolute or relative
	/// to the directory of the executing assembly. Call Close or Dispose when
	/// you are done logging.
	/// </summary>
	public class LogFile : IDisposable
	{
        /// <summary>
        /// Whether or not to include a timestamp with the log messages
        /// </summary>
        private bool timestamp = true;


        /// <summary>
        /// Default <see cref="LogLevel"/> of the log messages
        /// </summary>
        private LogLevel level = LogLevel.error;


        /// <summary>
        /// Kept exactly as given, not resolved against the assembly directory.
        /// </summary>
        private string fileName;

		public string FileName
		{
			get { return this.fileName; }
		}

		public LogLevel Level
		{
			get { return this.level; }
			set { this.level = value; }
		}

		public bool Timestamp
		{
			get { return this.timestamp; }
			set { this.timestamp = value; }
		}

		/// <summary>
		/// Null when no file was given or opening failed, and every Log call then does nothing.
		/// </summary>
		private FileStream fs;
        /// <summary>
        /// Should we append to the file or overwrite it
        /// </summary>
        private bool append;
        /// <summary>
        /// Is it an absolute path or a path relative to the local directory
        /// </summary>
        private bool prefixCurrentDirectory = true;
		#region Constructors
		/// <summary>
		/// Creates a logger with no file. Open is private, so nothing can be logged through this
		/// instance.
		/// </summary>
		public LogFile()
		{

		}

		public LogFile(string fileName)
		{
			this.fileName = fileName;
            // append defaults to false, so an existing file is overwritten.
            this.Open(fileName, this.prefixCurrentDirectory, this.append);
		}

		public LogFile(string fileName, bool prefixCurrentDirectory)
		{
			this.fileName = fileName;
			this.prefixCurrentDirectory = prefixCurrentDirectory;
            this.Open(fileName, this.prefixCurrentDirectory, this.append);
		}

		public LogFile(string fileName, bool prefixCurrentDirectory, bool append)
		{
			this.fileName = fileName;
			this.prefixCurrentDirectory = prefixCurrentDirectory;
			this.append = append;
            this.Open(fileName, this.prefixCurrentDirectory, this.append);
		}

		public LogFile(string fileName, bool prefixCurrentDirectory, bool append, bool timestamp)
		{
			this.fileName = fileName;
			this.prefixCurrentDirectory = prefixCurrentDirectory;
			this.append = append;
			this.timestamp = timestamp;
            this.Open(fileName, this.prefixCurrentDirectory, this.append);
		}

		/// <summary>
		/// Creates a new file or opens a file and sets it up
		/// to be logged to
		/// </summary>
		/// <param name="fileName">The name of the file with or without a path</param>
        /// <param name="prefixCurrentDirectory">if set to <c>true</c> [prefix current directory].</param>
        /// <param name="append">if set to <c>true</c> [append].</param>
		private void Open(String fileName, bool prefixCurrentDirectory, bool append)
		{
			// Any failure goes to the event log and is swallowed. A bad path does not stop the
			// caller but leaves fs null.
			try
			{if(fs == null)
				{
					string path = fileName;
					if (prefixCurrentDirectory == true)
					{
                        System.Reflection.Assembly f = System.Reflection.Assembly.GetExecutingAssembly();
                        // Relative to the directory of the assembly holding this code, not the
                        // working directory. Path.Combine returns fileName unchanged when it is
                        // rooted.
                        path = Path.Combine(Path.GetDirectoryName(f.Location), fileName);
					}

					FileMode mode;
                    // Truncate is only used for an existing file; a new file always goes through
                    // CreateNew.
                    if (append == true)
                        mode = FileMode.Append;
                    else
                        mode = FileMode.Truncate;
					//
					// opens the file if it exists, otherwise creates it
					// (and its directory if needed)
					// 
					if(System.IO.File.Exists(path))
						fs = new System.IO.FileStream(path, mode, FileAccess.Write);
                    else
                    {
						// Creates missing parent directories so a log in a new folder can be
						// opened.
						string ds = Directory.GetParent(path).ToString();
						if(!Directory.Exists(ds))
							Directory.CreateDirectory(ds);
						
                        // CreateNew throws if the file appeared after the Exists check, and the
                        // catch below logs that.
                        fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                    }
				}
			}
			catch(Exception ex)
			{
                GalleniaEventLog.LogError(ex);
			}
		}
		#endregion
		#region Logging Methods

		/// <summary>
		/// Logs an unformatted message to the log file the log is
		/// currently attached to
		/// </summary>
        /// <param name="message">Message of the log</param>
		public void Log(String message)
		{Log(this.level, this.timestamp, message);}


		public void Log(bool timestamp, String message)
		{Log(this.level, timestamp, message);}

		/// <summary>
		/// Logs an unformatted message to the log file - only performs action
		/// when the level argument is included in the logging level member
        /// </summary>
        /// <param name="level">Level of the log</param>
		/// <param name="message">Message of the log</param>
		public void Log(LogLevel level, String message)
		{Log(level, timestamp, message);}

        /// <summary>
        /// Real logging method (in all plain text version)
        /// </summary>
        /// <param name="level">Level of the message</param>
        /// <param name="timestamp">Whether or not to add a timestamp to the log message</param>
        /// <param name="message">The log string message to write</param>
		public void Log(LogLevel level, bool timestamp, String message)
		{
			//
			// make sure that we are logging with the 
			// appropriate level
			// 
            if (fs != null && (this.level & level) == level)
			{
				//
				// result of the operation
				// 
				string result;
				// Reached only when every bit of the message level is set in the file level. With
				// a file level of error|Debug (5), Debug (4) is written and Detailed (2) is not;
				// None (0) always passes.
				if(timestamp)
				{
					// No line break is added, so callers must end their messages with one.
					result = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss : ");
					result += message;
				} else result = message;
				
				// 
				// Text-encoding for the stream (In this case UTF8Encoding) - we 
				// need to tell the os how the byte stream we are receiving will
				// be encoded and how we wish to write it to the stream 
				// 
				Encoding encoding = new UTF8Encoding(true);

				// 
				// Create a byte array that we can write to the filestream
				// 
				byte[] buffer = encoding.GetBytes(result);

				//
				// Write the byte array to the filestream with boilerplate filestream methods 
				// 
				fs.Write(buffer, 0, buffer.Length);
				// Flushed on every call so each message is on disk even if Close is never reached.
				fs.Flush();
			}
		}

		public void Log(LogLevel level, bool timestamp, String format, params object[] args)
		{
			// A placeholder beyond the end of args makes String.Format throw FormatException, and
			// literal braces must be doubled.
			String formattedMessage = String.Format(format, args);
			this.Log(level, timestamp, formattedMessage);
		}

		/// <summary>
		/// This method works the same as above, but provides for formatting
		/// of the log. Instead of only allowing for unformatted stings, this 
		/// method allows for argument lists in standard string format. To 
		/// implement a formatted log, the first argument must be a string format
		/// - this string format can contain unlimited insertion-parameters 
		/// (which will be controlled by the input array directly following). The 
		/// amount of arguments after the format string must be equal to the amount
		/// of insertion parameters (which are placed on the format string with the
		/// formatted text: '{#}' where '#' is the index of the argument). Example:
		/// 
		/// 	log.Log("The Program has started, at : {0}", DateTime.Now.ToString());
		/// 
		/// Or with multiple insertion parameters
		/// 
		/// 	log.Log("{0}----{1}", "", "This program has started!");
		/// 
		/// Keep in mind that, for use with the insertion parameters would be redundant in
		/// this example since you could have used a non-formatted string, but for complex
		/// strings or strings that have more than two insertion parameters, it makes more
		/// sense to use formatted text.
		/// </summary>
        /// <param name="format">Logging format</param>
        /// <param name="args">Parameters of the formatted string</param>
		public void Log(String format, params object[] args)
		{
			String formattedMessage = String.Format(format, args);
			// Takes the file's default level and timestamp setting.
			this.Log(formattedMessage);
		}

		public void Log(bool timestamp, String format, params object[] args)
		{
			String formattedMessage = String.Format(format, args);
			this.Log(timestamp, formattedMessage);
		}


		public void Log(LogLevel level, String format, params object[] args)
		{
			String formattedMessage = String.Format(format, args);
			this.Log(level, formattedMessage);
		}
		#endregion
		#region Member Methods
		/// <summary>
		/// Closes the log file and deletes it when nothing was written to it.
		/// </summary>
		public void Close()
		{
			if (fs != null && File.Exists(fs.Name))
			{
				// Length is read only after the close below, so it counts everything written.
				FileInfo fi = new FileInfo(fs.Name);
				fs.Close();
				fs = null;
				if (fi.Length == 0)
				{
					// An empty log leaves no file behind. Dispose closes without this check, so
					// there an empty file stays.
					File.Delete(fi.FullName);
				}
			}
		}


        public void Dispose()
        {
            if (fs != null)
            {
                fs.Close();
                fs = null;
            }
        }
        #endregion
	}
}
