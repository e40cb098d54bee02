/*
 * Tests the interactive install, the start greeting, the Windows service installer and log-level
 * filtering. Install feeds prepared answers to `Program.installService` through the console, one
 * line per prompt, and discards what it prints. Each test builds its own SyncFixture, so it starts
 * in an empty temporary working directory with no registry key and cleans up on Dispose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using CalendaAppl.Events;
using CalendaAppl.Exporter;
using CalendaAppl.Groupwise;
using CalendaAppl.UserInfo;
using Xunit;

namespace GW2Google.Tests
{
    public class SetupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so every test gets its own fixture and
        /// directory.
        /// </summary>
        private readonly SyncFixture _f = new SyncFixture();

        public void Dispose()
        {
            _f.Dispose();
        }

        /// <summary>
        /// Each "\n"-separated line answers the next prompt; the result is whatever installService
        /// returns.
        /// </summary>
        private static bool Install(string answers)
        {
            Console.SetIn(new StringReader(answers));
            bool installed = false;
            SyncFixture.Output(() => installed = Program.installService());
            return installed;
        }

        [Fact]
        public void InstallServiceStoresTheAccountsInTheChosenStoreAndThenAsksNothing()
        {
            // An empty first answer is expected to give the default calendar name, and the
            // trailing "0" chooses config.xml over the registry. The Google user name is expected
            // to be the part of the email before the @.
            Assert.True(Install("\nhans@gmail.com\ngeheim\nhmuster\ngwpass\nhmuster@firma.at\n0\n"));
            User xml = new User();
            Assert.False(xml.existRegistryKey());
            Assert.True(xml.readFromConfig());
            Assert.Equal(new[] { "Groupwise Kalender", "hans", "hans@gmail.com", "geheim", "hmuster", "hmuster@firma.at", "gwpass" },
                         new[] { xml.CalGoogle, xml.UsrGoogle, xml.EmailGoogle, xml.PwdGoogle, xml.UsrGroupwise, xml.EmailGroupwise, xml.PwdGroupwise });
            string stored = File.ReadAllText("config.xml");
            // The Google password must not appear in plain text in the stored file.
            Assert.DoesNotContain("geheim", stored);

            // Different answers are offered, yet config.xml must stay byte-identical, so an
            // existing store is neither rewritten nor re-encoded.
            Assert.True(Install("Kalender\nhans@gmail.com\nanders\n"));
            Assert.Equal(stored, File.ReadAllText("config.xml"));

            File.Delete("config.xml");
            // Once config.xml is gone the questions are asked again, and "1" chooses the registry.
            Assert.True(Install("Kalender\nhans@gmail.com\ngeheim\nhmuster\ngwpass\nhmuster@firma.at\n1\n"));
            User registry = new User();
            Assert.False(registry.existsConfig());
            Assert.True(registry.readFromRegistry());
            Assert.Equal(new[] { "Kalender", "hans", "geheim", "hmuster@firma.at", "gwpass" },
                         new[] { registry.CalGoogle, registry.UsrGoogle, registry.PwdGoogle, registry.EmailGroupwise, registry.PwdGroupwise });
        }

        [Fact]
        public void InstallServiceWithoutAtInTheEmailStoresNothing()
        {
            // The Google email lacks an @, so the install must fail and leave both stores empty.
            Assert.False(Install("Kalender\nhans.gmail.com\ngeheim\nhmuster\ngwpass\nhmuster@firma.at\n0\n"));
            Assert.False(new User().existsConfig());
            Assert.False(new User().existRegistryKey());
        }

        [Theory]
        [InlineData("de-AT", "Hallo")]
        [InlineData("en-US", "hallo")]
        public void EveryStartGreetsInTheCurrentCulture(string culture, string greeting)
        {
            // The thread culture is restored in finally so it cannot leak into later tests on this
            // thread.
            CultureInfo oldCulture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            Console.SetIn(new StringReader("N\n"));
            try
            {
                // The greeting must be the very first output line: capitalised for de-AT, lower
                // case for en-US.
                Assert.StartsWith(greeting + Environment.NewLine, SyncFixture.Output(() => Program.Main(new String[0])));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = oldCulture;
            }
        }

        [Fact]
        public void ProjectInstallerInstallsTheProgramsServiceAsLocalSystemWithAutomaticStart()
        {
            ProjectInstaller installer = new ProjectInstaller();
            // Single fails if there are zero or several installers of that type.
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            // The installer must name the same service that Program runs as.
            Assert.Equal(new Program().ServiceName, service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        [Theory]
        [InlineData(1, "1\n")]
        [InlineData(0, "")]
        [InlineData(5, "1\n2\n3\n")]
        public void EventListenerPrintsMessagesUpToItsLevelAndNoneAboveThree(int level, string printed)
        {
            // Messages 1 to 4 are logged at levels equal to their text. Level 1 prints only "1",
            // level 0 prints nothing, and level 5 still prints only 1 to 3, so level 4 never
            // appears.
            GroupwiseHelper gwh = new GroupwiseHelper();
            new EventListener(level).Attach(gwh);
            // Expected lines use the platform newline, as Console writes it.
            Assert.Equal(printed.Replace("\n", Environment.NewLine), SyncFixture.Output(() =>
            {
                for (int i = 1; i <= 4; i++)
                    gwh.OnLog(i.ToString(), i);
            }));
        }
    }
}
