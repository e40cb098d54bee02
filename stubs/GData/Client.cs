// Stand-in for Google.GData.Client (no NuGet package serves it): only the types and members that
// GoogleHelper uses. Entries and feeds travel as Atom XML with the gd, gCal and batch namespaces;
// CalendarService sends them over HTTP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Google.GData.Calendar;

namespace Google.GData.Client
{
    internal static class Ns
    {
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        public static readonly XNamespace GCal = "http://schemas.google.com/gCal/2005";
        public static readonly XNamespace Batch = "http://schemas.google.com/gdata/batch";
        public const string BatchRel = "http://schemas.google.com/g/2005#batch";

        public static string Value(XElement parent, XName name)
        {
            XElement e = parent.Element(name);
            return e == null ? null : (string)e.Attribute("value");
        }

        public static string Link(XElement parent, string rel)
        {
            return parent.Elements(Atom + "link").Where(l => (string)l.Attribute("rel") == rel)
                .Select(l => (string)l.Attribute("href")).FirstOrDefault();
        }
    }

    public class AtomTextConstruct
    {
        public string Text { get; set; }
    }

    public class AtomContent
    {
        public string Content { get; set; }
        /// <summary>The src address of the content, as the server gave it.</summary>
        public string AbsoluteUri { get; set; }
    }

    public class AtomUri
    {
        public AtomUri(string content)
        {
            Content = content;
        }

        public string Content { get; set; }

        public override string ToString()
        {
            return Content;
        }
    }

    public class AtomId : AtomUri
    {
        public AtomId(string content) : base(content)
        {
        }
    }

    public enum AtomPersonType { Author }

    public class AtomPerson
    {
        /// <summary>
        /// This stub drops the type, and ToXml writes every person as an author; the real
        /// AtomPerson keeps its type, which picks an author or contributor element.
        /// </summary>
        public AtomPerson(AtomPersonType type, string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    /// <summary>
    /// Only insert and delete exist in this stub; the real GDataBatchOperationType also has update
    /// and query.
    /// </summary>
    public enum GDataBatchOperationType { insert, delete }

    public class GDataBatchEntryData
    {
        public GDataBatchEntryData(string id, GDataBatchOperationType type)
        {
            Id = id;
            Type = type;
        }

        public string Id { get; set; }
        public GDataBatchOperationType Type { get; set; }
    }

    public class AtomEntry
    {
        public AtomEntry()
        {
            Title = new AtomTextConstruct();
            Summary = new AtomTextConstruct();
            Content = new AtomContent();
            Authors = new List<AtomPerson>();
        }

        public AtomId Id { get; set; }
        public AtomTextConstruct Title { get; private set; }
        public AtomTextConstruct Summary { get; private set; }
        public AtomContent Content { get; private set; }
        public AtomUri EditUri { get; set; }
        public List<AtomPerson> Authors { get; private set; }
        public GDataBatchEntryData BatchData { get; set; }
        internal CalendarService Service { get; set; }

        /// <summary>
        /// Sends DELETE to the entry's edit link.
        /// </summary>
        public void Delete()
        {
            Service.Delete(new Uri(EditUri.Content));
        }

        internal XElement ToXml()
        {
            return new XElement(Ns.Atom + "entry",
                new XAttribute(XNamespace.Xmlns + "gd", Ns.Gd),
                new XAttribute(XNamespace.Xmlns + "gCal", Ns.GCal),
                new XAttribute(XNamespace.Xmlns + "batch", Ns.Batch),
                Id == null ? null : new XElement(Ns.Atom + "id", Id.Content),
                new XElement(Ns.Atom + "title", new XAttribute("type", "text"), Title.Text),
                Summary.Text == null ? null : new XElement(Ns.Atom + "summary", new XAttribute("type", "text"), Summary.Text),
                new XElement(Ns.Atom + "content", Content.AbsoluteUri == null ? (object)Content.Content : new XAttribute("src", Content.AbsoluteUri)),
                EditUri == null ? null : new XElement(Ns.Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", EditUri.Content)),
                Authors.Select(a => new XElement(Ns.Atom + "author", new XElement(Ns.Atom + "name", a.Name))),
                BatchData == null ? null : new XElement(Ns.Batch + "id", BatchData.Id),
                BatchData == null ? null : new XElement(Ns.Batch + "operation", new XAttribute("type", BatchData.Type)),
                ExtensionsToXml());
        }

        protected virtual IEnumerable<XElement> ExtensionsToXml()
        {
            return Enumerable.Empty<XElement>();
        }

        internal virtual void FromXml(XElement e)
        {
            string id = (string)e.Element(Ns.Atom + "id");
            Id = id == null ? null : new AtomId(id);
            Title.Text = (string)e.Element(Ns.Atom + "title");
            Summary.Text = (string)e.Element(Ns.Atom + "summary");
            XElement content = e.Element(Ns.Atom + "content");
            if (content != null)
            {
                Content.Content = content.Value;
                Content.AbsoluteUri = (string)content.Attribute("src");
            }
            string edit = Ns.Link(e, "edit");
            EditUri = edit == null ? null : new AtomUri(edit);
            foreach (XElement author in e.Elements(Ns.Atom + "author"))
                Authors.Add(new AtomPerson(AtomPersonType.Author, (string)author.Element(Ns.Atom + "name")));
        }
    }

    public class AtomFeed
    {
        public AtomFeed()
        {
            Entries = new List<AtomEntry>();
        }

        /// <summary>
        /// A new, empty feed for the same batch address.
        /// </summary>
        public AtomFeed(AtomFeed feed) : this()
        {
            Batch = feed.Batch;
        }

        public List<AtomEntry> Entries { get; private set; }
        /// <summary>The address of the feed's batch link.</summary>
        public string Batch { get; set; }

        internal virtual AtomEntry CreateEntry()
        {
            return new AtomEntry();
        }

        internal XElement ToXml()
        {
            return new XElement(Ns.Atom + "feed", Entries.Select(e => e.ToXml()));
        }

        internal void FromXml(XElement feed, CalendarService service)
        {
            Batch = Ns.Link(feed, Ns.BatchRel);
            foreach (XElement e in feed.Elements(Ns.Atom + "entry"))
            {
                AtomEntry entry = CreateEntry();
                entry.FromXml(e);
                entry.Service = service;
                Entries.Add(entry);
            }
        }
    }

    public class FeedQuery
    {
        public Uri Uri { get; set; }
        /// <summary>Sent as max-results when above 0.</summary>
        public int NumberToRetrieve { get; set; }
    }
}
