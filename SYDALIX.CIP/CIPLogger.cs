using System;
using System.Diagnostics;

namespace SYDALIX.CIP
{
    /// <summary>
    /// Writes the application's log messages to the trace listeners.
    /// </summary>
    public class CIPLogger
    {
        public void LogInfo(string message)
        {
            Trace.TraceInformation(message);
        }

        public void LogCritical(string message)
        {
            Trace.TraceError(message);
        }
    }
}
