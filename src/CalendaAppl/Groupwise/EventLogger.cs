namespace CalendaAppl.Groupwise
{
    public delegate void EventLogger(string v, int i);
}
