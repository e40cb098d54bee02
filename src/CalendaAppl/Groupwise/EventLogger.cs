/*
 * Declares a callback type taking a log message and its numeric level.
 */
namespace CalendaAppl.Groupwise
{
    public delegate void EventLogger(string message, int level);
}
