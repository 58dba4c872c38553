/*
 * Drives IisWmiHelper directly against a fresh Machine, whose indexer gives paths inside the
 * machine's folder. It then checks the IIS state left in applicationHost.config, read through
 * machine.AppHost(). The tests cover virtual directory names and default target folders, a site
 * created as a virtual directory, read back and removed, and switching on the ASP.NET 4
 * restriction entries.
 */
using System.IO;
using BelveTia.Instance.Utility;
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class IisWmiHelperTests
    {
        [Fact]
        public void ValidateVDirRefusesBlankOddExistingAndShadowingNames()
        {
            using (Machine machine = new Machine())
            {
                IisWmiHelper iis = new IisWmiHelper();
                string error;
                // With the second argument true, the site root itself is the target, so a blank
                // name passes; with false it is refused.
                Assert.True(iis.ValidateVDir("1", true, "", false, out error));
                Assert.False(iis.ValidateVDir("1", false, "", false, out error));
                Assert.Contains("cannot be blank", error);
                Assert.False(iis.ValidateVDir("1", false, "a/b", false, out error));
                Assert.Contains("only A-Z, 0-9", error);

                Directory.CreateDirectory(machine["wwwroot/Old"]);
                Directory.CreateDirectory(machine["elsewhere"]);
                string message;
                // Creates an Old virtual directory whose physical path is the elsewhere folder,
                // not wwwroot/Old, so the lookups below can tell the two apart.
                Assert.True(iis.DoCreateWebsite("1", false, "Old", machine["elsewhere"], "HOST\\IUSR_BelveTia", "pw", 20, "Forms", out message));
                // The existing Old is found under the name old, so the name match ignores case.
                // The same name passes once the last argument allows an existing directory.
                Assert.False(iis.ValidateVDir("1", false, "old", false, out error));
                Assert.Equal("Specified virtual directory exists!", error);
                Assert.True(iis.ValidateVDir("1", false, "Old", true, out error));
                Directory.CreateDirectory(machine["wwwroot/Plain"]);
                // A plain folder under wwwroot that no virtual directory uses is refused.
                Assert.False(iis.ValidateVDir("1", false, "Plain", false, out error));
                Assert.Contains("would overwrite an actual directory", error);
                Assert.True(iis.ValidateVDir("1", false, "RMT", true, out error));
                Assert.Equal(string.Empty, error);

                // Worked cases: the root flag gives wwwroot, and RMT, not yet a virtual directory,
                // gives wwwroot/RMT. Old gives wwwroot/Old when the last argument is false and its
                // mapped elsewhere folder when it is true.
                Assert.Equal(machine["wwwroot"], iis.GetDefaultTargetDir("1", true, "RMT", false));
                Assert.Equal(machine["wwwroot/RMT"], iis.GetDefaultTargetDir("1", false, "RMT", true));
                Assert.Equal(machine["wwwroot/Old"], iis.GetDefaultTargetDir("1", false, "Old", false));
                Assert.Equal(machine["elsewhere"], iis.GetDefaultTargetDir("1", false, "Old", true));
            }
        }

        [Fact]
        public void CreateWebsiteThenRemoveWebsiteOfAVirtualDirectory()
        {
            using (Machine machine = new Machine())
            {
                Directory.CreateDirectory(machine["wwwroot/RMT"]);
                IisWmiHelper iis = new IisWmiHelper();
                string message;
                Assert.True(iis.CreateWebsite("1", false, "RMT", machine["wwwroot/RMT"], "HOST\\IUSR_BelveTia", "secret", 45, "Windows", out message), message);

                var host = machine.AppHost();
                var app = host.SelectSingleNode("//site[@id='1']/application[@path='/RMT']");
                // Windows mode shows up in three places: the application runs in the BelveTia pool
                // under the given account, Windows authentication is enabled on its location, and
                // the HttpErrors subpath gets sslFlags None.
                Assert.Equal("BelveTia", app.Attributes["applicationPool"].Value);
                Assert.Equal(machine["wwwroot/RMT"], app.SelectSingleNode("virtualDirectory/@physicalPath").Value);
                var pool = host.SelectSingleNode("//applicationPools/add[@name='BelveTia']/processModel");
                Assert.Equal("SpecificUser", pool.Attributes["identityType"].Value);
                Assert.Equal("HOST\\IUSR_BelveTia", pool.Attributes["userName"].Value);
                Assert.Equal("true", host.SelectSingleNode("//location[@path='Default Web Site/RMT']//windowsAuthentication/@enabled").Value);
                Assert.Equal("None", host.SelectSingleNode("//location[@path='Default Web Site/RMT/HttpErrors']//access/@sslFlags").Value);
                Assert.Contains("-sn IIS://localhost/W3SVC/1/Root/RMT", File.ReadAllText(machine["aspnet_regiis.log"]));

                int timeout = 0;
                string mode = null;
                // Reading the settings back through the ref arguments returns the 45 and Windows
                // passed to CreateWebsite.
                Assert.True(iis.GetWebsiteSessionTimeOutAndAuthenticationMode(false, machine["wwwroot/RMT"], "1", false, "RMT", ref timeout, ref mode));
                Assert.Equal(45, timeout);
                Assert.Equal("Windows", mode);
                Assert.True(iis.UsesWindowsAuthentication("1", false, "RMT"));

                iis.RemoveWebsite("1", false, "RMT", machine["wwwroot/RMT"]);
                // AppHost() is called again so the assertions see the file as RemoveWebsite left
                // it. Removal drops the application, its pool and its location block but leaves
                // DefaultAppPool.
                host = machine.AppHost();
                Assert.Null(host.SelectSingleNode("//application[@path='/RMT']"));
                Assert.Null(host.SelectSingleNode("//applicationPools/add[@name='BelveTia']"));
                Assert.Null(host.SelectSingleNode("//location[@path='Default Web Site/RMT']"));
                Assert.NotNull(host.SelectSingleNode("//applicationPools/add[@name='DefaultAppPool']"));
            }
        }

        [Fact]
        public void EnableDotNetAllowsAspNet4WhereItIsNotYetAllowed()
        {
            using (Machine machine = new Machine())
            {
                IisWmiHelper iis = new IisWmiHelper();
                // In the seeded config, neither ASP.NET version starts out allowed.
                Assert.True(iis.IsExtensionDisabled("ASP.NET v4.0.30319"));
                Assert.True(iis.IsExtensionDisabled("ASP.NET v2.0.50727"));
                iis.EnableDotNet();
                Assert.False(iis.IsExtensionDisabled("ASP.NET v4.0.30319"));
                var entries = machine.AppHost().SelectNodes("//isapiCgiRestriction/add[@description='ASP.NET v4.0.30319' and @allowed='true']");
                Assert.Equal(2, entries.Count);

                // An entry that is present but not allowed is switched on, not added again.
                foreach (System.Xml.XmlElement e in entries)
                    e.SetAttribute("allowed", "false");
                // The edited document is saved back to applicationHost.config, so the next
                // EnableDotNet works from the disabled entries.
                entries[0].OwnerDocument.Save(machine["applicationHost.config"]);
                iis.EnableDotNet();
                Assert.Equal(2, machine.AppHost().SelectNodes("//isapiCgiRestriction/add[@description='ASP.NET v4.0.30319' and @allowed='true']").Count);
                // Three add entries in all, the two v4.0 ones and one other, so no duplicate was
                // written.
                Assert.Equal(3, machine.AppHost().SelectNodes("//isapiCgiRestriction/add").Count);
            }
        }
    }
}
