/*
 * Reads appointments from a groupware calendar through a GroupwareTypeLibrary session and turns
 * them into CalendarAppointmentEntry objects. login must succeed first, because it sets the
 * account that getCalendarEntry walks; close quits the session. Failures are reported through the
 * _evLog event at level 3 rather than thrown, and the subject of each copied appointment is
 * reported at level 1.
 */
using System;
using System.Collections.Generic;
using CalendaAppl.CalendarAppointment;
using GroupwareTypeLibrary;

namespace CalendaAppl.Groupwise
{
    class GroupwiseHelper
    {
        /// <summary>
        /// Backing delegate for _evLog; OnLog invokes it only when a listener is attached and the
        /// message is not null.
        /// </summary>
        private EventLogger _evLogHandler;
        /// <summary>
        /// Each instance holds its own session object, so closing one helper leaves the others
        /// logged in.
        /// </summary>
        private GWSession2Class _gsc;
        private Account _account;
        private String _email = "";
        private String _pwd = "";
        private String _usr = "";

        public event EventLogger _evLog
        {
            add {
                // Subscription changes are serialised on this instance's lock.
                lock (this)
                {
                    _evLogHandler += value;
                }
            }
            remove
            {
                lock (this)
                {
                    _evLogHandler -= value;
                }
            }
        }

        public GroupwiseHelper()
        {
            try
            {
                _gsc = new GWSession2Class();
            }
            catch (Exception e)
            {
                // No handler can be attached while the constructor runs, so this message reaches
                // no listener and _gsc stays null; login creates the session again.
                OnLog(e.Source + "\n" + e.Message, 3);            
            }
        }

        public void OnLog(String message, int level)
        {
            if (_evLogHandler!=null && message!=null) _evLogHandler(message, level);
        }

        /// <summary>
        /// Im Groupwisenetwork mittels GoupwareTypeLibrary einloggen
        /// </summary>
        /// <param name="usr">Groupwise Benutzer kurz</param>
        /// <param name="email">gesamte Email des Users</param>
        /// <param name="pwd">Groupwise Passwort</param>
        public bool login(String usr, String email, String pwd)
        {            
            // Empty strings are rejected like null, before any stored credential changes.
            if (String.IsNullOrEmpty(usr)) throw new ArgumentNullException("Argument 'usr' does not exist.");
            if (String.IsNullOrEmpty(email)) throw new ArgumentNullException("Argument 'email' does not exist.");
            if (String.IsNullOrEmpty(pwd)) throw new ArgumentNullException("Argument 'pwd' does not exist.");
            // The email is stored but not passed to the session login.
            _email = email;
            _usr = usr;
            _pwd = pwd;
            try
            {
                if (_gsc == null) _gsc = new GWSession2Class();
                _account = _gsc.Login(_usr, "", _pwd, null, null);
                return true;
            }
            catch (Exception e)
            {
                // A failed login is reported at level 3 and returns false instead of throwing;
                // _account then keeps its earlier value.
                OnLog(e.Source + "\n" + e.Message, 3);                
            }
            return false;
        }

        public void close()
        {
            try
            {
                // Quit errors are only logged, so close does not throw even when the session is
                // already gone.
                if (_gsc != null)
                    _gsc.Quit();
            }
            catch (Exception e)
            {
                OnLog(e.Source + "\n" + e.Message, 3);                
            }
        }

        /// <summary>
        /// Liste von CalendarappointmentEntrys aus Groupwise Kalender zurueckliefern
        /// </summary>
        /// <returns>Listeneintraege aus GroupwiseKalender</returns>
        public List<CalendarAppointmentEntry> getCalendarEntry()
        {
            String previousId = "";
            List<CalendarAppointmentEntry> lce = new List<CalendarAppointmentEntry>();
            foreach (Message m in _account.Calendar.Messages)
            {
                // This is a prefix match, so any class name beginning with this text is treated as
                // an appointment.
                if (m.ClassName.StartsWith("GW.MESSAGE.APPOINTMENT"))
                {
                    Appointment2 app = (Appointment2)m;
                    // Example: run on the 10th, an appointment ending on the 2nd is skipped while
                    // one ending on the 4th is kept; entries are cut by end date, not start date.
                    if (app.EndDate < DateTime.Now - TimeSpan.FromDays(7)) continue;
                    // Only the immediately preceding kept appointment is compared. Identical
                    // consecutive entries (same subject, start and end ticks) collapse to one,
                    // while repeats further apart are kept.
                    if (previousId.Equals(app.Subject.PlainText + app.StartDate.Ticks.ToString() + app.EndDate.Ticks.ToString())) continue;
                    previousId = app.Subject.PlainText + app.StartDate.Ticks.ToString() + app.EndDate.Ticks.ToString();
                    CalendarAppointmentEntry ce = new CalendarAppointmentEntry();
                    // Copied titles get the "GW:" prefix, the place goes into ValueString, and the
                    // Private bool becomes 1 or 0.
                    ce.Title = "GW:" + app.Subject.PlainText;
                    ce.Content = app.BodyText.PlainText;
                    ce.ValueString = app.Place;
                    ce.StartDate = app.StartDate;
                    ce.EndDate = app.EndDate;
                    ce.Private = app.Private ? 1 : 0;
                    lce.Add(ce);
                    OnLog(app.Subject.PlainText, 1);
                }
            }
            return lce;
        }

    }
}
