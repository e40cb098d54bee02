/*
 * Prints log messages from a GoogleHelper and a GroupwiseHelper to the console. Attach subscribes
 * ListenEvent to a helper's _evLog event and keeps that helper, so Detach can unsubscribe it
 * later. ListenEvent drops any message above the listener's level. The constructors only combine
 * storing a level with attaching a helper, and the level cannot change afterwards.
 */
using System;
using CalendaAppl.Google;
using CalendaAppl.Groupwise;

namespace CalendaAppl.Events
{
    class EventListener
    {
        /// <summary>
        /// Messages above level 3 are dropped whatever the listener's own level is.
        /// </summary>
        private const int MAX_LOGLEVEL = 3;
        /// <summary>
        /// A value of 0 or less silences the listener. The helper-only constructors leave it at 0,
        /// so those listeners print nothing.
        /// </summary>
        private int _logLvl = 0;
        private GoogleHelper _gh = null;
        private GroupwiseHelper _gwh = null;

        public GoogleHelper GH
        {
            get { return _gh; }
            set { _gh = value; }
        }
        public GroupwiseHelper GWH
        {
            get { return _gwh; }
            set { _gwh = value; }
        }
 
        public EventListener()
        {
        }

        public EventListener(int logLvl)
        {
            _logLvl = logLvl;
        }

        public EventListener(GoogleHelper gh)
        {
            GH = gh;
            Attach(gh);
        }

        public EventListener(GoogleHelper gh, int logLvl)
        {
            GH = gh;
            _logLvl = logLvl;
            Attach(gh);
        }

        public EventListener(GroupwiseHelper gwh)
        {
            GWH = gwh;
            Attach(gwh);
        }

        public EventListener(GroupwiseHelper gwh, int logLvl)
        {
            GWH = gwh;
            _logLvl = logLvl;
            Attach(gwh);
        }

        /// <summary>
        /// Attaching a second helper of the same kind replaces the stored reference, so Detach
        /// reaches only the latest one.
        /// </summary>
        public void Attach(GroupwiseHelper gwh)
        {
            if (gwh == null) return;
            GWH = gwh;
            GWH._evLog += new CalendaAppl.Groupwise.EventLogger(ListenEvent);
        }

        public void Attach(GoogleHelper gh)
        {
            if (gh == null) return;
            GH = gh;
            GH._evLog += new CalendaAppl.Google.EventLogger(ListenEvent);
        }

        public void Detach()
        {
            // A new delegate over the same target and method compares equal, so -= removes the
            // handler that Attach added.
            if (GH != null)
                GH._evLog -= new CalendaAppl.Google.EventLogger(ListenEvent);
            if (GWH != null)
                GWH._evLog -= new CalendaAppl.Groupwise.EventLogger(ListenEvent);
        }

        /// <summary>
        /// Example: a listener built with level 1 prints level-1 messages but skips level-3 error
        /// reports.
        /// </summary>
        private void ListenEvent(String message, int level)
        {
            if (level > MAX_LOGLEVEL || _logLvl <= 0) return;
            if (level <= _logLvl)
                Console.WriteLine(message);
        }
    }
}
