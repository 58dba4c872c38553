/*
 * Tests instance discovery and web.config upgrading in-process rather than through the runner.
 * Instance makes a site folder under sites/ with a DbConnection.udl and, when a version is given,
 * a web.config holding ApplicationVersion; IisWmiHelper then registers those folders as
 * applications. The tests check which instances are listed, which one is primary and which need
 * upgrading, first without and then with the product's registry key, which is deleted again in a
 * finally block.
 */
using System;
using System.IO;
using BelveTia.Instance.Utility;
using Microsoft.Win32;
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class InstanceTests
    {
        static string Instance(Machine machine, string name, string version)
        {
            string folder = machine["sites/" + name];
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "DbConnection.udl"), "[oledb]");
            // A null version leaves the folder with only DbConnection.udl.
            if (version != null)
                File.WriteAllText(Path.Combine(folder, "web.config"),
                    "<configuration><appSettings><add key=\"ApplicationVersion\" value=\"" + version + "\" /></appSettings></configuration>");
            return folder;
        }

        [Fact]
        public void ListInstancesFindsEachAspNetInstanceWithOnePrimary()
        {
            using (Machine machine = new Machine())
            {
                IisWmiHelper iis = new IisWmiHelper();
                string message;
                iis.DoCreateWebsite("1", false, "A", Instance(machine, "A", "2.0.0.0"), "HOST\\IUSR_BelveTia", "pw", 20, "Forms", out message);
                iis.DoCreateWebsite("1", false, "B", Instance(machine, "B", "1.5.0.0"), "HOST\\IUSR_BelveTia", "pw", 20, "Forms", out message);
                iis.DoCreateWebsite("1", false, "Classic", Instance(machine, "Classic", null), "HOST\\IUSR_BelveTia", "pw", 20, "Forms", out message);
                // With web.config gone, Classic has only DbConnection.udl: IsInstance3 accepts it,
                // IsInstance4 rejects it, and ListInstances leaves it out.
                File.Delete(machine["sites/Classic/web.config"]);
                Assert.True(InstanceHelper.IsInstance3(machine["sites/Classic"]));
                Assert.False(InstanceHelper.IsInstance4(machine["sites/Classic"]));

                // Without the product's registry key the first instance found is the primary one.
                Assert.Equal(machine["sites/A"], iis.GetPrimaryInstancePath());
                var instances = iis.ListInstances();
                Assert.Equal(new[] { "/A", "/B" }, instances.ConvertAll(i => i.VirtualDirectoryName));
                Assert.Equal(new[] { "PrimaryInstance", "Secondary" }, instances.ConvertAll(i => i.InstanceType.ToString()));
                Assert.Equal(new[] { "2.0.0.0", "1.5.0.0" }, instances.ConvertAll(i => i.InstanceVersion));
                Assert.Equal(new[] { false, true }, instances.ConvertAll(i => i.UpgradeRequired));
                Assert.Equal(machine["sites/A"], iis.GetPrimaryInstance().InstallPath);

                // The registry's WEBSITE_* values name the primary instance.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\belveTia Ltd.\belveTia"))
                {
                    key.SetValue("WEBSITE_ID", "1");
                    key.SetValue("WEBSITE_VDIRNAME", "B");
                    key.SetValue("WEBSITE_INSTALL_AT_ROOT", "0");
                }
                try
                {
                    Assert.Equal(machine["sites/B"], iis.GetPrimaryInstancePath());
                    // With B primary neither instance is flagged, so the flag depends on which
                    // instance is primary.
                    Assert.Equal(new[] { false, false }, iis.ListInstances().ConvertAll(i => i.UpgradeRequired));
                }
                finally
                {
                    // Removed in finally so a failed assertion cannot leave the key for later
                    // tests.
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\belveTia Ltd.");
                }
            }
        }

        [Fact]
        public void WebConfigUpgraderWritesVersionTimeoutAndMode()
        {
            using (Machine machine = new Machine())
            {
                string folder = Instance(machine, "A", "1.0.0.0");
                string message;
                // The out message is passed as the assertion's text, so a failure shows why the
                // upgrade was refused.
                Assert.True(new WebConfigUpgrader().UpgradeWebConfig(new Version(3, 2, 1, 0), "1", false, "A", folder, 35, "Windows", out message), message);
                Assert.Equal("3.2.1.0", InstanceHelper.GetInstanceVersion(folder));
                var doc = new System.Xml.XmlDocument();
                doc.Load(Path.Combine(folder, "web.config"));
                Assert.Equal("35", doc.SelectSingleNode("/configuration/system.web/sessionState/@timeout").Value);
                Assert.Equal("Windows", doc.SelectSingleNode("/configuration/system.web/authentication/@mode").Value);

                // A folder that does not exist makes the upgrade return false with a message that
                // starts with the folder path.
                Assert.False(new WebConfigUpgrader().UpgradeWebConfig(new Version(3, 2), "1", false, "B", machine["missing"], 20, "Forms", out message));
                Assert.StartsWith("Upgrading web.config in " + machine["missing"] + " failed", message);
            }
        }
    }
}
