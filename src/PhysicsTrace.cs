using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// Sends the library's messages to the System.Diagnostics trace listeners.
    /// </summary>
    public static class PhysicsTrace
    {
        private static SourceLevels s_traceLevel = SourceLevels.Off;

        /// <summary>
        /// The levels that are let through; Off by default.
        /// </summary>
        public static SourceLevels TraceLevel
        {
            get { return s_traceLevel; }
            set { s_traceLevel = value; }
        }

        /// <summary>
        /// Writes a message when <see cref="TraceLevel"/> lets its level through.
        /// </summary>
        /// <param name="eventType">The level of the message.</param>
        /// <param name="message">The message.</param>
        public static void Trace(TraceEventType eventType, string message)
        {
            if (((int)eventType & (int)s_traceLevel) != 0)
            {
                System.Diagnostics.Trace.WriteLine(message, eventType.ToString());
            }
        }
    }
}
