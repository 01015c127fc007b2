/*
 * An Exception type carrying only a message and, optionally, the exception that caused it.
 */
using System;

namespace XEventsProfiler
{
    class EventException : Exception
    {
        public EventException(string message) : base(message)
        {
        }

        public EventException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
