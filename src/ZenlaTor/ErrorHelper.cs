/*
 * Writes log entries as XML to a per-run file under the program-data folder and echoes each entry
 * to the console. The file name is fixed once at construction from the start time. Every WriteLog
 * call first prunes the log folder if it has reached 10 MB, then reloads the whole file, appends
 * one entry element and saves it again. Success and ErrorString form a simple last-error state
 * that WriteLog resets after every call.
 */
namespace ZenlaTor
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Globalization;





	/// <summary>
	/// Kind of a log entry written by ErrorHelper.
	/// </summary>
	public enum LogType
	{
		Error,
		Info
	}

	public class ErrorHelper
	{
		public ErrorHelper()
		{
			DateTime currentTime = DateTime.Now;
			// The path ends in a backslash, which lets the LoggerPath setter cut the file name off
			// CurrentLogFilePath using this prefix's length.
			DefaultLoggerPath = Environment.ExpandEnvironmentVariables("%programdata%").TrimEnd('\\') + "\\SysazoAuditSuite\\ErrorLog\\ZenlaTor\\";
			if (!Directory.Exists(DefaultLoggerPath))
			{
				Directory.CreateDirectory(DefaultLoggerPath);
			}
			// The name follows yyyyMMdd_HHmmss, so two instances created within the same second
			// share one file.
			CurrentLogFilePath = DefaultLoggerPath + currentTime.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".log";
			LogError = true; //Initialized with true
			Success = true;

		}

		#region Properties

		/// <summary>
		/// Gets or sets whether last operation was successful.
		/// </summary>
		public bool Success { get; set; }

		/// <summary>
		/// Gets or sets last error description.
		/// </summary>
		public string ErrorString { get; set; }

		/// <summary>
		/// Gets or sets whether error needs to log or not.
		/// </summary>
		public bool LogError { get; set; }

		/// <summary>
		/// Gets or sets path of current xml log file.
		/// </summary>
		public string CurrentLogFilePath { get; private set; }

		private string DefaultLoggerPath { get; set; }

		/// <summary>
		/// Gets or sets path on which logs need to create.
		/// </summary>
		public string LoggerPath
		{
			get
			{
				if (String.IsNullOrEmpty(DefaultLoggerPath))
				{
					return null;
				}
				return DefaultLoggerPath;
			}
			set
			{
				// CurrentLogFilePath must be rebuilt before DefaultLoggerPath changes, because the
				// old prefix length is what strips the folder off the file name. The new folder is
				// not created here, so a Save into a missing folder fails inside WriteLog's catch.
				CurrentLogFilePath = Path.Combine(value, CurrentLogFilePath.Substring(DefaultLoggerPath.Length));
				DefaultLoggerPath = value;
			}
		}
		#endregion

		/// <summary>
		/// Sums the sizes of every file in the log folder. At 10485760 bytes (10 × 1024 × 1024) or
		/// more it deletes all of them, including the current log, which WriteLog then starts
		/// afresh.
		/// </summary>
		private void MonitorAndDeleteJunkLogs()
		{
			//Delete all files under log folder when log folder size is greter than 10 MB
			if (Directory.Exists(DefaultLoggerPath))
			{
				long dirSize = 0;
				string[] files = Directory.GetFiles(DefaultLoggerPath, "*.*");
				foreach (string fileNameWithPath in files)
				{
					FileInfo info = new FileInfo(fileNameWithPath);
					dirSize = dirSize + info.Length;
				}
				if (dirSize >= 10485760) // 10 MB
				{
					foreach (string fileNameWithPath in files)
					{
						File.Delete(fileNameWithPath);
					}
				}
			}
		}

		public void ResetError()
		{
			ErrorString = String.Empty;
			Success = true;
		}

        public void WriteLog(LogType logType, string className, string methodName, DateTime timeOfLog, string errorString, string stackTrace)
        {
            try
            {
                // When LogError is false nothing is written to disk, but the console line below is
                // still printed.
                if (LogError)
                {
                    MonitorAndDeleteJunkLogs();
                    XmlDocument xmlDocument = new XmlDocument();

                    XmlNode errorLogRootNode = null;

                    // The root element takes its name from the type of the first entry written to
                    // a new file, and later entries of either type are appended under it.
                    if (File.Exists(CurrentLogFilePath))
                    {
                        xmlDocument.Load(CurrentLogFilePath);

                        errorLogRootNode = xmlDocument.DocumentElement;
                    }
                    else
                    {
                        errorLogRootNode = xmlDocument.CreateElement(logType.ToString());
                        xmlDocument.AppendChild(errorLogRootNode);
                    }

                    string stringOfErrorMsgNode = logType == LogType.Error ? "Error_" : "Info_";
                    // Entry elements get names like Error_MM_dd_yyyy_hh_mm_ss_tt, using a 12-hour
                    // clock with AM/PM, so two entries logged in the same second get identically
                    // named siblings.
                    stringOfErrorMsgNode += timeOfLog.ToString("MM_dd_yyyy_hh_mm_ss_tt", CultureInfo.InvariantCulture);

                    XmlNode errorMsgNode = xmlDocument.CreateElement(stringOfErrorMsgNode);
                    errorLogRootNode.AppendChild(errorMsgNode);

                    XmlNode locationNode = xmlDocument.CreateElement("Location");
                    XmlAttribute fromAttribute = xmlDocument.CreateAttribute("From");
                    fromAttribute.Value = className;
                    locationNode.Attributes.Append(fromAttribute);
                    locationNode.InnerText = methodName;
                    errorMsgNode.AppendChild(locationNode);

                    XmlNode errorDescNode = xmlDocument.CreateElement("ErrorOrMsg");
                    XmlAttribute typeAttribute = xmlDocument.CreateAttribute("Type");
                    typeAttribute.Value = logType == LogType.Error ? "Error" : "Info";
                    errorDescNode.InnerText = errorString;
                    errorDescNode.Attributes.Append(typeAttribute);
                    errorMsgNode.AppendChild(errorDescNode);


                    if (logType == LogType.Error)
                    {
                        XmlNode stackTraceNode = xmlDocument.CreateElement("StackTrace");
                        // Only error entries carry a stack trace, which is HTML-encoded before
                        // being stored as element text.
                        stackTraceNode.InnerText = System.Web.HttpUtility.HtmlEncode(stackTrace);
                        errorMsgNode.AppendChild(stackTraceNode);
                    }
                    xmlDocument.Save(CurrentLogFilePath);
                }
                Console.WriteLine(logType.ToString() + ":\tAt: " + timeOfLog.ToString("MM/dd/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture) + "\tClass: " + className + "\tMethod: " + methodName + "\tErrorMessage: " + errorString);
            }
            catch { }
            // Runs even when writing failed, so any error state set before the call is cleared
            // once it has been logged.
            ResetError();
        }
    }
}
