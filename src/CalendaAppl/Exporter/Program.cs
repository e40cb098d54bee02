/*
 * Runs as a Windows service that copies calendar appointments from the groupware account into a
 * Google calendar, pausing ten minutes between cycles. It can also be driven from the console.
 * Main picks a resource set by culture, can prompt for credentials and store them, hands the
 * service to ServiceBase.Run and then offers a one-off sync. OnStart runs runJob on a single
 * worker thread, and OnPause and OnContinue gate that loop through the shared _running event.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.Resources;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using CalendaAppl.Events;
using CalendaAppl.Google;
using CalendaAppl.Groupwise;
using CalendaAppl.UserInfo;
using CalendaAppl.CalendarAppointment;
using System.Collections.Generic;
using System.Globalization;

namespace CalendaAppl.Exporter
{
    class Program : ServiceBase
    {
        private const String GOOGLE_CAL_NAME = "Groupwise Kalender";
        static Thread _thread = null;
        /// <summary>
        /// Starts signalled, so the worker syncs at once; OnPause resets it, and the loop then
        /// blocks at its next WaitOne.
        /// </summary>
        static ManualResetEvent _running = new ManualResetEvent(true);
        static ResourceManager rm;

        public Program()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            // Must match the ServiceName registered by ProjectInstaller; the same name is also the
            // event log source in OnStart and OnStop.
            this.ServiceName = "GW2Google";
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
            this.CanStop = true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);           
        }

        protected override void OnStart(String[] args)
        {
            EventLog.WriteEntry(this.ServiceName, "GW2Google started", EventLogEntryType.Information);
            // The thread is created once per process; a second OnStart while it is still running
            // starts nothing.
            if (_thread == null)
                _thread = new Thread(runJob);
            if (_thread != null && !_thread.IsAlive)
            {
                _thread.Start();
                _thread.IsBackground = true;
            }
        }

        protected override void OnPause()
        {
            _running.Reset();
        }

        protected override void OnContinue()
        {
            _running.Set();
        }

        protected override void OnStop()
        {
            EventLog.WriteEntry(this.ServiceName, "GW2Google stopped", EventLogEntryType.Information);
        }

        private static void setCulture()
        {
            CultureInfo ci = Thread.CurrentThread.CurrentCulture;
            String lang = ci.Name;
            // Example: "de-AT" or "de-DE" selects the German resource set, while "en-GB" or
            // "fr-FR" falls back to the en-US set.
            if (lang.StartsWith("de-"))
                rm = new ResourceManager("GWAppl.de-AT", Assembly.GetExecutingAssembly());
            else rm = new ResourceManager("GWAppl.en-US", Assembly.GetExecutingAssembly());
            Console.WriteLine(rm.GetString("hallo"));
        }

        public static void Main(String[] args)
        {
            setCulture();
            // The switch is matched case-insensitively, so "-INSTALL" works too; a false result
            // from installService ends Main before the service is run.
            if (args.Length > 0 && args[0].Equals("-install", StringComparison.CurrentCultureIgnoreCase))
            {
                if (!installService())
                    return;  
            }
            ServiceBase[] ServicesToRun = new ServiceBase[] { new Program() };
            ServiceBase.Run(ServicesToRun);
            // After ServiceBase.Run returns, the console offers one synchronous sync on this
            // thread. Only "j" or "J" triggers it, and any exception ends Main quietly.
            try
            {
                Console.WriteLine("Soll nun ein SYNC ausgefuehrt werden?\n[J]..JA\n[N]..NEIN");
                Console.Write(">");                     
                String res = Console.ReadLine();
                if (res!=null && res.Length>0 && res.Equals("j", StringComparison.CurrentCultureIgnoreCase))
                    runJob(true);                
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns false only when the entered Google email lacks '@'; when settings already exist
        /// it returns true without prompting.
        /// </summary>
        public static bool installService()
        {
            CalendaAppl.UserInfo.User u = new User();
            bool confFailed = false;
            // Prompts only when neither a config file nor a registry key exists; otherwise the
            // stored settings are kept.
            if (!u.existsConfig() && !u.existRegistryKey())
            {
                Console.Write("Google Kalendername:");
                u.CalGoogle = Console.ReadLine();
                if (u.CalGoogle.Length <= 0) u.CalGoogle = GOOGLE_CAL_NAME;
                Console.Write("Google Email[user1@gmail.com]:");
                u.EmailGoogle = Console.ReadLine();
                if (u.EmailGoogle.Contains("@"))
                    u.UsrGoogle = u.EmailGoogle.Split('@')[0];
                else
                {
                    Console.Write("Emailadresse ist nicht korrekt.");
                    Console.ReadKey();
                    return false;
                }
                Console.Write("Google Passwort:");
                u.PwdGoogle = Console.ReadLine();
                Console.Write("Groupwise User [userab]:");
                u.UsrGroupwise = Console.ReadLine();
                Console.Write("Groupwise Passwort:");
                u.PwdGroupwise = Console.ReadLine();
                Console.Write("Groupwise Email:");
                u.EmailGroupwise = Console.ReadLine();
                Console.Write("Speichern in:\n\t[0]XML-Datei(default)\n\t[1]Registry\n\t[2]Mozilla Pwd-Manager(noch nicht eingebunden)\nEingabe:");
                String erg = Console.ReadLine();
                short val = 0;
                // Any positive number, such as 1 or 2, selects the registry and removes the config
                // file. A 0, a negative number or a non-numeric answer selects the XML file and
                // removes the registry key, so only one store remains.
                if (short.TryParse(erg, out val) && val > 0)
                {
                    Console.Write("Es wird in die Registry gespeichert...");
                    u.saveToRegistry();
                    u.deleteConfig();
                }
                else
                {
                    Console.Write("Es wird in die XML-Datei gespeichert...");
                    u.saveToConfig();
                    u.deleteRegistryKey();
                }
                Console.WriteLine("Loeschen Sie das ConfigFile od. RegistryKey[CalendaAppl] um die Eingaben erneut zu machen.");
                Console.ReadKey();
                confFailed = true;
            }
            else confFailed = true;
            if (!confFailed)
            {
                Console.Write("Konfiguration fehlgeschlagen.\nInstallation war nicht erfolgreich...");
                Console.ReadKey();
                return false;
            }
            return true;
        }

        public static void runJob()
        {
            runJob(false);
        }

        public static void runJob(bool runOnce)
        {
            CalendaAppl.UserInfo.User u = new User();
            bool readUser = false;
            // The registry takes precedence; the config file is read only when no registry key
            // exists.
            if (u.existRegistryKey())
                readUser = u.readFromRegistry();
            else if(u.existsConfig())
                readUser = u.readFromConfig();
            if (!readUser)
            {
                Console.Write("Konfiguration konnte nicht gelesen werden.");
                return;
            }
            // Level 1 shows the appointment subjects logged by GroupwiseHelper but not its level-3
            // error reports.
            EventListener evl = new EventListener(1);
            GroupwiseHelper gwh = new GroupwiseHelper();
            GoogleHelper gh = new GoogleHelper();
            List<CalendarAppointmentEntry> lce = null;
            evl.Attach(gwh);
            evl.Attach(gh);
            while (true)
            {
                // A paused service syncs again once it is continued.
                _running.WaitOne();
                try
                {
                    gwh.login(u.UsrGroupwise, u.EmailGroupwise, u.PwdGroupwise);
                    lce = gwh.getCalendarEntry();
                   
                    // A failed Google login is turned into an exception, so the catch below
                    // reports it and the fetched entries are not written.
                    if (!gh.login(u.UsrGoogle, u.EmailGoogle, u.PwdGoogle, u.CalGoogle))
                        throw new Exception("Google Login failed.");
                    gh.setCalendarEntry(lce, u.CalGoogle); 
                }
                catch (Exception x)
                {
                    Console.Write(x.Message);
                }
                finally
                {
                    // Clearing and dropping the list releases the entries before the pause, so
                    // each cycle starts from a fresh fetch.
                    if (lce != null) lce.Clear();
                    lce = null;
                }
                if (runOnce) break;
                // 600000 ms is ten minutes between cycles; a pause takes effect only at the next
                // WaitOne.
                Thread.Sleep(600000);
            }
            // The loop is left only through the runOnce break, so this cleanup follows a one-off
            // sync.
            if (evl != null) evl.Detach();
            evl = null;
            if (gwh != null) gwh.close();
            gwh = null;
            if (gh != null) gh = null;
        }

        /// <summary>
        /// Builds 61 sample entries: one private three-hour entry starting now, then, for i = 0 to
        /// 59, entries starting 1 to 60 days ahead, each four hours long.
        /// </summary>
        private static List<CalendarAppointmentEntry> testAppointments()
        {
            List<CalendarAppointmentEntry> lce = new List<CalendarAppointmentEntry>();
            CalendarAppointmentEntry ce = new CalendarAppointmentEntry();
            ce.Title = "Test neuer Kalender";
            ce.Content = "TEST mit neuem Kaleder...";
            ce.StartDate = DateTime.Now;
            ce.EndDate = DateTime.Now.AddHours(3);
            ce.Private = 1;
            ce.ValueString = "Value String";
            lce.Add(ce);
            int i = 0;
            while (i < 60)
            {
                CalendarAppointmentEntry ce1 = new CalendarAppointmentEntry();
                ce1.Title = "TestEntry " + i.ToString();
                ce1.StartDate = DateTime.Now.AddDays(1 + i);
                ce1.EndDate = DateTime.Now.AddDays(1 + i).AddHours(4);
                lce.Add(ce1);
                i++;
            }
            return lce;
        }
    }
}
