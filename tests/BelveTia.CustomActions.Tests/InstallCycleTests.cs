/*
 * Drives the deferred install, repair, remove and rollback custom actions end to end through
 * Machine.Run, each test in a new Machine folder that is deleted on dispose, and checks the
 * outcome by reading what the actions leave there: sql.xml for databases, users and logins,
 * applicationHost.config for applications and pools, rights.txt, services.txt, web.config and the
 * gac folder. Data builds the CustomActionData, Deferred hands it to an action in scheduled mode,
 * and Install seeds web.config before running ConfigureApplication. Steps inside a test depend on
 * one another, since each acts on what the previous one wrote.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class InstallCycleTests
    {
        /// <summary>
        /// Folder of the runner's msiexec.exe; the f1 and f2 entries point at log4net.dll and
        /// Microsoft.Deployment.WindowsInstaller.dll there, and the GAC checks then expect exactly
        /// those two names.
        /// </summary>
        static readonly string Assemblies = Path.GetDirectoryName(Machine.Runner);

        /// <summary>The CustomActionData of an install, as the installer hands it to the deferred actions.</summary>
        static string Data(Machine machine, string existing = "", string overwrite = "0", int timeout = 30, string mode = "Forms")
        {
            // The optional parameters vary only what the update pass changes (SQL_USE_EXISTING_DB,
            // WEBSITE_OVERWRITE_VDIR, session timeout, authentication mode); the defaults describe
            // a fresh install with timeout 30 and Forms, which the first test reads back from
            // web.config.
            return string.Join(";", "INSTALLDIR=" + Path.Combine(Machine.Repository, "src", "Payload"), "TARGETDIR=" + machine["wwwroot/RMT"],
                "SQL_SERVERNAME=(local)", "SQL_DATABASENAME=RMT", "SQL_SECURITYMODE=SqlMode", "SQL_USERNAME=sa", "SQL_PASSWORD=BelveTia-sa1",
                "SQL_NETLIB=Default", "SQL_USE_EXISTING_DB=" + existing, "WEBSITE_ID=1", "WEBSITE_INSTALL_AT_ROOT=0", "WEBSITE_VDIRNAME=RMT",
                "WEBSITE_OVERWRITE_VDIR=" + overwrite, "WEBSITE_SESSIONTIMEOUT=" + timeout, "WEBSITE_AUTHENTICATIONMODE=" + mode,
                "BELVETIA_DOMAIN=" + Environment.MachineName, "BELVETIA_USERID=IUSR_BelveTia", "BELVETIA_FULLUSERID=" + FullUserId,
                "BELVETIA_PASSWORD=$Pa55word$", "BELVETIA_ISLOCALUSER=1", "BELVETIA_CABVERSION=1",
                "f1=" + Path.Combine(Assemblies, "log4net.dll"), "f2=" + Path.Combine(Assemblies, "Microsoft.Deployment.WindowsInstaller.dll"));
        }

        /// <summary>
        /// Machine name plus "\IUSR_BelveTia", the same pair as BELVETIA_DOMAIN and BELVETIA_USERID
        /// in Data; tests expect it as the database user's login and as the application pool
        /// identity.
        /// </summary>
        static readonly string FullUserId = Environment.MachineName + "\\IUSR_BelveTia";

        static string Deferred(Machine machine, string action, string data, bool rollback = false)
        {
            // The action name doubles as the property carrying the data, e.g.
            // "ConfigureApplication=INSTALLDIR=...;TARGETDIR=...", and the run-mode line is
            // "Scheduled" or "Scheduled,Rollback"; the Rollback flag decides whether the rollback
            // actions below report Success or NotExecuted.
            return machine.Run(action, "@RunModes=Scheduled" + (rollback ? ",Rollback" : ""), action + "=" + data);
        }

        static string Install(Machine machine)
        {
            // The target folder must exist and hold web.config before ConfigureApplication, whose
            // results the tests then read from that web.config; overwrite is true so Install can
            // run in any Machine without File.Copy throwing.
            Directory.CreateDirectory(machine["wwwroot/RMT"]);
            File.Copy(Path.Combine(Machine.Repository, "src", "Payload", "web.config"), machine["wwwroot/RMT/web.config"], true);
            return Deferred(machine, "ConfigureApplication", Data(machine));
        }

        static XmlDocument Xml(string file)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            return doc;
        }

        static XmlNode DatabaseUser(Machine machine)
        {
            // Null when sql.xml has no such user under RMT, which the rollback and removal tests
            // rely on to show the user is gone.
            return Xml(machine["sql.xml"]).SelectSingleNode("//database[@name='RMT']/user[@name='IUSR_BelveTia']");
        }

        static string[] Gac(Machine machine)
        {
            string gac = machine["gac/mono/gac"];
            // An empty array when the gac folder is absent, as after removal or after the repair
            // test deletes machine["gac"]; each name is one assembly's folder.
            return Directory.Exists(gac) ? Array.ConvertAll(Directory.GetDirectories(gac), Path.GetFileName) : new string[0];
        }

        [Fact]
        public void ConfigureApplicationCreatesTheDatabaseSiteRightsAndGacThenUpdates()
        {
            using (Machine machine = new Machine())
            {
                Assert.Contains("Result: Success", Install(machine));

                XmlDocument sql = Xml(machine["sql.xml"]);
                Assert.Equal(31, sql.SelectNodes("//database[@name='RMT']/table").Count);
                Assert.Equal(2, sql.SelectNodes("//database[@name='RMT']/table[@name='StatusCodes']/row").Count);
                Assert.Equal(3, DatabaseUser(machine).SelectNodes("role").Count);
                Assert.Equal(FullUserId, DatabaseUser(machine).Attributes["login"].Value);
                // The roles must sit on the database user, not on the server login.
                Assert.Null(sql.SelectSingleNode("//login[@name='" + FullUserId + "']/role"));
                Assert.True(File.Exists(machine["wwwroot/RMT/DbConnection.udl"]));
                Assert.Contains("SeBatchLogonRight", File.ReadAllText(machine["rights.txt"]));
                Assert.Equal(5, File.ReadAllLines(machine["rights.txt"]).Length);
                Assert.Contains("2400B00000000105", File.ReadAllText(machine["services.txt"]));
                // Sorted ordinally so directory enumeration order does not matter; ordinal
                // comparison puts uppercase "M" before lowercase "l".
                Assert.Equal(new[] { "Microsoft.Deployment.WindowsInstaller", "log4net" }, System.Linq.Enumerable.OrderBy(Gac(machine), n => n, StringComparer.Ordinal));
                XmlDocument host = machine.AppHost();
                Assert.Equal("BelveTia", host.SelectSingleNode("//application[@path='/RMT']/@applicationPool").Value);
                Assert.Equal(FullUserId, host.SelectSingleNode("//applicationPools/add[@name='BelveTia']/processModel/@userName").Value);
                XmlDocument web = Xml(machine["wwwroot/RMT/web.config"]);
                // ApplicationVersion is expected to equal the version of the assembly holding
                // CustomActions.
                Assert.Equal(typeof(CustomActions).Assembly.GetName().Version.ToString(), web.SelectSingleNode("//appSettings/add[@key='ApplicationVersion']/@value").Value);
                Assert.Equal("30", web.SelectSingleNode("//sessionState/@timeout").Value);

                // Again on the database and the site that now exist: reuse and update.
                string output = Deferred(machine, "ConfigureApplication", Data(machine, existing: "1", overwrite: "2", timeout: 50, mode: "Windows"));
                Assert.Contains("Result: Success", output);
                web = Xml(machine["wwwroot/RMT/web.config"]);
                Assert.Equal("50", web.SelectSingleNode("//sessionState/@timeout").Value);
                Assert.Equal("Windows", web.SelectSingleNode("//authentication/@mode").Value);
                Assert.Equal(31, Xml(machine["sql.xml"]).SelectNodes("//database[@name='RMT']/table").Count);
                Assert.Equal(1, machine.AppHost().SelectNodes("//application[@path='/RMT']").Count);
            }
        }

        [Fact]
        public void RollbackConfigureApplicationUndoesTheInstallOnlyInRollbackMode()
        {
            using (Machine machine = new Machine())
            {
                Install(machine);
                // Without the Rollback run mode the action does nothing, so the database user
                // created by Install is still there.
                Assert.Contains("Result: NotExecuted", Deferred(machine, "RollbackConfigureApplication", Data(machine)));
                Assert.NotNull(DatabaseUser(machine));

                Assert.Contains("Result: Success", Deferred(machine, "RollbackConfigureApplication", Data(machine), rollback: true));
                Assert.Null(Xml(machine["sql.xml"]).SelectSingleNode("//database[@name='RMT']"));
                Assert.Null(machine.AppHost().SelectSingleNode("//application[@path='/RMT']"));
                Assert.Null(machine.AppHost().SelectSingleNode("//applicationPools/add[@name='BelveTia']"));
                Assert.Empty(Gac(machine));
            }
        }

        [Fact]
        public void RepairApplicationGrantsAgainOnlyOverABelveTiaDataLink()
        {
            using (Machine machine = new Machine())
            {
                // Before any install there is no DbConnection.udl in TARGETDIR, so repair fails
                // with a message naming that folder.
                string output = Deferred(machine, "RepairApplication", Data(machine));
                Assert.Contains("Result: Failure", output);
                Assert.Contains("Error: DbConnection.udl file not found at " + machine["wwwroot/RMT"] + ", cannot proceed with repair", output);

                Install(machine);
                string udl = machine["wwwroot/RMT/DbConnection.udl"];
                // Pointing the data link at database Payroll makes repair refuse it, though the
                // link file exists.
                SqlHelper.UpdateDatalinkFile(udl, "(local)", "Payroll", false, "sa", "BelveTia-sa1", "Default");
                output = Deferred(machine, "RepairApplication", Data(machine));
                Assert.Contains("Result: Failure", output);
                Assert.Contains("Error: DbConnection.udl does not connect to an BelveTia database, cannot proceed with repair", output);

                // With the link back on RMT, the GAC folder and the database user are removed so
                // that a successful repair can be shown by their return: three roles and two
                // assemblies.
                SqlHelper.UpdateDatalinkFile(udl, "(local)", "RMT", false, "sa", "BelveTia-sa1", "Default");
                Directory.Delete(machine["gac"], true);
                XmlDocument sql = Xml(machine["sql.xml"]);
                XmlNode user = sql.SelectSingleNode("//database[@name='RMT']/user[@name='IUSR_BelveTia']");
                user.ParentNode.RemoveChild(user);
                sql.Save(machine["sql.xml"]);
                Assert.Contains("Result: Success", Deferred(machine, "RepairApplication", Data(machine)));
                Assert.Equal(3, DatabaseUser(machine).SelectNodes("role").Count);
                Assert.Equal(2, Gac(machine).Length);
            }
        }

        [Fact]
        public void RemoveApplicationThenRollbackRemoveApplicationPutsItBack()
        {
            using (Machine machine = new Machine())
            {
                Install(machine);
                // The removal data carries only the website and assembly entries, with no
                // BELVETIA_* values, yet the output is expected to report the full user id.
                string removal = "WEBSITE_ID=1;WEBSITE_INSTALL_AT_ROOT=0;WEBSITE_VDIRNAME=RMT;f1=" + Path.Combine(Assemblies, "log4net.dll")
                    + ";f2=" + Path.Combine(Assemblies, "Microsoft.Deployment.WindowsInstaller.dll");
                string output = Deferred(machine, "RemoveApplication", removal);
                Assert.Contains("Result: Success", output);
                Assert.Contains("Info: BelveTiaFullUserId: " + FullUserId, output);
                Assert.Null(DatabaseUser(machine));
                Assert.Null(Xml(machine["sql.xml"]).SelectSingleNode("//login[@name='" + FullUserId + "']"));
                Assert.Null(machine.AppHost().SelectSingleNode("//application[@path='/RMT']"));
                Assert.Null(machine.AppHost().SelectSingleNode("//applicationPools/add[@name='BelveTia']"));
                Assert.Empty(Gac(machine));

                // As with install rollback, only the Rollback run mode puts the database user, the
                // /RMT application on the BelveTia pool and both GAC assemblies back.
                Assert.Contains("Result: NotExecuted", Deferred(machine, "RollbackRemoveApplication", Data(machine)));
                Assert.Contains("Result: Success", Deferred(machine, "RollbackRemoveApplication", Data(machine), rollback: true));
                Assert.NotNull(DatabaseUser(machine));
                Assert.Equal("BelveTia", machine.AppHost().SelectSingleNode("//application[@path='/RMT']/@applicationPool").Value);
                Assert.Equal(2, Gac(machine).Length);
            }
        }
    }
}
