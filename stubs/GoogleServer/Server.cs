// Stand-in for Google's ClientLogin and Calendar servers (a sign-in service and a server that can't
// be had here). It answers on http://127.0.0.1:PORT and keeps its accounts, tokens, calendars and
// events in memory:
//   POST /accounts/ClientLogin                           sign in, answers SID=, LSID=, Auth=
//   GET|POST /calendar/feeds/default/owncalendars/full   the account's calendars
//   DELETE   /calendar/feeds/default/owncalendars/full/CALID
//   GET|POST /calendar/feeds/CALID/private/full          a calendar's events (GET takes max-results)
//   DELETE   /calendar/feeds/CALID/private/full/EVENTID
//   POST     /calendar/feeds/CALID/private/full/batch    batch insert and delete
// Start: mono GoogleServer.exe PORT EMAIL:PASSWORD [EMAIL:PASSWORD ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GoogleServer
{
    public class Server
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace Batch = "http://schemas.google.com/gdata/batch";
        private const string Feeds = "/calendar/feeds/";
        private const string OwnCalendars = Feeds + "default/owncalendars/full";

        public class Calendar
        {
            public string Id;
            public string Owner;
            public XElement Entry;
            public List<XElement> Events = new List<XElement>();
        }

        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _tokens = new Dictionary<string, string>();
        private readonly HttpListener _listener = new HttpListener();
        private int _next;

        /// <summary>
        /// All calendars of all accounts. Lock the server while reading them.
        /// </summary>
        public readonly List<Calendar> Calendars = new List<Calendar>();

        public Server(int port, IEnumerable<string> accounts)
        {
            foreach (string account in accounts)
                _passwords[account.Substring(0, account.IndexOf(':'))] = account.Substring(account.IndexOf(':') + 1);
            // This stub answers over plain HTTP on the loopback address only; Google's ClientLogin
            // endpoint is reached over HTTPS.
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args.Skip(1)).Start();
            Console.WriteLine("Google stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    lock (this)
                    {
                        try { Handle(context); }
                        catch (Exception e) { Reply(context, 500, "text/plain", e.Message); }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string method = request.HttpMethod;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string host = request.Url.GetLeftPart(UriPartial.Authority);
            string email, password;

            if (path == "/accounts/ClientLogin" && method == "POST")
            {
                ILookup<string, string> form = body.Split('&').Select(p => p.Split(new[] { '=' }, 2))
                    .ToLookup(p => Uri.UnescapeDataString(p[0]), p => p.Length < 2 ? "" : Uri.UnescapeDataString(p[1].Replace('+', ' ')));
                // Only Email and Passwd are read; Google's ClientLogin also takes accountType,
                // service and source fields, which this stub ignores.
                email = form["Email"].FirstOrDefault();
                if (email == null || !_passwords.TryGetValue(email, out password) || password != form["Passwd"].FirstOrDefault())
                {
                    Reply(context, 403, "text/plain", "Error=BadAuthentication\n");
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                _tokens[token] = email;
                Reply(context, 200, "text/plain", "SID=sid" + token + "\nLSID=lsid" + token + "\nAuth=" + token + "\n");
                return;
            }

            string auth = request.Headers["Authorization"] ?? "";
            if (!path.StartsWith(Feeds) || !auth.StartsWith("GoogleLogin auth=") || !_tokens.TryGetValue(auth.Substring(17), out email))
            {
                Reply(context, 401, "text/plain", "Unauthorized");
                return;
            }

            if (path == OwnCalendars && method == "GET")
            {
                Reply(context, 200, Feed(Calendars.Where(c => c.Owner == email).Select(c => c.Entry), null));
                return;
            }
            if (path == OwnCalendars && method == "POST")
            {
                // The posted entry is kept as sent, with only an id, an edit link, an author and a
                // content src added; the real service also gives each entry an updated element,
                // which Atom requires.
                Calendar created = new Calendar { Id = "cal" + ++_next, Owner = email, Entry = XElement.Parse(body) };
                string edit = host + OwnCalendars + "/" + created.Id;
                SetAddresses(created.Entry, edit);
                created.Entry.Add(new XElement(Atom + "author", new XElement(Atom + "name", email)));
                created.Entry.SetElementValue(Atom + "content", null);
                created.Entry.Add(new XElement(Atom + "content", new XAttribute("src", host + Feeds + created.Id + "/private/full")));
                Calendars.Add(created);
                Reply(context, 201, created.Entry);
                return;
            }
            if (path.StartsWith(OwnCalendars + "/") && method == "DELETE")
            {
                int removed = Calendars.RemoveAll(c => c.Owner == email && c.Id == path.Substring(OwnCalendars.Length + 1));
                Reply(context, removed > 0 ? 200 : 404, "text/plain", "");
                return;
            }

            // CALID/private/full[/batch|/EVENTID]
            string[] parts = path.Substring(Feeds.Length).Split('/');
            Calendar calendar = Calendars.FirstOrDefault(c => c.Owner == email && c.Id == parts[0]);
            if (calendar == null || parts.Length < 3 || parts[1] != "private" || parts[2] != "full")
            {
                Reply(context, 404, "text/plain", "Not found");
                return;
            }
            string events = host + Feeds + calendar.Id + "/private/full";
            if (parts.Length == 3 && method == "GET")
            {
                int max;
                if (!int.TryParse(request.QueryString["max-results"], out max)) max = int.MaxValue;
                Reply(context, 200, Feed(calendar.Events.Take(max), events + "/batch"));
            }
            else if (parts.Length == 3 && method == "POST")
                Reply(context, 201, AddEvent(calendar, XElement.Parse(body), events));
            else if (parts.Length == 4 && parts[3] == "batch" && method == "POST")
                Reply(context, 200, Feed(XElement.Parse(body).Elements(Atom + "entry").Select(e => BatchOperation(calendar, e, events)), null));
            else if (parts.Length == 4 && method == "DELETE")
                Reply(context, calendar.Events.RemoveAll(e => (string)e.Element(Atom + "id") == events + "/" + parts[3]) > 0 ? 200 : 404, "text/plain", "");
            else
                Reply(context, 404, "text/plain", "Not found");
        }

        private XElement BatchOperation(Calendar calendar, XElement entry, string events)
        {
            string operation = (string)entry.Element(Batch + "operation").Attribute("type");
            XElement answer;
            int status;
            if (operation == "insert")
            {
                answer = new XElement(AddEvent(calendar, entry, events));
                status = 201;
            }
            else
            {
                string id = (string)entry.Element(Atom + "id");
                status = operation == "delete" && calendar.Events.RemoveAll(e => (string)e.Element(Atom + "id") == id) > 0 ? 200 : 404;
                answer = new XElement(Atom + "entry", new XElement(Atom + "id", id));
            }
            answer.SetElementValue(Batch + "id", (string)entry.Element(Batch + "id"));
            answer.Add(new XElement(Batch + "operation", new XAttribute("type", operation)),
                       new XElement(Batch + "status", new XAttribute("code", status)));
            return answer;
        }

        private XElement AddEvent(Calendar calendar, XElement entry, string events)
        {
            XElement created = new XElement(entry);
            created.Elements().Where(e => e.Name.Namespace == Batch).Remove();
            SetAddresses(created, events + "/ev" + ++_next);
            calendar.Events.Add(created);
            return created;
        }

        private static void SetAddresses(XElement entry, string edit)
        {
            entry.SetElementValue(Atom + "id", edit);
            entry.Elements(Atom + "link").Where(l => (string)l.Attribute("rel") == "edit").Remove();
            entry.Add(new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", edit)));
        }

        private static XElement Feed(IEnumerable<XElement> entries, string batch)
        {
            return new XElement(Atom + "feed",
                batch == null ? null : new XElement(Atom + "link", new XAttribute("rel", "http://schemas.google.com/g/2005#batch"), new XAttribute("href", batch)),
                entries.Select(e => new XElement(e)));
        }

        private static void Reply(HttpListenerContext context, int status, XElement xml)
        {
            Reply(context, status, "application/atom+xml; charset=UTF-8", xml.ToString());
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
