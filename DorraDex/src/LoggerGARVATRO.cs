/*
 * Writes messages to a Windows event log under a given source and log name, and registers the
 * source first when it does not exist yet. Everything is decided at construction: if any setup
 * step throws, the field stays null and every logging method does nothing. Each logging method
 * also swallows any exception from writing, so a logging call never throws to its caller.
 */
namespace DorraDex
{
    using System;
    using System.Diagnostics;

    public class LoggerGARVATRO
    {
        /// <summary>
        /// Null when setup failed; each method checks it before writing.
        /// </summary>
        private EventLog eventLog = null;
        public LoggerGARVATRO(string src, string log)
        {
            try
            {
                eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = src;
                eventLog.Log = log;
                eventLog.BeginInit();
                // The source has to be registered before entries can be written under it.
                if (!System.Diagnostics.EventLog.SourceExists(eventLog.Source))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventLog.Source, eventLog.Log);
                }
                eventLog.EndInit();
            }
            catch
            {
                eventLog = null;
            }
        }

        public void LogInformation(string message)
        {
            try
            {
                if (eventLog != null)
                    eventLog.WriteEntry(message, EventLogEntryType.Information);
            }
            catch
            {
            }
        }

        public void LogWarning(string message)
        {
            try
            {
                if (eventLog != null)
                    eventLog.WriteEntry(message, EventLogEntryType.Warning);
            }
            catch
            {
            }
        }

        public void LogError(string message)
        {
            try
            {
                if (eventLog != null)
                    eventLog.WriteEntry(message, EventLogEntryType.Error);
            }
            catch
            {
            }
        }

        public void LogException(Exception ex)
        {
            try
            {
                if (eventLog != null)
                {
                    // Line number of the top frame of the exception's own stack trace, read with
                    // file info; it is 0 when there is no frame or no line information is
                    // available.
                    int errLine = new System.Diagnostics.StackTrace(ex, true).GetFrame(0)?.GetFileLineNumber() ?? 0;
                    eventLog.WriteEntry("Exception thrown at: " + errLine.ToString() + ".  " + ex.Message + "\n\n" + ex.ToString() + "\n\n" + ex.StackTrace, EventLogEntryType.Error);
                }
            }
            catch
            {
            }
        }

        public void LogException(Exception ex, string precursorMsg)
        {
            try
            {
                if (eventLog != null)
                {
                    int errLine = new System.Diagnostics.StackTrace(ex, true).GetFrame(0)?.GetFileLineNumber() ?? 0;
                    // Unlike the one-argument overload, this puts the caller's text before the
                    // exception message and leaves out ex.ToString().
                    eventLog.WriteEntry("Exception thrown at: " + errLine.ToString() + ".  " + precursorMsg + " | " + ex.Message + "\n\n" + ex.StackTrace, EventLogEntryType.Error);
                }

            }
            catch
            {
            }
        }
    }
}
