/*
 * Runs the InitializeApplication action on a fresh Machine: once as a new install, otherwise as an
 * upgrade over a site that Upgrade builds first. Upgrade creates the Old virtual directory under
 * sites/Old, writes its DbConnection.udl with SqlHelper and runs the action with
 * PREVIOUSVERSIONINSTALLED=1. The site, data link and scheduled-job values the action reports are
 * then compared with what was written. Property values and Database: lines are taken from the
 * action's printed output.
 */
using System;
using System.IO;
using BelveTia.Instance.Utility;
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class InitializeApplicationTests
    {
        [Fact]
        public void NewInstallFillsTheWebsiteListAndDefaults()
        {
            using (Machine machine = new Machine())
            {
                // WEBSITE_COMBO and WEBSITE_COMBO_Changed name the combo box properties to fill.
                // Each gets a temporary ComboBox row per site, here Order 1, value 1 and the
                // Default Web Site text.
                string output = machine.Run("InitializeApplication", "WEBSITE_COMBO=WEBSITE_ID", "WEBSITE_COMBO_Changed=WEBSITE_ID_Changed");
                Assert.Contains("Result: Success", output);
                Assert.Contains("Database: INSERT INTO ComboBox (Property, `Order`, Value, Text) VALUES ('WEBSITE_ID', 1, '1', 'Default Web Site') TEMPORARY", output);
                Assert.Contains("VALUES ('WEBSITE_ID_Changed', 1, '1', 'Default Web Site')", output);
                // A new install defaults to the RMT directory under wwwroot with the matching
                // localhost URL, a 20-minute session and the RMT database on (local).
                Assert.Equal(machine["wwwroot/RMT"], Machine.Property(output, "TARGETDIR"));
                Assert.Equal("http://localhost/RMT", Machine.Property(output, "WEBSITE_URL"));
                Assert.Equal("20", Machine.Property(output, "WEBSITE_SESSIONTIMEOUT"));
                Assert.Equal("(local)", Machine.Property(output, "SQL_SERVERNAME"));
                Assert.Equal("RMT", Machine.Property(output, "SQL_DATABASENAME"));
                Assert.Equal("SqlMode", Machine.Property(output, "SQL_SECURITYMODE"));
                Assert.Equal("", Machine.Property(output, "SQL_USE_EXISTING_DB"));
                // The seeded WMI instance is a standalone server, so the account is this machine's.
                Assert.Equal(Environment.MachineName, Machine.Property(output, "BELVETIA_DOMAIN"));
                Assert.Equal(Environment.MachineName + "\\IUSR_BelveTia", Machine.Property(output, "BELVETIA_FULLUSERID"));
                // Worked count: $, upper-case, lower-case, digit, eleven more characters and $
                // give 16 characters.
                Assert.Matches(@"^\$[A-Z][a-z][0-9][A-Za-z0-9$%]{11}\$$", Machine.Property(output, "BELVETIA_PASSWORD"));
                Assert.Equal("1", Machine.Property(output, "APPLICATION_INITIALIZED"));

                // Once initialized, a second call changes nothing.
                output = machine.Run("InitializeApplication", "APPLICATION_INITIALIZED=1");
                Assert.DoesNotContain("Database:", output);
                Assert.Null(Machine.Property(output, "TARGETDIR"));
            }
        }

        /// <summary>
        /// Builds a previous installation: site 1's Old directory at sites/Old with the given mode
        /// and a 45-minute timeout, and a data link to Tracker on DBHOST. The data link's
        /// integrated flag and network library come from the caller. It then runs the upgrade and
        /// returns its output.
        /// </summary>
        static string Upgrade(Machine machine, bool integrated, string netLib, string mode = "Windows")
        {
            string folder = machine["sites/Old"];
            Directory.CreateDirectory(folder);
            string message;
            new IisWmiHelper().DoCreateWebsite("1", false, "Old", folder, "HOST\\IUSR_BelveTia", "pw", 45, mode, out message);
            SqlHelper.UpdateDatalinkFile(Path.Combine(folder, "DbConnection.udl"), "DBHOST", "Tracker", integrated, "sa", "s3cret", netLib);
            return machine.Run("InitializeApplication", "PREVIOUSVERSIONINSTALLED=1", "WEBSITE_ID=1", "WEBSITE_VDIRNAME=Old",
                "WEBSITE_COMBO=WEBSITE_ID", "WEBSITE_COMBO_Changed=WEBSITE_ID_Changed");
        }

        [Fact]
        public void UpgradeReadsTheSiteItsDataLinkAndTheScheduledJobs()
        {
            using (Machine machine = new Machine())
            {
                // The registry is imitated as folders under the machine. Each job key holds a
                // values.xml whose Command value names a data link.
                string jobs = machine["registry/LocalMachine/software/belvetia ltd./belvetia/scheduled jobs"];
                foreach (string job in new[] { "a", "b", "c" })
                {
                    Directory.CreateDirectory(Path.Combine(jobs, job));
                    // Jobs a and c point at the site's own data link and b at another, so three
                    // jobs should yield two entries.
                    File.WriteAllText(Path.Combine(jobs, job, "values.xml"), "<values><value name=\"Command\" type=\"string\">jobs.exe File name="
                        + (job == "b" ? "/other/DbConnection.udl" : "/sites/Old/DbConnection.udl") + "</value></values>");
                }

                string output = Upgrade(machine, false, "Default");
                Assert.Contains("Result: Success", output);
                Assert.Equal(machine["sites/Old"], Machine.Property(output, "TARGETDIR"));
                Assert.Equal("http://localhost/Old", Machine.Property(output, "WEBSITE_URL"));
                Assert.Equal("45", Machine.Property(output, "WEBSITE_SESSIONTIMEOUT"));
                Assert.Equal("Windows", Machine.Property(output, "WEBSITE_AUTHENTICATIONMODE"));
                // The SQL values come back from the data link Upgrade wrote. With the integrated
                // flag false, the mode is SqlMode and the login and password are read too.
                Assert.Equal("DBHOST", Machine.Property(output, "SQL_SERVERNAME"));
                Assert.Equal("Tracker", Machine.Property(output, "SQL_DATABASENAME"));
                Assert.Equal("SqlMode", Machine.Property(output, "SQL_SECURITYMODE"));
                Assert.Equal("sa", Machine.Property(output, "SQL_USERNAME"));
                Assert.Equal("s3cret", Machine.Property(output, "SQL_PASSWORD"));
                Assert.Equal("Default", Machine.Property(output, "SQL_NETLIB"));
                // An upgrade marks the database as an existing one.
                Assert.Equal("1", Machine.Property(output, "SQL_USE_EXISTING_DB"));
                // Each data link once, in the order the registry lists the jobs.
                string scheduledJobs = Machine.Property(output, "BELVETIA_SCHEDULEDJOBS");
                // The pattern demands exactly two quoted entries, and each path appears with its
                // slashes escaped as \/.
                Assert.Matches(@"^\{ UdlFiles: \[ ""[^""]+"",""[^""]+"" \] \}$", scheduledJobs);
                Assert.Contains(@"""\/sites\/Old\/DbConnection.udl""", scheduledJobs);
                Assert.Contains(@"""\/other\/DbConnection.udl""", scheduledJobs);
            }
        }

        [Fact]
        public void UpgradeOfAClassicAspInstanceReadsItsSettingsFromIis()
        {
            using (Machine machine = new Machine())
            {
                // Such a site's settings are IIS's: its authentication methods, and the ASP
                // session's timeout.
                Upgrade(machine, false, "Default", "Forms");
                // With web.config gone, IsInstance3 holds for the folder, and the action takes the
                // timeout and mode from IIS instead.
                File.Delete(machine["sites/Old/web.config"]);
                var host = machine.AppHost();
                var location = (System.Xml.XmlElement)host.SelectSingleNode("//location[@path='Default Web Site/Old']/system.webServer");
                // The session timeout is stored as a TimeSpan string, and 00:35:00 is read as 35
                // minutes.
                location.InnerXml += "<asp><session timeout=\"00:35:00\" /></asp>";
                host.Save(machine["applicationHost.config"]);
                Assert.True(InstanceHelper.IsInstance3(machine["sites/Old"]));
                string output = machine.Run("InitializeApplication", "PREVIOUSVERSIONINSTALLED=1", "WEBSITE_ID=1", "WEBSITE_VDIRNAME=Old");
                Assert.Contains("Result: Success", output);
                Assert.Equal("35", Machine.Property(output, "WEBSITE_SESSIONTIMEOUT"));
                Assert.Equal("Forms", Machine.Property(output, "WEBSITE_AUTHENTICATIONMODE"));
            }
        }

        [Fact]
        public void DataLinkRulesForWindowsLoginsAndNetworkLibraries()
        {
            using (Machine machine = new Machine())
            {
                // An integrated data link gives Windows security with an empty user name. With no
                // jobs seeded, the UdlFiles list is empty.
                string output = Upgrade(machine, true, "TCP/IP");
                Assert.Equal("Windows", Machine.Property(output, "SQL_SECURITYMODE"));
                Assert.Equal("", Machine.Property(output, "SQL_USERNAME"));
                Assert.Equal("TCP/IP", Machine.Property(output, "SQL_NETLIB"));
                Assert.Equal("{ UdlFiles: [  ] }", Machine.Property(output, "BELVETIA_SCHEDULEDJOBS"));
            }
            using (Machine machine = new Machine())
            {
                // The NamedPipes library is written to the data link and read back as Named Pipes.
                Assert.Equal("Named Pipes", Machine.Property(Upgrade(machine, false, "NamedPipes"), "SQL_NETLIB"));
            }
            using (Machine machine = new Machine())
            {
                // An ANSI file with another provider is refused.
                Upgrade(machine, false, "Default");
                // The data link is overwritten with a provider other than the two the action
                // accepts, so the run fails.
                File.WriteAllText(machine["sites/Old/DbConnection.udl"], "[oledb]\r\n; comment\r\nProvider=MSDASQL.1;Data Source=x\r\n");
                string output = machine.Run("InitializeApplication", "PREVIOUSVERSIONINSTALLED=1", "WEBSITE_ID=1", "WEBSITE_VDIRNAME=Old");
                Assert.Contains("Result: Failure", output);
                Assert.Contains("Only SQLOLEDB.1 or SQLNCLI providers are supported.", output);

                File.Delete(machine["sites/Old/DbConnection.udl"]);
                output = machine.Run("InitializeApplication", "PREVIOUSVERSIONINSTALLED=1", "WEBSITE_ID=1", "WEBSITE_VDIRNAME=Old");
                // With the data link deleted, the run reports it as invalid and names its path.
                Assert.Contains("Invalid data link specified (1): " + machine["sites/Old/DbConnection.udl"], output);
            }
        }
    }
}
