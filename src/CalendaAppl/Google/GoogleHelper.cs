/*
 * Pushes a list of appointments into one named calendar of a Google account through the GData
 * calendar client. login stores the credentials and gets a token. Every later call goes through
 * _cs, and only getOwnerCalendars creates it. setCalendarEntry first finds the calendar via
 * getCalendar. It then either creates the calendar or batch-deletes all its events, and finally
 * batch-inserts the list into that calendar's private feed. Progress goes to the optional _evLog
 * callback, and several failures become false or null instead of exceptions.
 */
using System;
using System.Configuration;
using Google.Accounts;
using Google.GData.Calendar;
using Google.GData.Client;
using Google.GData.Extensions;
using System.Collections.Generic;
using CalendaAppl.CalendarAppointment;

namespace CalendaAppl.Google
{
    /// <summary>
    /// Log callback taking a message and a level: the class uses 1 for progress steps, 2 for counts
    /// and removed titles, and 3 for exception texts, feed URIs and inserted titles.
    /// </summary>
    public delegate void EventLogger(string message, int level);

    class GoogleHelper
    {
        private ClientLoginRequest _login = new ClientLoginRequest();
        private ClientSecurityToken _token;
        private String _email = "";
        private String _pwd = "";
        private String _usr = "";
        private String _calendarName = "";         
        /// <summary>
        /// Feed of the calendars the account owns, built once from the GoogleCalendarFeeds app
        /// setting. It is both queried for calendars and used as the insert target for new ones.
        /// </summary>
        private static Uri postUri = new Uri(ConfigurationManager.AppSettings["GoogleCalendarFeeds"] + "/default/owncalendars/full");
        public EventLogger _evLog ;
        private const string CALENDA_NAME = "Groupwise Calendar";
        private const string CALENDA_OWNER_FULL = "http://www.google.com/calendar/feeds/default/owncalendars/full";
        private const int ITEMS_PER_PAGE = 100;

        /// <summary>
        /// Forwards only when a callback is attached and the message is non-null, so logging before
        /// any logger is set does nothing.
        /// </summary>
        public void OnLog( String message, int level)
        {   
            if( _evLog != null && message != null)
                _evLog(message, level);
        }
        /// <summary>
        /// Rejects null or empty usr, email and pwd, while a null or empty cal falls back to
        /// CALENDA_NAME. Credentials are stored before the attempt. Any exception from the login is
        /// logged and returns false, leaving _token as it was.
        /// </summary>
        public bool login(String usr, String email, String pwd, String cal)
        {
            if( usr==null || usr.Length==0)
                throw new ArgumentNullException("Argument 'usr' does not exist.");        
            if(email==null || email.Length==0)
                throw new ArgumentNullException("Argument 'email' does not exist.");
            if(pwd==null || pwd.Length==0)
                throw new ArgumentNullException("Argument 'pwd' does not exist.");

            _email = email;
            _usr = usr;
            _pwd = pwd;

            try
			{
                _login.AccountType = "GOOGLE";
                _login.Email = _email;
                _login.Password = _pwd;
                _login.Service = "cl";
                _login.Source = _usr + "Co-CalendarPush-1";

                _calendarName = (cal!=null && cal.Length>0) ? cal : CALENDA_NAME;

                // Only a successful login sets _token, and getOwnerCalendars returns null while it
                // is unset.
                _token = _login.Login();
                OnLog("login successful.",1);
                return true;

            }catch (System.Exception e)
            {
                OnLog("login failed.",1); 
                OnLog(e.Message,3);
            }
            return false;
        }

        /// <summary>
        /// Service client shared by all later calls. It is replaced on each getOwnerCalendars call,
        /// so saveCalendar and the remove and insert methods need that call to have run first.
        /// </summary>
        CalendarService _cs = null;       

        /// <summary>
        /// Returns null instead of throwing when usr or the token is missing or the query fails.
        /// </summary>
        private CalendarFeed getOwnerCalendars()
        {	
            if( _usr==null || _usr.Length==0 || _token == null)
                return null;
            
            try
            {                
                _cs = new CalendarService(_usr + "Co-CalendarPush-1");
                _cs.SetAuthenticationToken(_token.Auth);
		        CalendarQuery query = new CalendarQuery();                
                query.Uri = postUri;
                return _cs.Query(query);

            }catch (System.Exception e)
            {
                OnLog(e.Message,3);
            }
            return null;
        }

        private bool delCalendar()
        {
            return delCalendar(_calendarName);
        }

        /// <summary>
        /// Deletes only the first matching calendar. It returns true whenever the feed could be
        /// read, whether or not anything matched.
        /// </summary>
        private bool delCalendar(String calendar)
        {
            OnLog("removing calendar...",1);
            CalendarFeed feed = getOwnerCalendars();
            if (feed == null)
                return false;

            foreach (CalendarEntry entry in feed.Entries)
            {
                // With calendar "Work", an entry titled "Work" matches, and so does one whose
                // first author is "Work Team".
                if( entry.Title.Text == calendar || entry.Authors[0].Name.StartsWith(calendar))
                {
                    entry.Delete();
                    break;
                }
            }
            OnLog("calendar successfully deleted.",1);
            return true;
        }

        private CalendarEntry getCalendar()
        {
            return getCalendar(_calendarName);
        }

        /// <summary>
        /// liefert, wenn vorhanden, den Kalender "calendar"
        /// </summary>
        /// <param name="calendar">der Kalendername</param>
        /// <returns>CalendarEntry</returns>
        private CalendarEntry getCalendar(String calendar)
        {
            // Unlike getOwnerCalendars, an unreadable feed throws here, so null means only that no
            // calendar matched the title-or-author-prefix rule.
            CalendarFeed feed = getOwnerCalendars();
            if (feed == null)
                throw new Exception("Google calendars could not be read.");
            foreach (CalendarEntry entry in feed.Entries)
            {
                if ( entry.Title.Text.Equals(calendar) || entry.Authors[0].Name.StartsWith(calendar))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// erzeugt ein neues Kalender CalendarEntry mit dem CALENDER_NAMEN.
        /// </summary>
        /// <returns>CalendarEntry mit CALENDER_NAMEN</returns>
        private CalendarEntry createNewCalendar()
        {
            return createNewCalendar(_calendarName);        
        }

        /// <summary>
        /// erzeugt ein neues Kalender CalendarEntry mit dem calendar.
        /// </summary>
        /// <param name="calendar">der Kalenderame</param>
        /// <returns>optional CalendarEntry mit 'calendar'</returns>
        private CalendarEntry createNewCalendar(String calendar)
        {
            // Built locally only; nothing reaches the server until saveCalendar inserts it.
            CalendarEntry entry = new CalendarEntry();            
            entry.Title.Text = calendar;
            entry.Summary.Text = calendar;            
            entry.TimeZone= "Europe/Vienna";
            entry.Hidden = false;
            entry.Color = "#536CA6";
            entry.Location = new Where("", "", "Vienna");
            entry.Selected = true;
            return entry;
        }

        /// <summary>
        /// Returns the server's copy of the calendar, which carries the edit URI that
        /// setCalendarEntry needs; any failure is logged and gives null.
        /// </summary>
        private CalendarEntry saveCalendar( CalendarEntry calendar)
        {
            try
            {                
                return _cs.Insert(postUri, calendar);
            }
            catch (System.Exception e)
            {
                OnLog(e.Message,3);            
            }
            return null;
        }

        /// <summary>
        /// Deletes events one request at a time, re-running the same unchanged query until it
        /// returns an empty feed. Needs _cs from getOwnerCalendars.
        /// </summary>
        public int removeCalendarEntries( CalendarEntry cal)
        {
            OnLog("removing calendar entries...",1);
            EventQuery query = new EventQuery(cal.Content.AbsoluteUri);            
            query.NumberToRetrieve = ITEMS_PER_PAGE;
            EventFeed resultFeed = null;           
            int count = 0;
            while (true)
            {
				resultFeed = _cs.Query(query);
				if (resultFeed == null || resultFeed.Entries.Count == 0)
					break;

                OnLog("URI[" + resultFeed.Entries.Count + "]:" + cal.Content.AbsoluteUri, 3);
                foreach (EventEntry entry in resultFeed.Entries)
                {
                    OnLog(entry.Title.Text,2);
                    entry.Delete();
                    count++;
                }
            }
            OnLog("deleted:" + count,2);
            OnLog("calendar entries successfully deleted.",1);

            return count;
        }


        /// <summary>
        /// Deletes each page of up to ITEMS_PER_PAGE events in one batch. With 250 events the pages
        /// hold 100, 100 and 50, and after the short page the loop stops without querying again,
        /// returning 250. With exactly 200, a third query comes back empty and ends the loop.
        /// </summary>
        public int removeCalendarEntriesBatchUpdate( CalendarEntry cal)
        {
            OnLog( "removing calendar entries...", 1);
 
            // set up query so we can batch delete our answers
            EventQuery query = new EventQuery(cal.Content.AbsoluteUri);
            query.NumberToRetrieve = ITEMS_PER_PAGE;            
            EventFeed resultFeed = null;
            AtomFeed batchFeed = null;
            // Counts across pages, so batch ids stay unique and the result is the total sent for
            // deletion.
            int i = 0;
            while (true)
            {

                /* 
                 * enthielt der letzte Query weniger als ITEMS_PER_PAGE Eintraege,
                 * sind keine weiteren Daten vorhanden und es wird kein neuer Query abgerufen.
                 */
                if ((resultFeed != null && resultFeed.Entries.Count < ITEMS_PER_PAGE))
                    break;

                resultFeed = _cs.Query(query);

                if (resultFeed == null || resultFeed.Entries.Count == 0)
                    break;
                
                batchFeed = new AtomFeed(resultFeed);
                                
                OnLog("URI[" + resultFeed.Entries.Count + "]:" + cal.Content.AbsoluteUri, 3);
                foreach (EventEntry a in resultFeed.Entries)
                {           
                    OnLog(a.Title.Text,2);     
                    // tell the service that when it sees this entry, delete it            
                    a.Id = new AtomId(a.EditUri.ToString());
                    a.BatchData = new GDataBatchEntryData(i.ToString(), GDataBatchOperationType.delete);
                    batchFeed.Entries.Add(a);
                    i++;
                }
                // We've now built up the request, so let's hand it off to the service:
                // Submit our update batch as a request
               _cs.Batch(batchFeed, new Uri(resultFeed.Batch));                
            }
            OnLog("deleted:" + i,2);
            OnLog("calendar entries successfully deleted.",1);
            return i;
        }

        public void setCalendarEntry(List<CalendarAppointmentEntry> lst)
        {
            setCalendarEntry(lst, _calendarName);
        }

        /// <summary>
        /// One Insert per appointment; returns true once all succeed. An exception from any Insert
        /// propagates with earlier events already created.
        /// </summary>
        private bool insertCalendarEntries(List<CalendarAppointmentEntry> lst, Uri edit_uri)
        {
            OnLog("insert '" + lst.Count + "' appointments to google calendar.", 2);

            EventEntry entry;
            Where wo;
            foreach (CalendarAppointmentEntry cae in lst)
            {
                entry = new EventEntry();
                entry.Title.Text = cae.Title;
                entry.Content.Content = cae.Content;
                
                wo = new Where();                              
                wo.ValueString = cae.ValueString;

                entry.Locations.Add(wo);
                entry.Times.Add(new When(cae.StartDate,cae.EndDate));

                entry.Authors.Add(new AtomPerson(AtomPersonType.Author, _email));
                
                // Only Private == 1 makes the event private; 0 or any other value makes it public.
                entry.EventVisibility = ( cae.Private==1) ? EventEntry.Visibility.PRIVATE : EventEntry.Visibility.PUBLIC;                

                _cs.Insert(edit_uri, entry);
                OnLog(cae.Title, 3);

            }
            return true;
        }

        private bool insertCalendarEntriesBatchUpdate(List<CalendarAppointmentEntry> lst, Uri edit_uri)
        {
            OnLog("inserting new calendar entries...", 1);

            OnLog("insert '" + lst.Count + "' appointments to google calendar.", 2);

            // The existing event feed is read only to seed the batch feed and supply its batch
            // URI.
            EventQuery query = new EventQuery(edit_uri.AbsoluteUri);            
            EventFeed resultFeed = _cs.Query(query);
            AtomFeed batchFeed = new AtomFeed(resultFeed);


            /* 
             * hinzufuegen von neuen Eintraegen, pro CalendarAppointmentEntry ein Eintrag
             */
            EventEntry entry;            
            int i = 0;
            Where wo;
            foreach (CalendarAppointmentEntry cae in lst)
            {                
                entry = new EventEntry();
                entry.Title.Text = cae.Title;
                entry.Content.Content = cae.Content;

                wo = new Where();                              
                /* 
                 * das ValueString muss<> null,"" sein
                 */
                wo.ValueString = cae.ValueString;                

                entry.Locations.Add(wo);
                entry.Times.Add(new When(cae.StartDate, cae.EndDate));
                entry.Authors.Add(new AtomPerson(AtomPersonType.Author, _email));                
                entry.EventVisibility = (cae.Private == 1) ? EventEntry.Visibility.PRIVATE : EventEntry.Visibility.PUBLIC;

                // All appointments go into a single batch, without the paging used for deletion,
                // and get ids from "0" upward.
                entry.BatchData = new GDataBatchEntryData(i.ToString(), GDataBatchOperationType.insert);
                batchFeed.Entries.Add(entry);                
                i++;

                OnLog(cae.Title,3);

            }            
            OnLog("send BatchFeed to Google...", 1);
            // For three appointments, ids "0" to "2" are sent, and the method returns true only if
            // the reply holds three entries.
            resultFeed = (EventFeed)_cs.Batch(batchFeed, new Uri(resultFeed.Batch));
            OnLog("new calendar entries inserted successful.", 1);

            /* 
             * ist die Anzahl der zu importierenden Termine gleich der Anzahl der
             * importieren Termine?
             */          
            return resultFeed.Entries.Count == i;
        }
        
        
       
        /// <summary>
        /// der events des gwKalenders werden ins Google Konto importiert. 
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="calendar"></param>
        public void setCalendarEntry(List<CalendarAppointmentEntry> lst, String calendar)
        {
            // An existing calendar is emptied first, so the list replaces its events rather than
            // adding to them. A missing one is created, and a failed save throws.
            CalendarEntry cal = getCalendar();            
            if (cal == null)
            {               
                cal = createNewCalendar(calendar);
                cal = saveCalendar(cal);        
                if (cal == null)
                    throw new Exception("Google calendar could not be created.");
            }
            else
            {
                removeCalendarEntriesBatchUpdate(cal);
            }
            
            /*
             * das Abfragen des Calendernamen im URI ergibt keine events die angezeigt werden
             * können. 
             * wird stattdessen im URL die Calendarkennung abgefragt, können die events angezeigt
             * werden.
             */
            string url = cal.EditUri.Content;            
            // calID keeps the leading slash: an edit URI ending in ".../full/abc" gives "/abc", so
            // events go to the feeds base plus "/abc/private/full".
            string calID = url.Substring(url.LastIndexOf('/'));            
            Uri post_uri = new Uri(ConfigurationManager.AppSettings["GoogleCalendarFeeds"]+calID+"/private/full");

            insertCalendarEntriesBatchUpdate(lst,post_uri);
        }
    }
}
