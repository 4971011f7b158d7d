/*
 * Logging contract: an ILogger takes either a severity with a message or an exception with a
 * message, and severities run from Information (0) to Critical (3).
 */
using System;
using Windows.Storage;

namespace CALTETIX.Modern.Utilities.Assistant.Logging
{
    public enum LogSeverity
    {
        Information = 0,
        Warning,
        Error,
        Critical
    }

    public interface ILogger
    {
        void Log(LogSeverity severity, string message);

        void Log(Exception ex, string message);
    }
}
