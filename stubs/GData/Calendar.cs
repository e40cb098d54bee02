// Stand-in for Google.GData.Calendar (no NuGet package serves it): the calendar service, its queries,
// feeds and entries as GoogleHelper uses them. Every request carries the token that
// SetAuthenticationToken was given; an answer other than 2xx throws a WebException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Google.GData.Client;
using Google.GData.Extensions;

namespace Google.GData.Calendar
{
    public class CalendarQuery : FeedQuery
    {
    }

    public class EventQuery : FeedQuery
    {
        public EventQuery(string uri)
        {
            Uri = new Uri(uri);
        }
    }

    public class CalendarFeed : AtomFeed
    {
        internal override AtomEntry CreateEntry()
        {
            return new CalendarEntry();
        }
    }

    public class EventFeed : AtomFeed
    {
        internal override AtomEntry CreateEntry()
        {
            return new EventEntry();
        }
    }

    public class CalendarEntry : AtomEntry
    {
        public string TimeZone { get; set; }
        public bool Hidden { get; set; }
        public string Color { get; set; }
        public Where Location { get; set; }
        public bool Selected { get; set; }

        protected override IEnumerable<XElement> ExtensionsToXml()
        {
            if (TimeZone != null) yield return new XElement(Ns.GCal + "timezone", new XAttribute("value", TimeZone));
            yield return new XElement(Ns.GCal + "hidden", new XAttribute("value", Hidden));
            if (Color != null) yield return new XElement(Ns.GCal + "color", new XAttribute("value", Color));
            if (Location != null) yield return EventEntry.WhereToXml(Location);
            yield return new XElement(Ns.GCal + "selected", new XAttribute("value", Selected));
        }

        internal override void FromXml(XElement e)
        {
            base.FromXml(e);
            TimeZone = Ns.Value(e, Ns.GCal + "timezone");
            Hidden = Ns.Value(e, Ns.GCal + "hidden") == "true";
            Color = Ns.Value(e, Ns.GCal + "color");
            Location = e.Elements(Ns.Gd + "where").Select(EventEntry.WhereFromXml).FirstOrDefault();
            Selected = Ns.Value(e, Ns.GCal + "selected") == "true";
        }
    }

    public class EventEntry : AtomEntry
    {
        public class Visibility
        {
            /// <summary>
            /// Only PRIVATE and PUBLIC exist in this stub; the real EventEntry.Visibility also
            /// offers DEFAULT and CONFIDENTIAL.
            /// </summary>
            public static readonly Visibility PRIVATE = new Visibility(Ns.Gd.NamespaceName + "#event.private");
            public static readonly Visibility PUBLIC = new Visibility(Ns.Gd.NamespaceName + "#event.public");

            public Visibility(string value)
            {
                Value = value;
            }

            public string Value { get; private set; }
        }

        public EventEntry()
        {
            Locations = new List<Where>();
            Times = new List<When>();
        }

        public List<Where> Locations { get; private set; }
        public List<When> Times { get; private set; }
        public Visibility EventVisibility { get; set; }

        internal static XElement WhereToXml(Where w)
        {
            return new XElement(Ns.Gd + "where",
                String.IsNullOrEmpty(w.Rel) ? null : new XAttribute("rel", w.Rel),
                String.IsNullOrEmpty(w.Label) ? null : new XAttribute("label", w.Label),
                w.ValueString == null ? null : new XAttribute("valueString", w.ValueString));
        }

        internal static Where WhereFromXml(XElement w)
        {
            return new Where((string)w.Attribute("rel"), (string)w.Attribute("label"), (string)w.Attribute("valueString"));
        }

        protected override IEnumerable<XElement> ExtensionsToXml()
        {
            foreach (Where w in Locations)
                yield return WhereToXml(w);
            foreach (When w in Times)
                yield return new XElement(Ns.Gd + "when",
                    new XAttribute("startTime", XmlConvert.ToString(w.StartTime, XmlDateTimeSerializationMode.Local)),
                    new XAttribute("endTime", XmlConvert.ToString(w.EndTime, XmlDateTimeSerializationMode.Local)));
            if (EventVisibility != null)
                yield return new XElement(Ns.Gd + "visibility", new XAttribute("value", EventVisibility.Value));
        }

        internal override void FromXml(XElement e)
        {
            base.FromXml(e);
            Locations.AddRange(e.Elements(Ns.Gd + "where").Select(WhereFromXml));
            foreach (XElement w in e.Elements(Ns.Gd + "when"))
                Times.Add(new When(XmlConvert.ToDateTime((string)w.Attribute("startTime"), XmlDateTimeSerializationMode.Local),
                                   XmlConvert.ToDateTime((string)w.Attribute("endTime"), XmlDateTimeSerializationMode.Local)));
            string visibility = Ns.Value(e, Ns.Gd + "visibility");
            if (visibility != null)
                EventVisibility = new[] { Visibility.PRIVATE, Visibility.PUBLIC }.FirstOrDefault(v => v.Value == visibility)
                                  ?? new Visibility(visibility);
        }
    }

    public class CalendarService
    {
        private string _token;

        /// <summary>
        /// The application name is ignored in this stub; the real CalendarService puts it into the
        /// User-Agent of its requests.
        /// </summary>
        public CalendarService(string applicationName)
        {
        }

        /// <summary>
        /// Every following request carries "Authorization: GoogleLogin auth=TOKEN".
        /// </summary>
        public void SetAuthenticationToken(string token)
        {
            _token = token;
        }

        public CalendarFeed Query(CalendarQuery query)
        {
            return Read(new CalendarFeed(), Send("GET", Address(query), null));
        }

        public EventFeed Query(EventQuery query)
        {
            return Read(new EventFeed(), Send("GET", Address(query), null));
        }

        /// <summary>
        /// POSTs the entry to the feed and returns the entry that the server created.
        /// </summary>
        public TEntry Insert<TEntry>(Uri feedUri, TEntry entry) where TEntry : AtomEntry, new()
        {
            TEntry created = new TEntry();
            created.FromXml(XElement.Parse(Send("POST", feedUri, entry.ToXml())));
            created.Service = this;
            return created;
        }

        /// <summary>
        /// POSTs the feed's entries with their batch:id and batch:operation; the answer holds one
        /// entry per operation.
        /// </summary>
        public AtomFeed Batch(AtomFeed feed, Uri batchUri)
        {
            return Read(new EventFeed(), Send("POST", batchUri, feed.ToXml()));
        }

        internal void Delete(Uri uri)
        {
            Send("DELETE", uri, null);
        }

        private static Uri Address(FeedQuery query)
        {
            // Only max-results goes into the address in this stub; the real FeedQuery also turns
            // its other set properties, such as StartIndex, into query parameters.
            return query.NumberToRetrieve > 0 ? new Uri(query.Uri + "?max-results=" + query.NumberToRetrieve) : query.Uri;
        }

        private TFeed Read<TFeed>(TFeed feed, string xml) where TFeed : AtomFeed
        {
            feed.FromXml(XElement.Parse(xml), this);
            return feed;
        }

        private string Send(string method, Uri uri, XElement body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Headers.Add("Authorization", "GoogleLogin auth=" + _token);
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                request.ContentType = "application/atom+xml; charset=UTF-8";
                using (Stream s = request.GetRequestStream())
                    s.Write(data, 0, data.Length);
            }
            // A failed request comes out here as the WebException of GetResponse; the real library
            // wraps such failures in a GDataRequestException instead.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
