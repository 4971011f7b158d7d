using System;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    public static class Logger
    {
        static private LogSeverity _minimumThreshold;

        static private string _baseFileName;
        static private TextFileLogger _instance;
        static private readonly object _instanceLock = new object();

        /// <summary>
        /// Sets up the logger.
        /// </summary>
        /// <param name="minimumThreshold">The level of error threshold. Log events below the setting value will not be written out.</param>
        /// <param name="baseFileName">The name of the file.</param>
        /// <param name="isLoggingEnabled">Enables or Disables logging.</param>
        static public void Setup(LogSeverity minimumThreshold, string baseFileName, bool isLoggingEnabled)
        {
            IsLoggingEnabled = isLoggingEnabled;
            _minimumThreshold = minimumThreshold;

            // Only the first non-blank base file name is kept; later calls cannot rename it,
            // because the file name is fixed when Instance first creates the text logger.
            if (_baseFileName == null
                && string.IsNullOrWhiteSpace(baseFileName) == false)
            {
                _baseFileName = baseFileName;
            }
        }

        /// <summary>
        /// set a flag to enable/disable the log
        /// </summary>
        static  public bool IsLoggingEnabled { get; set; }

        /// <summary>Logs a message.</summary>
        /// <param name="severity">The severity of the log event.</param>
        /// <param name="message">The error message.</param>
        static  public void Log(LogSeverity severity, string message)
        {
            // Any failure, including a bad format string, is swallowed so that logging never
            // throws into the caller.
            try
            {
                // Severity is compared as its integer value, so a lower enum value than the
                // threshold is dropped.
                if (IsLoggingEnabled && (int)severity >= (int)_minimumThreshold)
                {
                    Instance.Log(severity, message);
                }
            }
            catch (Exception)
            {
            }
        }

        static public void Log(Exception ex, string message)
        {
            try
            {
                // Exception overloads ignore the severity threshold and log whenever logging is
                // enabled.
                if (IsLoggingEnabled)                
                {
                    // The message is written together with the exception text, one line after it.
                    Instance.Log(ex, $"{message}\r\n{ex.ToString()}");
                }
            }
            catch (Exception)
            {
            }
        }

        static public void Log(Exception ex, string format, params object[] args)
        {
            try
            {
                if (IsLoggingEnabled)
                {
                    Instance.Log(ex, String.Format(format, args));
                }
            }
            catch (Exception)
            {
            }
        }

        static public void Log(LogSeverity severity, string format, params object[] args)
        {
            try
            {
                if (IsLoggingEnabled && (int)severity >= (int)_minimumThreshold)
                {
                    Instance.Log(severity, String.Format(format, args));
                }
            }
            catch (Exception)
            {
            }
        }

        static private TextFileLogger Instance
        {
            get
            {
                // Created lazily on first use, so Setup must set the base file name before the
                // first enabled log call, or the package folder name is used instead. The lock
                // keeps concurrent first calls to one logger.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new TextFileLogger(@"Logs", _baseFileName);
                    }
                    return _instance;
                }
            }
        }
    }//end class Logger
}
