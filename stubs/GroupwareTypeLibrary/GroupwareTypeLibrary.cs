// Stand-in for the GroupWise client library GroupwareTypeLibrary (a COM library; no GroupWise post
// office can be had here). It holds only what GroupwiseHelper calls and reads the post office from
// the XML file that the environment variable GROUPWISE_POSTOFFICE names:
// <postoffice>
//   <user id="userab" password="...">
//     <message class="GW.MESSAGE.APPOINTMENT" subject="..." body="..." place="..."
//              start="2026-12-15T10:00:00" end="2026-12-15T11:00:00" private="true" />
//   </user>
// </postoffice>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GroupwareTypeLibrary
{
    public class GWSession2Class
    {
        internal bool _quit;

        /// <summary>
        /// Reads the post office anew at every login; an unknown user or a wrong password throws.
        /// </summary>
        public Account Login(string user, string commandLine, string password, object whenToPrompt, object reserved)
        {
            XElement found = XDocument.Load(Environment.GetEnvironmentVariable("GROUPWISE_POSTOFFICE")).Root.Elements("user")
                .FirstOrDefault(u => (string)u.Attribute("id") == user && (string)u.Attribute("password") == password);
            if (found == null)
                throw new UnauthorizedAccessException("GroupWise login failed for user '" + user + "'.");
            return new Account(this, found.Elements("message").Select(Message.FromXml).ToList());
        }

        /// <summary>
        /// Ends the session; its accounts can't be read any more.
        /// </summary>
        public void Quit()
        {
            _quit = true;
        }
    }

    public class Account
    {
        private readonly GWSession2Class _session;
        private readonly Folder _calendar;

        internal Account(GWSession2Class session, List<Message> messages)
        {
            _session = session;
            _calendar = new Folder(messages);
        }

        public Folder Calendar
        {
            get
            {
                if (_session._quit)
                    throw new InvalidOperationException("The GroupWise session has ended.");
                return _calendar;
            }
        }
    }

    public class Folder
    {
        internal Folder(List<Message> messages)
        {
            Messages = messages;
        }

        /// <summary>
        /// The user's messages in the order of the post office file.
        /// </summary>
        public IEnumerable<Message> Messages { get; private set; }
    }

    public class Message
    {
        public string ClassName { get; private set; }

        internal static Message FromXml(XElement m)
        {
            string className = (string)m.Attribute("class");
            if (!className.StartsWith("GW.MESSAGE.APPOINTMENT"))
                return new Message { ClassName = className };
            return new Appointment2
            {
                ClassName = className,
                Subject = new MessageText((string)m.Attribute("subject")),
                BodyText = new MessageText((string)m.Attribute("body") ?? ""),
                Place = (string)m.Attribute("place") ?? "",
                StartDate = (DateTime)m.Attribute("start"),
                EndDate = (DateTime)m.Attribute("end"),
                Private = (bool?)m.Attribute("private") ?? false
            };
        }
    }

    public class Appointment2 : Message
    {
        public MessageText Subject { get; internal set; }
        public MessageText BodyText { get; internal set; }
        public string Place { get; internal set; }
        public DateTime StartDate { get; internal set; }
        public DateTime EndDate { get; internal set; }
        public bool Private { get; internal set; }
    }

    public class MessageText
    {
        internal MessageText(string plainText)
        {
            PlainText = plainText;
        }

        public string PlainText { get; private set; }
    }
}
