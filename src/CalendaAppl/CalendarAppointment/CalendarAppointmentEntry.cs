/*
 * Holds one calendar appointment in plain mutable fields. GroupwiseHelper fills it, and Program
 * hands a list of them to GoogleHelper.setCalendarEntry. The texts start empty and both dates
 * start at the moment the entry is built, so no field is ever null on a fresh entry.
 */
using System;

namespace CalendaAppl.CalendarAppointment
{
    class CalendarAppointmentEntry
    {
        private String _title = "";
        private String _content = "";
        private String _valueString = "";
        /// <summary>
        /// Used as a 0/1 flag; GroupwiseHelper stores 1 for a private appointment and 0 otherwise.
        /// </summary>
        private int _private = 0;
        private DateTime _startDate = DateTime.Now;
        private DateTime _endDate = DateTime.Now;

        public String Title 
        {
            get { return _title; }
            set { _title = value; }
        }
        public String Content
        {
            get { return _content; }
            set { _content = value; }
        }
        public String ValueString
        {
            get { return _valueString; }    
            set { _valueString = value; }
        }
        public int Private
        {
            get { return _private; }
            set { _private = value; }
        }
        public DateTime StartDate
        {
            get { return _startDate; }
            set { _startDate = value; }        
        }
        public DateTime EndDate{
            get { return _endDate; }
            set { _endDate = value; }
        }
    }
}
