/*
 * Shared setup and end-to-end tests for the Groupwise-to-Google sync job. SyncFixture starts a
 * local Server on the port of the GoogleCalendarFeeds URL from App.config. It also moves into a
 * new temporary directory and points GROUPWISE_POSTOFFICE at a po.xml there. A test writes that
 * post office, saves an account to config.xml, runs `Program.runJob` with its console output
 * captured, and reads the server's calendars through Events. Dispose undoes the directory,
 * console, registry and server changes so the next test starts empty.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CalendaAppl.Exporter;
using CalendaAppl.Groupwise;
using CalendaAppl.UserInfo;
using GoogleServer;
using Xunit;

// The tests share the working directory, the console, the environment and the registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GW2Google.Tests
{
    /// <summary>
    /// A stand-in Google server on the port that App.config names and a fresh working directory for
    /// the post office and config.xml, without the registry key.
    /// </summary>
    internal class SyncFixture : IDisposable
    {
        /// <summary>
        /// These namespaces are used to read the Atom title and the Google where, when and
        /// visibility elements of stored events.
        /// </summary>
        public static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        /// <summary>
        /// Taking the port from the same App.config URL makes the program's requests reach this
        /// server. The server accepts only the one email:password pair listed here, which Account
        /// matches when given that password.
        /// </summary>
        public readonly Server Google = new Server(new Uri(ConfigurationManager.AppSettings["GoogleCalendarFeeds"]).Port, new[] { "hans@gmail.com:geheim" });
        /// <summary>
        /// A GUID in "N" format is 32 hex digits, so each fixture gets a distinct directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        private readonly TextReader _oldIn = Console.In;

        public SyncFixture()
        {
            Google.Start();
            Directory.CreateDirectory(Dir);
            // Relative paths such as config.xml now resolve inside the temporary directory.
            Directory.SetCurrentDirectory(Dir);
            // This points at the po.xml that WritePostOffice saves.
            Environment.SetEnvironmentVariable("GROUPWISE_POSTOFFICE", Path.Combine(Dir, "po.xml"));
            // Under Mono the registry persists in ~/.mono/registry, and runJob prefers it to config.xml.
            new User().deleteRegistryKey();
        }

        /// <summary>
        /// Every field is fixed except the Google password, so a test picks between a working and a
        /// failing login. Nothing is stored until saveToConfig is called.
        /// </summary>
        public static User Account(string googlePassword)
        {
            return new User { CalGoogle = "Testkalender", UsrGoogle = "hans", EmailGoogle = "hans@gmail.com", PwdGoogle = googlePassword,
                              UsrGroupwise = "hmuster", EmailGroupwise = "hmuster@firma.at", PwdGroupwise = "gwpass" };
        }

        /// <summary>
        /// Body and place are derived from the subject, for example subject "Arzt" gives place "Ort
        /// Arzt". The end is always one hour after the start.
        /// </summary>
        public static XElement Message(string className, string subject, DateTime start, bool isPrivate)
        {
            return new XElement("message", new XAttribute("class", className), new XAttribute("subject", subject),
                new XAttribute("body", "Text " + subject), new XAttribute("place", "Ort " + subject),
                new XAttribute("start", start), new XAttribute("end", start.AddHours(1)), new XAttribute("private", isPrivate));
        }

        /// <summary>
        /// Each call overwrites po.xml, so a later run sees only the new messages. The single
        /// user's id and password match Account's Groupwise fields.
        /// </summary>
        public void WritePostOffice(params XElement[] messages)
        {
            new XElement("postoffice", new XElement("user", new XAttribute("id", "hmuster"), new XAttribute("password", "gwpass"), messages))
                .Save(Path.Combine(Dir, "po.xml"));
        }

        /// <summary>
        /// Console.Out is restored in finally even if the action throws; in that case the exception
        /// propagates and the captured text is lost.
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        public string RunJob()
        {
            return Output(() => Program.runJob(true));
        }

        /// <summary>
        /// The events of the stand-in's calendar with that title, none while there is no such calendar.
        /// </summary>
        public XElement[] Events(string calendar)
        {
            // The Server instance is locked while its calendars are enumerated. The first calendar
            // with a matching Atom title is used, and a missing calendar gives an empty array
            // rather than null.
            lock (Google)
                return Google.Calendars.Where(c => (string)c.Entry.Element(Atom + "title") == calendar)
                    .Select(c => c.Events.ToArray()).FirstOrDefault() ?? new XElement[0];
        }

        /// <summary>
        /// The directory is left before it is deleted, so it is no longer the current directory
        /// when removed recursively.
        /// </summary>
        public void Dispose()
        {
            Console.SetIn(_oldIn);
            new User().deleteRegistryKey();
            Directory.SetCurrentDirectory(_oldDir);
            Google.Stop();
            Directory.Delete(Dir, true);
        }
    }

    public class SyncTests : IDisposable
    {
        private readonly SyncFixture _f = new SyncFixture();
        /// <summary>
        /// This is computed once per type, at 10:00 on the day after it is first evaluated.
        /// </summary>
        private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1).AddHours(10);

        public void Dispose()
        {
            _f.Dispose();
        }

        [Fact]
        public void RunJobCopiesTheCurrentAppointmentsAndReplacesThemOnTheNextRun()
        {
            // The post office holds a public appointment, a private one listed twice, one more
            // than a week in the past, and a mail. Only the first two distinct appointments should
            // reach Google.
            _f.WritePostOffice(
                SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Teambesprechung", Tomorrow, false),
                SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Arzt", Tomorrow.AddDays(1), true),
                SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Arzt", Tomorrow.AddDays(1), true),
                SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Vorbei", DateTime.Now.AddDays(-8).AddHours(-1), false),
                SyncFixture.Message("GW.MESSAGE.MAIL", "Post", Tomorrow, false));
            // The correct password lets the Google login succeed.
            SyncFixture.Account("geheim").saveToConfig();

            string output = _f.RunJob();

            Assert.Contains("Teambesprechung", output);
            Assert.Contains("new calendar entries inserted successful.", output);
            XElement[] events = _f.Events("Testkalender");
            // Titles gain a "GW:" prefix and keep the post office order; the duplicate appointment
            // appears once.
            Assert.Equal(new[] { "GW:Teambesprechung", "GW:Arzt" }, events.Select(e => (string)e.Element(SyncFixture.Atom + "title")));
            Assert.Equal(new[] { "Ort Teambesprechung", "Ort Arzt" }, events.Select(e => (string)e.Element(SyncFixture.Gd + "where").Attribute("valueString")));
            Assert.Equal(new[] { Tomorrow, Tomorrow.AddDays(1) }, events.Select(e => (DateTime)e.Element(SyncFixture.Gd + "when").Attribute("startTime")));
            Assert.Equal(new[] { Tomorrow.AddHours(1), Tomorrow.AddDays(1).AddHours(1) }, events.Select(e => (DateTime)e.Element(SyncFixture.Gd + "when").Attribute("endTime")));
            // The part after '#' in the visibility value must follow each message's private flag.
            Assert.Equal(new[] { "event.public", "event.private" }, events.Select(e => ((string)e.Element(SyncFixture.Gd + "visibility").Attribute("value")).Split('#')[1]));

            // A second run with one new appointment must leave only that one, so earlier entries
            // are replaced, not kept.
            _f.WritePostOffice(SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Jour fixe", Tomorrow.AddDays(2), false));
            _f.RunJob();

            Assert.Equal(new[] { "GW:Jour fixe" }, _f.Events("Testkalender").Select(e => (string)e.Element(SyncFixture.Atom + "title")));
        }

        [Fact]
        public void RunJobWithAWrongGooglePasswordCreatesNothing()
        {
            _f.WritePostOffice(SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Teambesprechung", Tomorrow, false));
            SyncFixture.Account("falsch").saveToConfig();

            Assert.Contains("Google Login failed.", _f.RunJob());
            // A failed login must not create even the calendar.
            Assert.Empty(_f.Google.Calendars);
        }

        [Fact]
        public void ClosingOneGroupwiseHelperLeavesTheSessionOfAnotherOpen()
        {
            _f.WritePostOffice(SyncFixture.Message("GW.MESSAGE.APPOINTMENT", "Teambesprechung", Tomorrow, false));
            // Both helpers log in with the same credentials before one is closed; the other must
            // still read its single appointment.
            GroupwiseHelper running = new GroupwiseHelper();
            GroupwiseHelper closed = new GroupwiseHelper();
            running.login("hmuster", "hmuster@firma.at", "gwpass");
            closed.login("hmuster", "hmuster@firma.at", "gwpass");
            closed.close();

            Assert.Single(running.getCalendarEntry());
        }
    }
}
