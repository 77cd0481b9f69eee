using System;
using System.Diagnostics;

namespace Replay.Common.Implementation.LogExtension
{
    public static class EventLogExtensions
    {
        /// <summary>
        /// The Windows event log keeps at most 31839 characters of a message.
        /// </summary>
        public const int MaxMessageLength = 31839;

        /// <summary>
        /// Writes an entry, cutting a too long message and keeping the event id in the range the
        /// event log accepts (0 to 65535).
        /// </summary>
        public static void SafeWriteEntry(this EventLog eventLog, string message, EventLogEntryType entryType, int eventId)
        {
            if (eventLog == null)
            {
                throw new ArgumentNullException("eventLog");
            }
            var text = message ?? string.Empty;
            if (text.Length > MaxMessageLength)
            {
                text = text.Substring(0, MaxMessageLength);
            }
            var id = Math.Max(0, Math.Min(ushort.MaxValue, eventId));
            eventLog.WriteEntry(text, entryType, id);
        }
    }
}
