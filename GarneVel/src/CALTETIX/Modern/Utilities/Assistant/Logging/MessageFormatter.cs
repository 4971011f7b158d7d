using System;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    /// <summary>
    /// Class formats the message of a log event into a string.
    /// </summary>
    public static class MessageFormatter
    {
        static readonly string LogMessageBrief = "Time: {0} Severity: {1} Message: {2} Stack: {3}\r\n";
        static readonly string LogMessageBriefWithoutStack = "Time: {0} Severity: {1} Message: {2}\r\n";
        static readonly string LogMessageException = "Time: {0} Severity: {1} Message: {2} Exception: {3} Stack: {4}\r\n";

        /// <summary>Gets the formatted message for a log events.</summary>
        /// <param name="severity">The severity of the log event.</param>
        /// <param name="customMessage">The custom error message.</param>
        /// <param name="exeption">The exeption.</param>
        /// <returns>Formatted message for a log event.</returns>
        static public string GetMessage(LogSeverity severity, string customMessage, Exception exeption)
        {
            string message = string.Empty;

            // If the exception is null, the result is an empty string, which is still written out.
            if (exeption != null)
            {
                // The Exception slot shows the exception type and its message, and the Stack slot
                // shows the stack trace.
                message = string.Format(LogMessageException, GetTimeStamp(), severity.ToString(), customMessage, $"{exeption.GetType()}: {exeption.Message}", exeption.StackTrace);
            }
            return message;
        }

        static public string GetMessage(LogSeverity severity, string customMessage)
        {
            // An empty stack trace selects the brief format that has no Stack field.
            return GetMessage(severity, customMessage, string.Empty);
        }

        static public string GetMessage(LogSeverity severity, string customMessage, string stackTrace)
        {
            string message = string.Empty;


            if (!string.IsNullOrEmpty(stackTrace))
            {
                message = string.Format(LogMessageBrief, GetTimeStamp(), severity.ToString(), customMessage, stackTrace);
            }
            else
            {
                message = string.Format(LogMessageBriefWithoutStack, GetTimeStamp(), severity.ToString(), customMessage);
            }

            return message;
        }

        static string GetTimeStamp()
        {
            // Month name, day, and 24-hour time with milliseconds, for example "Mar 05
            // 14:07:09:123".
            return DateTime.Now.ToString("MMM dd HH:mm:ss:fff");
        }
    }
}
