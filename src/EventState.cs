/*
 * Names the run states of an event session, including an error.
 */
namespace XEventsProfiler
{
    enum EventState
    {
        Started,
        Pausing,
        Paused,
        Cancelling,
        Stopped,
        Error
    }
}
