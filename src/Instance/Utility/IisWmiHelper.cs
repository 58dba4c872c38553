using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Management;
using System.IO;
using System.Web.Configuration;
using System.Data.SqlClient;
using BelveTia.Instance.Utility;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using System.Diagnostics;
using log4net;
using System.Xml;
using System.Xml.Xsl;
using System.Reflection;

namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Holds no state apart from the constant below. Every public method creates and disposes its
    /// own ServerManager, so one call's edits are visible to a later call only if they were
    /// committed with CommitChanges before its manager was disposed.
    /// </summary>
    public class IisWmiHelper
    {
        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that GetPrimaryInstancePath reads for the WEBSITE_ID,
        /// WEBSITE_VDIRNAME and WEBSITE_INSTALL_AT_ROOT values. If the key cannot be opened, that
        /// method scans the sites instead.
        /// </summary>
        private const string InstanceRegistryKey = @"SOFTWARE\belveTia Ltd.\belveTia";

        /// <summary>
        /// Copies each site's id and name into a WebsiteDetails, in the order ServerManager lists
        /// the sites. The default site id that GetWebsites reports through its out parameter is not
        /// passed on.
        /// </summary>
        public List<WebsiteDetails> ListWebsites()
        {
             List<WebsiteDetails> list=new List<WebsiteDetails>();
             string DefaultWebsiteId;
             foreach (WebsiteDefinition s in GetWebsites(out DefaultWebsiteId))
             {
                 WebsiteDetails site = new WebsiteDetails();
                 site.WebsiteId = s.Id;
                 site.WebsiteName = s.Description;
                 list.Add(site);
             }
             return list;
        }

        /// <summary>
        /// Delegates to DoGetWebsiteSessionTimeOutAndAuthenticationMode. PreV4 picks which
        /// configuration sections are read. The ref values come back unchanged only when a non-root
        /// install's application does not exist, which is also the only case that returns false.
        /// </summary>
        public bool GetWebsiteSessionTimeOutAndAuthenticationMode(bool PreV4, string InstallPath, string WebsiteId, bool RootDir,string VDirName,ref int SessionTimeout,ref string AuthenticationMode)
        {
            return DoGetWebsiteSessionTimeOutAndAuthenticationMode(PreV4,WebsiteId, RootDir, VDirName, ref SessionTimeout, ref AuthenticationMode);
        }
        /// <summary>
        /// Reads the "ApplicationVersion" entry through an AppSettings object built for the given
        /// install folder.
        /// </summary>
        public string GetBelveTiaApplicationVersion(string InstallPath)
        {
            AppSettings appSettings = new AppSettings(InstallPath);
            return appSettings.Read("ApplicationVersion");
        }

        /// <summary>
        /// EnableDotNet runs first in its own ServerManager and commits its ISAPI restriction edits
        /// before any site is touched. A false from DoCreateWebsite gets a prefixed message.
        /// Exceptions from either step are not caught here and reach the caller.
        /// </summary>
        public bool CreateWebsite(string WebsiteId,bool RootDir,string VDirName,string TargetDir,string BelveTiaFullUserId,string BelveTiaUserPassword,int SessionTimeout,string AuthenticationMode,out string ErrorDetails)
        {
            EnableDotNet();
            if (!DoCreateWebsite(WebsiteId,RootDir,VDirName,TargetDir,BelveTiaFullUserId,BelveTiaUserPassword,SessionTimeout,AuthenticationMode,out ErrorDetails))
            {
                ErrorDetails = string.Format("Creating virtual directory failed: {0}", ErrorDetails);
                return false;
            }
            ErrorDetails = string.Empty;
            return true;
        }

        /// <summary>
        /// Same flow as CreateWebsite, but DoUpdateWebsite neither creates the application nor the
        /// pool. The site, the application for a non-root install, and the shared pool must all
        /// already exist, or the helpers throw when they index them.
        /// </summary>
        public bool UpdateWebsite(string WebsiteId, bool RootDir, string VDirName, string TargetDir, string BelveTiaFullUserId, string BelveTiaUserPassword, int SessionTimeout, string AuthenticationMode, out string ErrorDetails)
        {
            EnableDotNet();
            if (!DoUpdateWebsite(WebsiteId, RootDir, VDirName, TargetDir, BelveTiaFullUserId, BelveTiaUserPassword, SessionTimeout, AuthenticationMode, out ErrorDetails))
            {
                ErrorDetails = string.Format("Creating virtual directory failed: {0}", ErrorDetails);
                return false;
            }
            ErrorDetails = string.Empty;
            return true;
        }

        /// <summary>
        /// Creates website/vdir and sets up the common properties
        /// </summary>
        /// <param name="WebsiteId"></param>
        /// <param name="RootDir"></param>
        /// <param name="VDirName"></param>
        /// <param name="InstallPath"></param>
        /// <param name="AppPoolIdentityUserId"></param>
        /// <param name="AppPoolIdentityPassword"></param>
        /// <param name="SessionTimeout"></param>
        /// <param name="AuthenticationMode"></param>
        /// <param name="ErrorDetails"></param>
        /// <returns></returns>
        public bool DoCreateWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath,string AppPoolIdentityUserId, string AppPoolIdentityPassword, int SessionTimeout, string AuthenticationMode, out string ErrorDetails)
        {
            // create the virtual directory (if required)
            using (ServerManager mgr=new ServerManager())
            {
                // create the virtual directory
                if (!RootDir)
                {
                    // Only a non-root install gets a new application. A root install uses the
                    // site's existing "/" application as it is.
                    DoCreateVirtualDirectory(WebsiteId, VDirName, InstallPath,mgr);
                }
                // setup the common bits
                CreateAppPool(mgr);
                // All helpers share this one manager. Edits they leave uncommitted, such as the
                // authentication flags, are saved by a CommitChanges inside SetCommonProperties
                // before the using block disposes the manager.
                SetCommonProperties(mgr,WebsiteId, RootDir, VDirName, AppPoolIdentityUserId, AppPoolIdentityPassword, InstallPath, SessionTimeout, AuthenticationMode);
            }
            // Reaching here means every step returned. A failure inside any helper leaves this
            // method as an exception, not as a false return.
            ErrorDetails = string.Empty;
            return true;
        }

        /// <summary>
        /// Replaces any application whose path matches "/" plus the name with its leading slashes
        /// trimmed, compared case-insensitively. For example, VDirName "Tracker" or "/Tracker" both
        /// target "/Tracker", and an existing "/tracker" is removed first.
        /// </summary>
        private void DoCreateVirtualDirectory(string WebsiteId, string VDirName, string InstallPath,ServerManager mgr)
        {
            Site site = GetSite(mgr,WebsiteId);
            // check for an existing virtual directory with the same name. If one exists, remove it before continuing
            bool VDirFound = false;
            int index = 0;
            foreach (Application a in site.Applications)
            {
                if (String.Compare(a.Path, "/" + TrimLeadingSlash(VDirName), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    VDirFound = true;
                    break;
                }
                index++;
            }
            if (VDirFound)
            {
                // The matched application is removed at the counted index and committed, then the
                // site is looked up again from the manager. The new application is added to the
                // object returned by that second lookup.
                site.Applications.RemoveAt(index);
                mgr.CommitChanges();
                site = GetSite(mgr, WebsiteId);
            }
            // add the application. This also adds the virtual directory automatically
            site.Applications.Add("/" + TrimLeadingSlash(VDirName), InstallPath);
            // Adding the application at the install folder creates its root virtual directory too.
            // This commit makes it visible to the later steps, which address it by path.
            mgr.CommitChanges();
        }

        /// <summary>
        /// Applies SetCommonProperties to an existing root or application. It skips application and
        /// pool creation, so UpdateAppPool and UseAppPool need the pool and application to be
        /// present already.
        /// </summary>
        public bool DoUpdateWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath, string UserId, string Password, int SessionTimeout, string AuthenticationMode, out string ErrorDetails)
        {
            using (ServerManager mgr=new ServerManager())
            {
                // setup the common bits
                SetCommonProperties(mgr, WebsiteId, RootDir, VDirName, UserId, Password, InstallPath, SessionTimeout, AuthenticationMode);
            }
            ErrorDetails = string.Empty;
            return true;
        }

        /// <summary>
        /// Runs as the first step of SetCommonProperties, through the same manager. Its commits
        /// happen here, before any of the authentication flags are changed.
        /// </summary>
        private void RemoveExplicitAnonymousUser(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            // this method removes the BelveTia user from the anonymous authentication settings if
            // it exists. This prevents 401.2 errors.
            bool CanWrite = CanWriteToAnonymousAuthentication(mgr);
            // When the section definition defaults to Deny, it is switched to Allow before the
            // site-level section is edited. The matching block at the end switches it back, so the
            // server-wide default ends as it began.
            if (!CanWrite)
            {
                SetOverrideModeDefaultForAnonymousAuthentication(mgr, "Allow");
            }

            Site site = GetSite(mgr,WebsiteId);
            // A root install edits the location path named after the site. A non-root install
            // edits "site/vdir", built with PathCombine.
            if (RootDir)
            {
                // remove the userName and password attributes
                ConfigurationSection section = mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name);
                // Only the fixed IUSR_BelveTia account is cleared, and only while anonymous access
                // is enabled. Any other configured anonymous user is left untouched.
                if ((bool)section["enabled"] && String.Compare((string)section["userName"], "IUSR_BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Deleting the two attributes drops their values at this location path, so the
                    // user and password are no longer set there. Both deletions are saved by the
                    // commit that follows.
                    section.GetAttribute("userName").Delete();
                    section.GetAttribute("password").Delete();
                    mgr.CommitChanges();
                }
            }
            else
            {
                // remove the userName and password attributes
                ConfigurationSection section = mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", PathCombine(site.Name, VDirName));
                if ((bool)section["enabled"] && String.Compare((string)section["userName"], "IUSR_BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    section.GetAttribute("userName").Delete();
                    section.GetAttribute("password").Delete();
                    mgr.CommitChanges();
                }
            }

            // Restores Deny only when this method was the one that switched it to Allow.
            // SetOverrideModeDefaultForAnonymousAuthentication commits only if the stored value
            // actually differs.
            if (!CanWrite)
            {
                SetOverrideModeDefaultForAnonymousAuthentication(mgr, "Deny");
            }
        }
        /// <summary>
        /// "Forms", in any case, turns anonymous on and Windows authentication off. Any other
        /// value, including "Windows", turns anonymous off and Windows on. Nothing is committed
        /// here; SetCommonProperties commits these edits with the web configuration changes.
        /// </summary>
        private void SetAuthenticationMethods(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName,string AuthenticationMode)
        {
            Site site = GetSite(mgr,WebsiteId);
            if (RootDir)
            {
                if (String.Compare(AuthenticationMode, "Forms", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name)["enabled"] = true;
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/windowsAuthentication", site.Name)["enabled"] = false;
                }
                else
                {
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", site.Name)["enabled"] = false;
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/windowsAuthentication", site.Name)["enabled"] = true;
                }
            }
            else
            {
                if (String.Compare(AuthenticationMode, "Forms", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", PathCombine(site.Name,VDirName))["enabled"] = true;
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/windowsAuthentication", PathCombine(site.Name, VDirName))["enabled"] = false;
                }
                else
                {
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/anonymousAuthentication", PathCombine(site.Name, VDirName))["enabled"] = false;
                    mgr.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/windowsAuthentication", PathCombine(site.Name, VDirName))["enabled"] = true;
                }
            }
        }

        /// <summary>
        /// Joins with a single slash and trims leading slashes from the second part only. For
        /// example, ("Default Web Site", "/Tracker") gives "Default Web Site/Tracker".
        /// </summary>
        private string PathCombine(string s1, string s2)
        {
            return s1 + "/" + TrimLeadingSlash(s2);
        }

        /// <summary>
        /// Walks the section group chain system.webServer, security, authentication to the
        /// anonymousAuthentication definition. It returns false only when that definition's
        /// overrideModeDefault is "deny", compared case-insensitively.
        /// </summary>
        private bool CanWriteToAnonymousAuthentication(ServerManager mgr)
        {
            SectionGroup sec = mgr.GetApplicationHostConfiguration().RootSectionGroup.SectionGroups["system.webServer"].SectionGroups["security"].SectionGroups["authentication"];
            if (String.Compare(sec.Sections["anonymousAuthentication"].OverrideModeDefault, "deny", true) == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Writes and commits only when the new value differs case-insensitively from the current
        /// one, so calling it with the value already in place costs no commit.
        /// </summary>
        private void SetOverrideModeDefaultForAnonymousAuthentication(ServerManager mgr, string OverrideModeDefault)
        {
            SectionGroup sec = mgr.GetApplicationHostConfiguration().RootSectionGroup.SectionGroups["system.webServer"].SectionGroups["security"].SectionGroups["authentication"];
            if (String.Compare(sec.Sections["anonymousAuthentication"].OverrideModeDefault, OverrideModeDefault, true) != 0)
            {
                sec.Sections["anonymousAuthentication"].OverrideModeDefault = OverrideModeDefault;
                mgr.CommitChanges();
            }
        }

        /// <summary>
        /// Every exception is swallowed, so the caller gets no signal of failure. Commits made
        /// before the failing step stay in place.
        /// </summary>
        public void RemoveWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath)
        {
            // remove the app pool if no longer used
            // remove the virtual directory (if required)
            try
            {
                using (ServerManager mgr = new ServerManager())
                {
                    // In the root branch the site itself stays. Only its root application's pool
                    // and the installer's location paths are reset.
                    if (RootDir)
                    {
                        // The root application is moved back to DefaultAppPool before the location
                        // paths are removed, so the site stays runnable. In this branch the
                        // BelveTia pool is never removed.
                        GetSite(mgr, WebsiteId).Applications[@"/"].ApplicationPoolName = "DefaultAppPool";
                        // The location paths are keyed by site name, not id, so the name is read
                        // from the same site the pool was reset on.
                        string WebsitePath = GetSite(mgr,WebsiteId).Name;
                        // delete the UDL, Asp2AspDotNet and RequestSSL location sections that were added by the installer
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(WebsitePath);
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(WebsitePath, "DbConnection.udl"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(WebsitePath, "ReportingConnections"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(WebsitePath,"AspToDotNet/SessionManager.asp"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(WebsitePath,"403-4.asp"));
                        // A single commit saves the pool reassignment and all five location path
                        // removals together.
                        mgr.CommitChanges();
                    }
                    else
                    {
                        // The application is first found by case-insensitive path match. The
                        // indexer below runs only after a match, so a missing application does not
                        // reach it.
                        ApplicationCollection apps = GetSite(mgr, WebsiteId).Applications;
                        bool KeyExists = false;
                        foreach (Application app in apps)
                        {
                            if (String.Compare(app.Path, "/" + TrimLeadingSlash(VDirName), StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                KeyExists = true;
                                break;
                            }
                        }

                        if (KeyExists)
                        {
                            // Removing and committing the application happens before the location
                            // paths are cleared, so its configuration under "site/vdir" is dropped
                            // even if the application no longer exists.
                            Application app = apps["/" + TrimLeadingSlash(VDirName)];
                            apps.Remove(app);
                            mgr.CommitChanges();
                        }
                        // delete the UDL, Asp2AspDotNet and RequestSSL location sections that were added by the installer
                        string path = PathCombine(GetSite(mgr, WebsiteId).Name, VDirName);
                        // The same five location paths as in the root branch, rooted at
                        // "site/vdir" instead of the site name.
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(path);
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(path, "DbConnection.udl"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(path, "ReportingConnections"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(path,"AspToDotNet/SessionManager.asp"));
                        mgr.GetApplicationHostConfiguration().RemoveLocationPath(PathCombine(path,"403-4.asp"));
                        mgr.CommitChanges();
                        // remove the app pool if no longer used
                        bool AppPoolFound = false;
                        // The pool name match here is case-insensitive, but
                        // NumApplicationsUsingPool compares application pool names exactly.
                        foreach (ApplicationPool pool in mgr.ApplicationPools)
                        {
                            if (String.Compare(pool.Name, "BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                AppPoolFound = true;
                            }
                        }
                        if (AppPoolFound)
                        {
                            ApplicationPool appPool = mgr.ApplicationPools["BelveTia"];
                            // The pool is deleted only when no application on any site still names
                            // it. For example, with two applications left in the pool, the count
                            // is 2 and the pool stays.
                            if (NumApplicationsUsingPool(mgr, "BelveTia") == 0)
                            {
                                mgr.ApplicationPools.Remove(appPool);
                                mgr.CommitChanges();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Counts applications across every site whose pool name equals AppPoolName exactly, using
        /// ordinal, case-sensitive comparison. A server with no sites returns 0.
        /// </summary>
        private int NumApplicationsUsingPool(ServerManager mgr, string AppPoolName)
        {
            int count = 0;
            foreach (Site site in mgr.Sites)
            {
                foreach (Application app in site.Applications)
                {
                    if (app.ApplicationPoolName == AppPoolName)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Opens its own manager and reads the server-wide isapiCgiRestriction list, matching
        /// entries by description with a case-insensitive comparison.
        /// </summary>
        public bool IsExtensionDisabled(string ExtensionName)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Configuration config = mgr.GetApplicationHostConfiguration();
                ConfigurationSection section = config.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection coll = section.GetCollection();
                foreach (ConfigurationElement elem in coll)
                {
                    if (String.Compare((string)elem["description"], ExtensionName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // The first matching description decides the result. No match counts
                        // as disabled.
                        return !(bool)elem["allowed"];
                    }
                }
            }
            return true;
        }

        public void EnableDotNet()
        {
            // IsExtensionDisabled is false only when an entry already allows the extension, and
            // then nothing needs to be done. With no entry it is true, so the branch that adds
            // entries is reached.
            if (!IsExtensionDisabled("ASP.NET v4.0.30319"))
            {
                return;
            }
            // Reached only when no entry with this description is allowed, or when there is no
            // such entry at all.
            using (ServerManager mgr = new ServerManager())
            {
                Configuration config = mgr.GetApplicationHostConfiguration();
                // Counts entries with the v4.0.30319 description. Any count above zero means
                // existing entries are re-enabled; zero means two new entries are added.
                int found = 0;
                foreach (ConfigurationElement elem in config.GetSection("system.webServer/security/isapiCgiRestriction").GetCollection())
                {
                    if (String.Compare((string)elem["description"], "ASP.NET v4.0.30319", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found++;
                    }
                }
                if (found != 0)
                {
                    // Enables only the entry whose path is the 32-bit Framework folder's
                    // aspnet_isapi.dll. Entries with the same description but another path are
                    // left as they are.
                    foreach (ConfigurationElement elem in config.GetSection("system.webServer/security/isapiCgiRestriction").GetCollection())
                    {
                        if (String.Compare((string)elem["description"], "ASP.NET v4.0.30319", StringComparison.OrdinalIgnoreCase) == 0 &&
                              String.Compare((string)elem["path"], @"%windir%\Microsoft.NET\Framework\v4.0.30319\aspnet_isapi.dll", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (!(bool)elem["allowed"])
                            {
                                elem["allowed"] = true;
                                mgr.CommitChanges();
                            }
                        }
                    }
                    // The configuration is fetched again after the first loop, which may have
                    // committed, before the same check runs for the Framework64 path.
                    config = mgr.GetApplicationHostConfiguration();
                    foreach (ConfigurationElement elem in config.GetSection("system.webServer/security/isapiCgiRestriction").GetCollection())
                    {
                        if (String.Compare((string)elem["description"], "ASP.NET v4.0.30319", StringComparison.OrdinalIgnoreCase) == 0 &&
                              String.Compare((string)elem["path"], @"%windir%\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (!(bool)elem["allowed"])
                            {
                                elem["allowed"] = true;
                                mgr.CommitChanges();
                            }
                        }
                    }

                }
                else
                {
                    // With no matching description, two allowed entries are added, one for the
                    // 32-bit and one for the 64-bit DLL, and each is committed as it is added.
                    ConfigurationElementCollection restrictions = config.GetSection("system.webServer/security/isapiCgiRestriction").GetCollection();

                    ConfigurationElement el = restrictions.CreateElement("add");
                    el["path"] = @"%windir%\Microsoft.NET\Framework\v4.0.30319\aspnet_isapi.dll";
                    el["allowed"] = true;
                    el["groupId"] = "ASP.NET v4.0.30319";
                    el["description"] = "ASP.NET v4.0.30319";
                    restrictions.Add(el);
                    mgr.CommitChanges();

                    el = restrictions.CreateElement("add");
                    el["path"] = @"%windir%\Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll";
                    el["allowed"] = true;
                    el["groupId"] = "ASP.NET v4.0.30319";
                    el["description"] = "ASP.NET v4.0.30319";
                    restrictions.Add(el);
                    mgr.CommitChanges();

                }
            }
        }
        /// <summary>
        /// Only sets sslFlags to None on the "HttpErrors" location under the root or application,
        /// and commits it.
        /// </summary>
        public void SetWebPermissions(string WebsiteId, bool RootDir, string VDirName)
        {
            using (ServerManager mgr = new ServerManager())
            {
                SetNoSSL(mgr, WebsiteId, RootDir, VDirName,"HttpErrors");
            }
        }
        /// <summary>
        /// Suggests a target folder for a new install. It takes the site root's physical path with
        /// environment variables expanded and appends VDirName. For example,
        /// "%SystemDrive%\inetpub\wwwroot" with "Tracker" gives "C:\inetpub\wwwroot\Tracker" when
        /// SystemDrive is C:. An empty VDirName leaves the root path.
        /// </summary>
        public void LoadDefaultWebsite(string WebsiteId, bool RootDir, string VDirName, out string TargetDir, out string WebsiteDescription, out string WebsiteUrl)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Site site=GetSite(mgr,WebsiteId);
                VirtualDirectory vd=GetVirtualDirectory(mgr,WebsiteId,true,string.Empty);
                // Path.Combine returns VDirName alone when VDirName is rooted, so a name like
                // "C:\x" replaces the site path.
                TargetDir=Path.Combine(Environment.ExpandEnvironmentVariables(vd.PhysicalPath),VDirName);
                WebsiteDescription = site.Name;
                string[] b = GetHttpBinding(site).Split(':');
                WebsiteUrl = GetUrl(RootDir, VDirName, b);
            }
        }

        /// <summary>
        /// Reads the physical path of the existing root or application and places DbConnection.udl
        /// directly in that folder. GetVirtualDirectory throws on a missing site, and the
        /// application indexer throws or returns null when the application is missing.
        /// </summary>
        public void LoadExistingWebsite(string WebsiteId, bool RootDir, string VDirName,out string TargetDir,out string DbConnectionUdl,out string WebsiteDescription,out string WebsiteUrl)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Site site = GetSite(mgr, WebsiteId);
                VirtualDirectory vd = GetVirtualDirectory(mgr, WebsiteId, RootDir, VDirName);
                TargetDir=Environment.ExpandEnvironmentVariables(vd.PhysicalPath);
                DbConnectionUdl = Path.Combine(TargetDir, "DbConnection.udl");
                WebsiteDescription = site.Name;
                string binding = GetHttpBinding(site);
                WebsiteUrl = GetUrl(RootDir,VDirName,binding.Split(':'));
            }
        }
        /// <summary>
        /// Returns "protocol:bindingInformation" for the first http binding. Only if there is none
        /// does it use the first https binding, and it throws when neither exists. For example, a
        /// binding of *:8080: on http gives "http:*:8080:".
        /// </summary>
        private string GetHttpBinding(Site s)
        {
            string BindingInfo=null;
            // first cycle through looking for the first occurrence of a http binding
            foreach (Binding b in s.Bindings)
            {
                if (String.Compare(b.Protocol, "http", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    BindingInfo = b.Protocol + ":" + b.BindingInformation;
                    break;
                }
            }
            // if we couldn't find a http binding, cycle through again looking for https bindings
            if (BindingInfo == null)
            {
                foreach (Binding b in s.Bindings)
                {
                    if (String.Compare(b.Protocol, "https", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        BindingInfo = b.Protocol + ":" + b.BindingInformation;
                        break;
                    }
                }
            }
            if (BindingInfo == null)
            {
                throw new ApplicationException("Could not find http or https binding on website");
            }
            return BindingInfo;
        }

        /// <summary>
        /// Builds the browse URL from the preferred binding. The site must have an http or https
        /// binding, or GetHttpBinding throws.
        /// </summary>
        public string GetWebsiteBaseUrl(string WebsiteId,bool RootDir,string VDirName)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Site s = GetSite(mgr,WebsiteId);
                string[] b = GetHttpBinding(s).Split(':');
                return GetUrl(RootDir, VDirName, b);
            }
        }


        /// <summary>
        /// The first site the manager enumerates becomes the default id. With no sites, the id
        /// stays "1" and the collection is empty. EntryOrder counts from 1 in enumeration order.
        /// </summary>
        public WebsiteDefinitions GetWebsites(out string DefaultWebsiteId)
        {
            using (ServerManager mgr = new ServerManager())
            {
                WebsiteDefinitions sites = new WebsiteDefinitions();
                DefaultWebsiteId = "1";
                int EntryOrder = 1;
                foreach (Site site in mgr.Sites)
                {
                    WebsiteDefinition s = new WebsiteDefinition();
                    s.Id = site.Id.ToString();
                    s.Description = site.Name;
                    s.EntryOrder = EntryOrder;
                    if (EntryOrder == 1)
                    {
                        DefaultWebsiteId = site.Id.ToString();
                    }
                    sites.Add(s);
                    EntryOrder++;
                }
                return sites;
            }
        }

        /// <summary>
        /// For root installs this calls the public GetWebsitePath overload, which opens a second
        /// ServerManager while this one is still open.
        /// </summary>
        public string GetDefaultTargetDir(string WebsiteId,bool RootDir,string VDirName,bool OverwriteVDir)
        {
            using (ServerManager mgr = new ServerManager())
            {
                if (RootDir)
                {
                    return GetWebsitePath(WebsiteId);
                }
                else if (!OverwriteVDir || !VirtualDirectoryExists(mgr, WebsiteId, VDirName))
                {
                    // if virtual directory does not already exist, return the website path adding the virtual directory name. We also return the same value
                    // if OverwriteVDir is false, because in that case we will be throwing an error anyway so we will not be overwriting the destination
                    // directory
                    return Path.Combine(GetWebsitePath(mgr,WebsiteId),VDirName);
                }
                else
                {
                    // otherwise return the virtual directory physical path
                    return Environment.ExpandEnvironmentVariables(GetVirtualDirectory(mgr, WebsiteId, RootDir, VDirName).PhysicalPath);
                }
            }
        }

        /// <summary>
        /// Root installs always pass. Otherwise the name must be non-empty and match ^[A-Z0-9]*$
        /// ignoring case, so "Tracker2" passes while "my-app" and "a b" fail.
        /// </summary>
        public bool ValidateVDir(string WebsiteId, bool RootDir, string VDirName, bool OverwriteVDir, out string ErrorDetails)
        {
            if (RootDir)
            {
                ErrorDetails = string.Empty;
                return true;
            }
            else if (String.IsNullOrEmpty(VDirName))
            {
                ErrorDetails = "Invalid virtual directory name (cannot be blank).";
                return false;
            }
            var r = new System.Text.RegularExpressions.Regex(@"^[A-Z0-9]*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!r.IsMatch(VDirName))
            {
                ErrorDetails = "Invalid virtual directory name (only A-Z, 0-9 allowed).";
                return false;
            }
            // With OverwriteVDir true, an existing application is allowed. The folder check below
            // still applies when no application exists yet.
            using (ServerManager mgr = new ServerManager())
            {
                // if OverwriteVDir is false, the virtualdirectory must not already exist in the selected website
                if (!OverwriteVDir)
                {
                    if (VirtualDirectoryExists(mgr, WebsiteId, VDirName))
                    {
                        ErrorDetails = "Specified virtual directory exists!";
                        return false;
                    }
                }
                // a new virtual directory goes into the website's folder of the same name (see GetDefaultTargetDir), so make
                // sure we aren't overwriting an existing folder there
                if (!VirtualDirectoryExists(mgr, WebsiteId, VDirName) && Directory.Exists(Path.Combine(GetWebsitePath(mgr, WebsiteId), VDirName)))
                {
                    // Raised when no application has this name but "site root\VDirName" already
                    // exists on disk. A new install there would share that folder.
                    ErrorDetails = "Specified virtual directory is invalid (would overwrite an actual directory)!";
                    return false;
                }
                ErrorDetails = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Returns the site's name and the URL for the chosen root or application, using the same
        /// binding rules as GetWebsiteBaseUrl.
        /// </summary>
        public void SetSelectedWebsiteProperties(string WebsiteId,bool RootDir,string VDirName,out string WebsiteDescription,out string Url)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Site site = GetSite(mgr, WebsiteId);
                WebsiteDescription = site.Name;
                string[] b = GetHttpBinding(site).Split(':');
                Url = GetUrl(RootDir, VDirName, b);
            }
        }

        /// <summary>
        /// Convenience overload that opens a manager just for this lookup and disposes it before
        /// returning.
        /// </summary>
        public string GetWebsitePath(string WebsiteId)
        {
            using (ServerManager mgr = new ServerManager())
            {
                return GetWebsitePath(mgr, WebsiteId);
            }
        }

        /// <summary>
        /// Returns false only when a non-root install's application is missing, and leaves the ref
        /// values untouched in that case. Otherwise both are always assigned, falling back to 20
        /// minutes and "Forms".
        /// </summary>
        private bool DoGetWebsiteSessionTimeOutAndAuthenticationMode(bool PreV4,string WebsiteId, bool RootDir, string VDirName, ref int SessionTimeout, ref string AuthenticationMode)
        {
            using (ServerManager mgr = new ServerManager())
            {
                if (!RootDir && !VirtualDirectoryExists(mgr, WebsiteId, VDirName))
                {
                    return false;
                }
                Site site = GetSite(mgr, WebsiteId);
                Configuration webConfig;
                if (RootDir)
                {
                    // A root install reads the configuration for the site path. A non-root install
                    // reads it for the application path below the site.
                    webConfig = mgr.GetWebConfiguration(site.Name);
                }
                else
                {
                    webConfig = mgr.GetWebConfiguration(site.Name, VDirName);
                }
                // there may not necessarily be session timeout or authentication mode information yet (if the existing website is blank)
                // if none exists, use defaults of 20 minutes, and forms authentication.
                if (PreV4)
                {
                    // The defaults are set first, so a missing section or a COMException part way
                    // through still leaves usable values.
                    SessionTimeout = 20;
                    AuthenticationMode = "Forms";
                    try
                    {
                        ConfigurationSection section=webConfig.GetSection("system.webServer/asp");
                        if (section != null)
                        {
                            ConfigurationElement sessionElement = section.ChildElements["session"];
                            if (sessionElement != null)
                            {
                                // The timeout is stored as a string and parsed as a TimeSpan, then
                                // truncated to whole minutes. For example, "00:20:00" gives 20 and
                                // "00:00:90" fails to parse and throws out of this method, since
                                // only COMException is caught.
                                TimeSpan s = TimeSpan.Parse(sessionElement["timeout"].ToString());
                                SessionTimeout = (int)s.TotalMinutes;
                            }
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        SessionTimeout = 20;
                    }
                    try
                    {
                        // The "enabled" value is compared as text, so only a value whose string
                        // form is "true" in any case gives "Windows".
                        if (String.Compare(webConfig.GetSection("system.webServer/security/authentication/windowsAuthentication")["enabled"].ToString(), "true", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            AuthenticationMode = "Windows";
                        }
                        else
                        {
                            AuthenticationMode = "Forms";
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        AuthenticationMode = "Forms";
                    }
                }
                else
                {
                    // The v4 path reads system.web sections. A null section falls back to the
                    // default.
                    ConfigurationSection section = webConfig.GetSection("system.web/sessionState");
                    if (section == null)
                    {
                        SessionTimeout = 20;
                    }
                    else
                    {
                        // TotalMinutes is truncated by the int cast. For example, a timeout of
                        // 00:20:59 gives 20.
                        SessionTimeout = (int)((TimeSpan)section["timeout"]).TotalMinutes;
                    }
                    // A mode of None or Forms maps to "Forms". Every other mode value maps to
                    // "Windows".
                    section = webConfig.GetSection("system.web/authentication");
                    if (section == null)
                    {
                        AuthenticationMode = "Forms";
                    }
                    else if ((int)section["mode"] == (int)System.Web.Configuration.AuthenticationMode.None || (int)section["mode"] == (int)System.Web.Configuration.AuthenticationMode.Forms)
                    {
                        AuthenticationMode = "Forms";
                    }
                    else
                    {
                        AuthenticationMode = "Windows";
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the effective windowsAuthentication "enabled" flag for the site or application
        /// path. A missing application throws from GetWebConfiguration rather than returning false.
        /// </summary>
        public bool UsesWindowsAuthentication(string WebsiteId, bool RootDir, string VDirName)
        {
            using (ServerManager mgr = new ServerManager())
            {
                Site site = GetSite(mgr, WebsiteId);
                Configuration webConfig;
                if (RootDir)
                {
                    webConfig = mgr.GetWebConfiguration(site.Name);
                }
                else
                {
                    webConfig = mgr.GetWebConfiguration(site.Name, VDirName);
                }
                if ((bool)webConfig.GetSection("system.webServer/security/authentication/windowsAuthentication")["enabled"])
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds the log4net setup from an inline XML string: one EventLogAppender and a root
        /// logger at INFO level. Each call configures log4net again for the whole process, then
        /// returns a logger named after this class.
        /// </summary>
        private static ILog InitializeLogging()
        {
            string log4NetXml = @"
  <log4net noNamespaceSchemaLocation=""http://belvetia.example/xmlschema/log4net.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
    <appender name=""BelveTiaEventLog"" type=""log4net.Appender.EventLogAppender"">
      <logName value=""BelveTia Issue Tracking"" />
      <applicationName value=""BelveTia Issue Tracking Installer"" />
      <layout type=""log4net.Layout.PatternLayout"">
        <conversionPattern value=""Application information:%newline    Application domain: %appdomain%newline    Machine name: %property{log4net:HostName}%newline%newlineProcess information: %newline    Thread ID: %thread%newline    Account name: %username%newline%newlineDetails:%newline    Source: %location%newline    Message: %message"" />
      </layout>
    </appender>
    <root>
      <level value=""INFO"" />
      <appender-ref ref=""BelveTiaEventLog"" />
    </root>
  </log4net>
";
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(log4NetXml);
            // XmlConfigurator.Configure applies the settings to the default log4net repository, so
            // loggers fetched elsewhere with LogManager.GetLogger use the same appender
            // afterwards.
            log4net.Config.XmlConfigurator.Configure(doc.DocumentElement);

            return log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Finds the folder of the primary install. If the registry key opens, its values name the
        /// site and application, and the path comes from IIS. If it does not open, the first site
        /// whose root folder, or any of whose application folders, passes
        /// InstanceHelper.IsInstance4 is chosen. If nothing matches, an exception is thrown.
        /// </summary>
        public string GetPrimaryInstancePath()
        {
            ILog log = InitializeLogging();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstanceRegistryKey, RegistryKeyPermissionCheck.Default))
            {
                if (key == null)
                {
                    if (log != null)
                    {
                        log.ErrorFormat("Unable to open registry key {0}. Assuming first BelveTia website/virtual director is the primary instance",InstanceRegistryKey);
                    }
                    // assume the first BelveTia instance found is ok
                    using (ServerManager mgr = new ServerManager())
                    {
                        foreach (Site s in mgr.Sites)
                        {
                            // Only sites that have a root application with at least one virtual
                            // directory are checked. The site root is tried before the site's
                            // applications.
                            if (s.Applications.Count != 0 && s.Applications["/"].VirtualDirectories.Count != 0)
                            {
                                if (InstanceHelper.IsInstance4(Environment.ExpandEnvironmentVariables(s.Applications["/"].VirtualDirectories["/"].PhysicalPath)))
                                {
                                    if (log != null)
                                    {
                                        log.ErrorFormat("Assuming website {0} is the primary instance", s.Name);
                                    }
                                    return Environment.ExpandEnvironmentVariables(s.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                                }
                                // This loop walks every application, including "/", and passes the
                                // physical path without expanding environment variables. The
                                // returned path is likewise not expanded.
                                foreach (Application app in s.Applications)
                                {
                                    if (InstanceHelper.IsInstance4(app.VirtualDirectories["/"].PhysicalPath))
                                    {
                                        if (log != null)
                                        {
                                            log.ErrorFormat("Assuming virtual directory {0} of website {1} is the primary instance", app.VirtualDirectories["/"].Path, s.Name);
                                        }
                                        return app.VirtualDirectories["/"].PhysicalPath;
                                    }
                                }
                            }
                        }
                    }
                    // Reached only when the key is missing and no site or application folder
                    // passed the instance check.
                    throw new ApplicationException(string.Format("Unable to open registry key {0} and could not locate any BelveTia instances",InstanceRegistryKey));
                }
                // otherwise get the WebsiteId, VDirName and Root from the registry then use the metabase to work out the full physical path
                string WebsiteId = (string)key.GetValue("WEBSITE_ID");
                string VDirName = (string)key.GetValue("WEBSITE_VDIRNAME");
                // Only the string "1" means a root install. A missing value gives null, and
                // Compare treats null as unequal to "1", so that case becomes false.
                bool RootDir = String.Compare((string)key.GetValue("WEBSITE_INSTALL_AT_ROOT"), "1", StringComparison.OrdinalIgnoreCase) == 0;
                if (log != null)
                {
                    log.InfoFormat("Primary instance details: WebsiteId={0}, VDirName={1}, InstallAtRoot={2}", WebsiteId, VDirName, RootDir);
                }
                string InstallPath;
                using (ServerManager mgr = new ServerManager())
                {
                    // The same root or application choice as elsewhere. A non-root path is
                    // expanded here, while a root path is expanded inside GetWebsitePath.
                    if (RootDir)
                    {
                        InstallPath = GetWebsitePath(mgr, WebsiteId);
                    }
                    else
                    {
                        InstallPath = Environment.ExpandEnvironmentVariables(GetVirtualDirectory(mgr, WebsiteId, RootDir, VDirName).PhysicalPath);
                    }
                }
                if (log != null)
                {
                    log.InfoFormat("Primary instance installation path: {0}", InstallPath);
                }
                return InstallPath;
            }
        }

        /// <summary>
        /// Returns the first entry of ListInstances with the PrimaryInstance type. It throws when
        /// ListInstances returns no such entry.
        /// </summary>
        public InstanceDetails GetPrimaryInstance()
        {
            foreach (InstanceDetails i in ListInstances())
            {
                if (i.InstanceType == InstanceTypes.PrimaryInstance)
                {
                    return i;
                }
            }
            throw new ApplicationException("No primary instance found");
        }

        /// <summary>
        /// Each qualifying site contributes either its root, when the root folder is an instance,
        /// or else every application whose folder is an instance, never both. Each entry is created
        /// as Secondary with its UpgradeRequired measured against the primary path.
        /// InstanceHelper.EnsurePrimaryInstance receives the full list before it is returned.
        /// </summary>
        public List<InstanceDetails> ListInstances()
        {
            ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            List<InstanceDetails> list = new List<InstanceDetails>();
            // Resolving the primary path first means a missing registry key with no instance
            // anywhere throws before any site is scanned.
            string BasePath = GetPrimaryInstancePath();
            using (ServerManager mgr = new ServerManager())
            {
                foreach (Microsoft.Web.Administration.Site s in mgr.Sites)
                {
                    foreach (Application app in s.Applications)
                    {
                        log.InfoFormat("application path {0}, num virtualdirectories {1}", app.Path, app.VirtualDirectories.Count);
                    }
                    // Sites without a root application that has a virtual directory are skipped
                    // and add no entries.
                    if (s.Applications.Count != 0 && s.Applications["/"].VirtualDirectories.Count != 0)
                    {
                        log.InfoFormat("Checking website {0} for instance", s.Name);
                        // check / for instance first, then the virtual directories below...
                        if (InstanceHelper.IsInstance4(Environment.ExpandEnvironmentVariables(s.Applications["/"].VirtualDirectories["/"].PhysicalPath)))
                        {
                            InstanceDetails instance = new InstanceDetails();
                            // A root instance has no virtual directory name, so the placeholder
                            // "(none)" is stored in that field.
                            instance.InstanceType = InstanceTypes.Secondary;
                            instance.RootDirectory = true;
                            instance.VirtualDirectoryName = "(none)";
                            instance.InstallPath = Environment.ExpandEnvironmentVariables(s.Applications["/"].VirtualDirectories["/"].PhysicalPath);
                            instance.WebsiteId = s.Id.ToString();
                            instance.WebsiteName = s.Name;
                            instance.UpgradeRequired = InstanceHelper.UpgradeRequired(BasePath, instance.InstallPath);
                            instance.InstanceVersion = InstanceHelper.GetInstanceVersion(instance.InstallPath);
                            instance.MetabaseKey = null;
                            InstanceHelper.LogInstanceDetails("Located instance", instance);
                            list.Add(instance);
                        }
                        else
                        {
                            // This loop includes the "/" application again, this time with its
                            // unexpanded physical path. VirtualDirectoryName stores the
                            // application path with its leading slash, for example "/Tracker".
                            foreach (Application app in s.Applications)
                            {
                                log.InfoFormat("Checking virtual directory {0} of website {1} for primary instance", app.VirtualDirectories["/"].Path, s.Name);
                                if (InstanceHelper.IsInstance4(app.VirtualDirectories["/"].PhysicalPath))
                                {
                                    InstanceDetails instance = new InstanceDetails();
                                    instance.InstanceType = InstanceTypes.Secondary;
                                    instance.RootDirectory = false;
                                    instance.VirtualDirectoryName = app.Path;
                                    instance.InstallPath = app.VirtualDirectories["/"].PhysicalPath;
                                    instance.WebsiteId = s.Id.ToString();
                                    instance.WebsiteName = s.Name;
                                    instance.UpgradeRequired = InstanceHelper.UpgradeRequired(BasePath, instance.InstallPath);
                                    instance.InstanceVersion = InstanceHelper.GetInstanceVersion(instance.InstallPath);
                                    instance.MetabaseKey = null;
                                    InstanceHelper.LogInstanceDetails("Located instance", instance);
                                    list.Add(instance);
                                }
                            }
                        }
                    }
                }
                // The list is handed to InstanceHelper.EnsurePrimaryInstance after all sites have
                // been scanned and before it is returned.
                InstanceHelper.EnsurePrimaryInstance(list);
                return list;
            }
        }

        /// <summary>
        /// Returns the user name and password of the first pool whose name matches the shared pool
        /// name, case-insensitively, and whose identity type is SpecificUser. Both out values are
        /// null when there is no such pool or it runs under another identity type.
        /// </summary>
        public void GetAppPoolUserIdPassword(out string AppPoolIdentityUserId, out string AppPoolIdentityUserPassword)
        {
            ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // attempts to locate the BelveTia identity and password from an existing site...
            // this is used to setup the default user id and password for a virtual directory install only
            using (ServerManager mgr = new ServerManager())
            {
                foreach (ApplicationPool s in mgr.ApplicationPools)
                {
                    if (String.Compare(s.Name, "BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (s.ProcessModel.IdentityType == Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser)
                        {
                            AppPoolIdentityUserId = s.ProcessModel.UserName;
                            AppPoolIdentityUserPassword = s.ProcessModel.Password;
                            if (log != null)
                            {
                                log.InfoFormat("Existing apppool identity: {0}", AppPoolIdentityUserId);
                            }
                            return;
                        }
                    }
                }
            }
            AppPoolIdentityUserId = null;
            AppPoolIdentityUserPassword = null;
        }

        /// <summary>
        /// Reads the physical path of the root virtual directory of the site's root application and
        /// expands environment variables in it.
        /// </summary>
        public string GetWebsitePath(ServerManager mgr, string WebsiteId)
        {
            return Environment.ExpandEnvironmentVariables(GetSite(mgr, WebsiteId).Applications["/"].VirtualDirectories["/"].PhysicalPath);
        }

        /// <summary>
        /// Writes into the web configuration for the site or application path. A new ".udl" deny
        /// entry is added on every call without checking for an existing one, and the change is
        /// committed at once.
        /// </summary>
        private void SetNoReadingUDLFiles(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            Site site = GetSite(mgr,WebsiteId);
            Configuration webConfig;
            if (RootDir)
            {
                webConfig = mgr.GetWebConfiguration(site.Name);
            }
            else
            {
                webConfig = mgr.GetWebConfiguration(site.Name, VDirName);
            }

            ConfigurationElement reqSection = webConfig.GetSection("system.webServer/security/requestFiltering").GetChildElement("fileExtensions");
            // applyToWebDAV is set on the fileExtensions element before the entry is added, and
            // both changes are saved by the same commit.
            reqSection["applyToWebDAV"] = false;
            ConfigurationElementCollection reqColl = reqSection.GetCollection();

            ConfigurationElement el = reqColl.CreateElement("add");
            el["fileExtension"] = @".udl";
            el["allowed"] = false;
            reqColl.Add(el);
            mgr.CommitChanges();
        }
        /// <summary>
        /// Writes sslFlags=None into the applicationHost location for "site/Filename", or for
        /// "site/vdir/Filename" on a non-root install. For example, ("Default Web Site", "Tracker",
        /// "HttpErrors") targets "Default Web Site/Tracker/HttpErrors".
        /// </summary>
        private void SetNoSSL(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName,string Filename)
        {
            Site site = GetSite(mgr,WebsiteId);
            Configuration config = mgr.GetApplicationHostConfiguration();
            ConfigurationSection section;
            if (RootDir)
            {
                section = config.GetSection("system.webServer/security/access",PathCombine(site.Name,Filename));
            }
            else
            {
                section = config.GetSection("system.webServer/security/access", PathCombine( PathCombine(site.Name,VDirName), Filename));
            }
            section["sslFlags"] = "None";
            mgr.CommitChanges();
        }
        /// <summary>
        /// Sets custom error mode with PassThrough for existing responses at the applicationHost
        /// location of the site or application, then commits.
        /// </summary>
        private void SetErrorModeCustom(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            Site site = GetSite(mgr, WebsiteId);
            Configuration config = mgr.GetApplicationHostConfiguration();
            ConfigurationSection section;
            if (RootDir)
            {
                section = config.GetSection("system.webServer/httpErrors",site.Name);
            }
            else
            {
                section = config.GetSection("system.webServer/httpErrors", PathCombine( site.Name,VDirName));
            }
            section["errorMode"] = "Custom";
            section["existingResponse"] = "PassThrough";
            mgr.CommitChanges();
        }

        private string GetUrl(bool RootDir,string VDirName,string[] Bindings)
        {
            // Bindings is "scheme:address:port:host", as GetHttpBinding gives it.
            string scheme = Bindings[0].ToLowerInvariant();
            string port = Bindings[2];
            string hostname = Bindings[3];
            if (String.IsNullOrEmpty(hostname))
            {
                hostname = "localhost";
            }
            if (!String.IsNullOrEmpty(port) && String.Compare(port, scheme == "https" ? "443" : "80", StringComparison.OrdinalIgnoreCase) != 0)
            {
                hostname = hostname + ":" + port;
            }
            if (RootDir)
            {
                return string.Format("{0}://{1}", scheme, hostname);
            }
            else
            {
                return string.Format("{0}://{1}/{2}", scheme, hostname, VDirName);
            }
        }

        /// <summary>
        /// Compares the paths with leading slashes trimmed on both sides. The root application "/"
        /// becomes "", so an empty VDirName or "/" matches the root.
        /// </summary>
        private bool VirtualDirectoryExists(ServerManager  mgr, string WebsiteId, string VDirName)
        {
            foreach (Application a in GetSite(mgr,WebsiteId).Applications)
            {
                if (String.Compare(TrimLeadingSlash(a.Path), TrimLeadingSlash(VDirName), StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes every leading slash, so "//Tracker" becomes "Tracker". A null argument throws.
        /// </summary>
        private string TrimLeadingSlash(string s) { return s.TrimStart(new char[] { '/' }); }

        /// <summary>
        /// Indexes the root application's "/" directory, or the "/vdir" application's "/"
        /// directory. The application indexer throws or returns null for a missing path, and
        /// nothing here checks which.
        /// </summary>
        private VirtualDirectory GetVirtualDirectory(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            Site site = GetSite(mgr, WebsiteId);
            if (RootDir)
            {
                return site.Applications[@"/"].VirtualDirectories[@"/"];
            }
            else
            {
                return site.Applications[@"/" + TrimLeadingSlash(VDirName)].VirtualDirectories[@"/"];
            }
        }

        /// <summary>
        /// Returns the site with the given id
        /// </summary>
        /// <param name="WebsiteId"></param>
        /// <returns></returns>
        private Site GetSite(ServerManager mgr, string WebsiteId)
        {
            // Matches the site id as a string. Ids such as "01" do not match site 1. A missing id
            // throws ApplicationException, which most public methods pass on unchanged.
            foreach (Site site in mgr.Sites)
            {
                if (String.Compare(site.Id.ToString(), WebsiteId, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return site;
                }
            }
            throw new ApplicationException(string.Format("Could not find site: {0}", WebsiteId));
        }

        /// <summary>
        /// Reads the Framework install root from HKLM and runs aspnet_regiis from its v4.0.30319
        /// subfolder with -sn and the metabase path, then blocks until the process exits. The key
        /// is used without a null check.
        /// </summary>
        private void SetAspNet40(string WebsiteId, bool RootDir, string VDirName)
        {
            string sFrameworkRoot = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\.NETFramework"))
            {
                sFrameworkRoot = (string)key.GetValue("InstallRoot");
            }
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.Combine(sFrameworkRoot, "v4.0.30319"), "aspnet_regiis.exe"), @" -sn " + GetMetabasePath(WebsiteId, RootDir, VDirName));
            info.CreateNoWindow = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
            }
        }

        private string GetMetabasePath(string WebsiteId, bool RootDir, string VDirName)
        {
            if (RootDir)
            {
                return string.Format(@"IIS://localhost/W3SVC/{0}/Root", WebsiteId);
            }
            else
            {
                return string.Format(@"IIS://localhost/W3SVC/{0}/Root/{1}", WebsiteId, VDirName);
            }
        }

        private void SetCommonProperties(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName, string AppPoolIdentityUserId, string AppPoolIdentityPassword, string InstallPath, int SessionTimeout, string AuthenticationMode)
        {

            // The anonymous user cleanup commits on its own before the authentication flags are
            // set, so the flags are written to a section that already has the account attributes
            // removed.
            RemoveExplicitAnonymousUser(mgr, WebsiteId, RootDir, VDirName);
            SetAuthenticationMethods(mgr,WebsiteId,RootDir,VDirName,AuthenticationMode);
            // The session, authentication mode, default document, directory browsing and error
            // page edits all go to this one Configuration object and are saved by the
            // CommitChanges below, together with the flags from SetAuthenticationMethods.
            Configuration config = GetWebConfiguration(mgr, WebsiteId, RootDir, VDirName);    
            SetSessionTimeout(SessionTimeout, config);
            SetAuthenticationMode(AuthenticationMode, config);
            AddDefaultDocument(config);
            SetDirectoryBrowsingDisabled(config);
            // Any exception from SetCustomError is swallowed, so the remaining steps still run and
            // the earlier edits are still committed.
            try
            {
                SetCustomError(config, RootDir, VDirName, 403, 4, @"HttpErrors/RequireSSL.aspx");
            }
            catch
            {
                // not much to do, or even log here... if we roll back because this failed we don't even know what they are doing wrong, they just can't browse to RequestSSL.aspx.
                // they won't realize until they try for themselves, but then the backups are destroyed at that point anyway, so it's way too late to worry about now.
            }
            mgr.CommitChanges();
            // UpdateAppPool indexes the "BelveTia" pool directly, so it requires that pool to
            // exist. On a create, CreateAppPool has already made it. On an update, the pool must
            // already be there.
            UpdateAppPool(mgr, AppPoolIdentityUserId, AppPoolIdentityPassword);
            // The application is switched to the shared pool only after the pool's identity has
            // been committed.
            UseAppPool(mgr, WebsiteId, RootDir, VDirName);
            // Clearing sslFlags on the HttpErrors location lets the 403.4 redirect target under
            // that folder be served without SSL. It is applied after the pool change.
            SetNoSSL(mgr, WebsiteId,RootDir, VDirName,"HttpErrors");            
            // Runs aspnet_regiis from the v4.0.30319 folder and waits for it to exit. Its exit code
            // is not checked.
            SetAspNet40(WebsiteId, RootDir, VDirName);
        }
        /// <summary>
        /// Walks a slash-separated path, adding each missing section group and then the final
        /// section if it is missing, and returns the definition. For example, "a/b/c" ensures
        /// groups a and a/b and section c. Nothing is committed here.
        /// </summary>
        public static SectionDefinition RegisterSectionDefinition(
            Configuration config, string sectionPath)
        {
            string[] sections = sectionPath.Split('/');
            SectionGroup currentSegment = config.RootSectionGroup;
            for (int i = 0; i < sections.Length - 1; i++)
            {
                SectionGroup sectionGroup = currentSegment.SectionGroups[sections[i]];
                if (sectionGroup == null)
                {
                    sectionGroup = currentSegment.SectionGroups.Add(sections[i]);
                }
                currentSegment = sectionGroup;
            }
            SectionDefinition newSection = currentSegment.Sections[sections[sections.Length - 1]];
            if (newSection == null)
            {
                
                newSection = currentSegment.Sections.Add(sections[sections.Length - 1]);
            }
            return newSection;
        }

        /// <summary>
        /// One module entry as read by GetModulesList. Only the name is used when building the
        /// remove list.
        /// </summary>
        private class ModuleElement
        {            
            public string Name { get; set; }
            public string Precondition { get; set; }
            public string Type { get; set; }
        }
        /// <summary>
        /// Keyed by module name. Adding a second module with the same name throws ArgumentException
        /// from Dictionary.Add.
        /// </summary>
        private class ModuleElements : Dictionary<string, ModuleElement>
        {
        }

        /// <summary>
        /// Works on the web configuration at "site/vdir" and commits only when it changed
        /// something.
        /// </summary>
        private void FixupHttpModules(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            // Modules are different from the rest of web.config. In .Net 3.5 they behave just like a normal section. Child applications inherit and inherit only the values from any parent applications, overriding settings as they change.
            // In .Net 4.0, this has changed, and I've found more valid examples of what to do here by searching the web, then by any .Net 4 documentation. This is done to preserve backward compatibility in web.config files. Existing applications running on
            // .NET 2 and 3.5 can't run under .NET 4 without additional changes because of this. In .Net 4, web.config files must identify the parent .config file and inherit from it (unlike previous versions).
            // It can't simply be specified that all modules must be removed, because any pieces of BelveTia that require that functionality would cease to exist.
            // For example, in version 7.0 we require the Upload ASP.Net module for attachment management. This is not included in .Net 2 or 3.5; it's a third party product that was evaluated and included, however it was not
            // present in version 6.
            //
            // To work around this, we remove all the modules that are inherited from the parent, and those modules that are also in the local web.config that the same (both name and type e.g.), because they are
            // already inherited. If there are modules only found in the local web.config, they are added, but only after we add an element telling ASP.Net that it should remove all inherited modules:
            /* Example web.config file:
             * <system.webServer>
	                <modules>
		                <!--remove default modules to avoid duplication when inheriting parents-->
		                <clear/>
		                <!--now add back the ones they need-->
		                <add name="PerformanceMonitorModule" type="BelveTia.Application.Utility.PerformanceMonitorModule,BelveTia.Application" />
		                <add name="CuteWebUI.UploadModule" type="CuteWebUI.UploadModule,CuteWebUI.AjaxUploader, Version=3.0.0.0, Culture=neutral, PublicKeyToken=bc00d4b0e43ec38d" />
	                </modules>
                </system.webServer> 
                */
            
            
            bool save = false;
            // The root path returns before any configuration is read or changed.
            if (RootDir)
            {
                // We don't need to do this for the root directory. It will get the defaults inherited properly and because it's in its own isolated place it has no conflicts.
                // virtual directories, however, do.
                return;
            }
            // get the inherited module section values. If there were none, there is no parent web.config to worry about, so we'll go on our way with nothing to do.
            ModuleElements ModulesToBeRemoved = GetModulesToBeRemoved(mgr,WebsiteId);
            // With nothing to remove, locally stored modules are deleted except the two kept by
            // name. Walking from the end keeps RemoveAt from shifting entries that have not been
            // checked yet.
            if (ModulesToBeRemoved.Values.Count == 0)
            {
                // no parent section to worry about merging with. We just do nothing and leave it how it is. We need to remove modules below that we added
                // if a reinstall is done, so we run this code for all cases to make sure it doesn't already exist before we add it. This method is never
                // called for a root directory, and we don't need to do anything if there are no modules inherited there, so only worry about webconfigurations
                // with parent module sections that have items to be removed.
                ConfigurationElementCollection ExistingModules = GetWebConfiguration(mgr,WebsiteId,RootDir,VDirName).GetSection("system.webServer/modules").GetCollection();
                for (int i = ExistingModules.Count - 1; i >= 0; i--)
                {
                    string name = (string)ExistingModules[i].GetAttributeValue("name");
                    if (name != "PerformanceMonitorModule" && name != "CuteWebUI.UploadModule")
                    {
                        if (ExistingModules[i].IsLocallyStored)
                        {
                            ExistingModules.RemoveAt(i);
                            save = true;
                        }
                    }
                }
            }
            else
            {
                // We have modules to be inherited to potentially remove.
                ConfigurationElementCollection Modules = GetWebConfiguration(mgr, WebsiteId, RootDir, VDirName).GetSection("system.webServer/modules").GetCollection();

                // First, remove anything from the local web config that already exists
                for (int i = Modules.Count - 1; i >= 0; i--)
                {
                    // Every locally stored entry is removed first, so rerunning this does not
                    // stack duplicate remove or add elements on the ones written last time.
                    if (Modules[i].IsLocallyStored)
                    {
                        Modules.RemoveAt(i);
                    }
                }
                // now go through the remaining modules for this web configuration and use to build the list of remove elements
                foreach (ModuleElement m in ModulesToBeRemoved.Values)
                {
                    // One remove element is written for each site-level module not also defined in
                    // applicationHost, followed by the two add elements. Together they cancel what
                    // the application would inherit from the site and then re-add the required
                    // modules.
                    ConfigurationElement RemoveElement = Modules.CreateElement("remove");
                    RemoveElement["name"] = m.Name;
                    Modules.Add(RemoveElement);
                }
                // now manually add the elements we know are required for BelveTia
                ConfigurationElement PerformanceMonitorElement = Modules.CreateElement("add");
                PerformanceMonitorElement["name"] = "PerformanceMonitorModule";
                PerformanceMonitorElement["type"] = "BelveTia.Application.Utility.PerformanceMonitorModule,BelveTia.Application";
                Modules.Add(PerformanceMonitorElement);
                ConfigurationElement UploadModuleElement = Modules.CreateElement("add");
                UploadModuleElement["name"] = "CuteWebUI.UploadModule";
                UploadModuleElement["type"] = "CuteWebUI.UploadModule,CuteWebUI.AjaxUploader, Version=3.0.0.0, Culture=neutral, PublicKeyToken=bc00d4b0e43ec38d";
                Modules.Add(UploadModuleElement);
                save = true;
            }
            // save stays false only when the no-parent branch found nothing to delete, which
            // avoids an empty commit.
            if (save)
            {
                mgr.CommitChanges();
            }
        }

        /// <summary>
        /// Copies the name, preCondition and type of each element into a name-keyed map. Duplicate
        /// names throw, as noted on ModuleElements.
        /// </summary>
        private static ModuleElements GetModulesList(ConfigurationElementCollection Modules)
        {
            ModuleElements moduleElements = new ModuleElements();
            foreach (ConfigurationElement element in Modules)
            {
                moduleElements.Add((string)element["name"], new ModuleElement { Name = (string)element["name"], Precondition = (string)element["preCondition"], Type = (string)element["type"] });
            }
            return moduleElements;
        }

        /// <summary>
        /// Returns the modules in the site root's web configuration whose names do not appear in
        /// applicationHost. For example, applicationHost {A, B} and site {A, B, C} give {C}. Only
        /// names are compared, never types.
        /// </summary>
        private ModuleElements GetModulesToBeRemoved(ServerManager mgr, string WebsiteId)
        {
            // this method returns the modules collection, having removed any items that are in the root web configuration as well as in this one
            // this produces a list of <add /> elements to those that need to be removed because these will be inherited without us doing anything
            ConfigurationElementCollection ParentRoot = mgr.GetApplicationHostConfiguration().GetSection("system.webServer/modules").GetCollection();
            ModuleElements ParentRootItems = GetModulesList(ParentRoot);
            ConfigurationElementCollection ParentSite = GetWebConfiguration(mgr,WebsiteId,true,null).GetSection("system.webServer/modules").GetCollection();
            ModuleElements ParentSiteItems = GetModulesList(ParentSite);
            List<string> RemoveItems = new List<string>();
            // compare them going through the website modules checking for their existence in the full list
            // an item with the same name is regarded as inherited
            foreach (ModuleElement m in ParentSiteItems.Values)
            {
                // The names are gathered first and removed in a second loop, because removing from
                // ParentSiteItems while enumerating its Values would throw.
                if (ParentRootItems.ContainsKey(m.Name))
                {
                    RemoveItems.Add(m.Name);
                }
            }
            // remove the items that have already been inherited such that we only leave out the items that need to be added back in as new because they do not exist
            foreach (string s in RemoveItems)
            {
                ParentSiteItems.Remove(s);
            }
            // return what's left
            return ParentSiteItems;
        }

        /// <summary>
        /// Edits the shared configuration object only. The caller's CommitChanges saves it.
        /// </summary>
        private static void SetDirectoryBrowsingDisabled(Configuration config)
        {
            ConfigurationSection section = config.GetSection("system.webServer/directoryBrowse");
            section["enabled"] = false;
        }

        /// <summary>
        /// The mode is written as the given string, such as "Forms" or "Windows", and relies on the
        /// configuration system to accept it. It is saved by the caller's commit.
        /// </summary>
        private static void SetAuthenticationMode(string AuthenticationMode, Configuration config)
        {
            // <authentication mode="Windows|Forms|None"/>
            ConfigurationSection section = config.GetSection("system.web/authentication");
            section["mode"] = AuthenticationMode;
        }

        /// <summary>
        /// Stores whole minutes as a TimeSpan. For example, 20 becomes 00:20:00, and 0 becomes
        /// 00:00:00. Not committed here.
        /// </summary>
        private static void SetSessionTimeout(int SessionTimeout, Configuration config)
        {
            ConfigurationSection section = config.GetSection("system.web/sessionState");
            section["timeout"] = new TimeSpan(0, SessionTimeout, 0);
        }

        /// <summary>
        /// Picks the root application or the "/vdir" application, sets its pool and commits at
        /// once.
        /// </summary>
        private void UseAppPool(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            Site site = GetSite(mgr, WebsiteId);
            Application app;
            if (RootDir)
            {
                app = site.Applications["/"];
            }
            else
            {
                app = site.Applications["/" + TrimLeadingSlash(VDirName)];
            }
            // Points the application at the shared BelveTia pool, which RemoveWebsite later counts
            // before deleting the pool.
            app.ApplicationPoolName = "BelveTia";
            mgr.CommitChanges();
        }

        /// <summary>
        /// Turns default documents on and adds "Default.aspx" only if no entry with that value
        /// exists, compared case-insensitively, so repeated runs do not add duplicates. Saved by
        /// the caller's commit.
        /// </summary>
        private static void AddDefaultDocument(Configuration config)
        {
            ConfigurationSection webServerSection = config.GetSection("system.webServer/defaultDocument");
            webServerSection["enabled"] = true;
            ConfigurationElementCollection collection = webServerSection.GetCollection("files");
            bool ElementFound = false;
            foreach (ConfigurationElement element in collection)
            {
                if (String.Compare((string)element["value"], "Default.aspx", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    ElementFound = true;
                    break;
                }
            }
            if (!ElementFound)
            {
                ConfigurationElement el = collection.CreateElement("add");
                el["value"] = "Default.aspx";
                collection.Add(el);
            }
        }

        /// <summary>
        /// Returns the configuration for the site path or the "site/vdir" path. Edits made through
        /// it are saved by a CommitChanges on the same manager.
        /// </summary>
        public Configuration GetWebConfiguration(ServerManager mgr, string WebsiteId, bool RootDir, string VDirName)
        {
            Site site = GetSite(mgr,WebsiteId);
            Configuration webConfig;
            if (RootDir)
            {
                webConfig = mgr.GetWebConfiguration(site.Name);
            }
            else
            {
                webConfig = mgr.GetWebConfiguration(site.Name, VDirName);
            }
            return webConfig;
        }

        /// <summary>
        /// Creates the shared pool with 32-bit disabled and runtime v4.0 only when no pool with
        /// that name exists, compared case-insensitively. An existing pool is left as it is here;
        /// UpdateAppPool sets its runtime and identity later.
        /// </summary>
        private static void CreateAppPool(ServerManager mgr)
        {
            bool KeyExists = false;
            ApplicationPoolCollection pools = mgr.ApplicationPools;
            foreach (ApplicationPool pool in pools)
            {
                if (String.Compare(pool.Name, "BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    KeyExists = true;
                    break;
                }
            }
            
            if (!KeyExists)
            {
                ApplicationPool pool = mgr.ApplicationPools.Add("BelveTia");
                pool.Enable32BitAppOnWin64 = false;
                pool.ManagedRuntimeVersion = "v4.0";
                mgr.CommitChanges();
            }
        }

        /// <summary>
        /// Sets runtime v4.0, auto start and a SpecificUser identity with the given credentials,
        /// then commits. The indexer is used for every line, so the pool must already exist.
        /// </summary>
        private static void UpdateAppPool(ServerManager mgr, string AppPoolIdentityUserId, string AppPoolIdentityPassword)
        {
            mgr.ApplicationPools["BelveTia"].ManagedRuntimeVersion = "v4.0";
            mgr.ApplicationPools["BelveTia"].AutoStart = true;
            mgr.ApplicationPools["BelveTia"].ProcessModel.IdentityType = Microsoft.Web.Administration.ProcessModelIdentityType.SpecificUser;
            mgr.ApplicationPools["BelveTia"].ProcessModel.UserName = AppPoolIdentityUserId;            
            mgr.ApplicationPools["BelveTia"].ProcessModel.Password = AppPoolIdentityPassword;
            mgr.CommitChanges();
        }

        /// <summary>
        /// Sets the error mode and existing response attributes, then updates or adds the Redirect
        /// entry for the given status and substatus. For example, 403, 4 with
        /// "HttpErrors/RequireSSL.aspx" and VDirName "Tracker" gives the path
        /// "/Tracker/HttpErrors/RequireSSL.aspx", or "/HttpErrors/RequireSSL.aspx" for a root
        /// install. Nothing is committed here.
        /// </summary>
        public void SetCustomError(Microsoft.Web.Administration.Configuration config, bool RootDir, string VDirName, int ErrorNumber,int SubCode,string Filename)
        {
            ConfigurationSection section = config.GetSection("system.webServer/httpErrors");
            section.SetAttributeValue(@"errorMode",@"Custom");
            section.SetAttributeValue(@"existingResponse",@"PassThrough");

            ConfigurationElementCollection collection = section.GetCollection();

            bool KeyFound = false;
            foreach (ConfigurationElement element in collection)
            {
                // Status and substatus are matched by comparing their string forms, and only the
                // first matching entry is updated.
                if (element["statusCode"].ToString() == ErrorNumber.ToString() && element["subStatusCode"].ToString() == SubCode.ToString())
                {
                    if (RootDir)
                    {
                        element["path"] = @"/" + TrimLeadingSlash(Filename);
                    }
                    else
                    {
                        element["path"] = @"/" + TrimLeadingSlash(VDirName) + @"/" + TrimLeadingSlash(Filename);
                    }
                    element["responseMode"] = @"Redirect";
                    KeyFound = true;
                    break;
                }
            }
            // When no entry matched, a new error entry is added. The filename's leading slashes
            // are trimmed only in the root branch.
            if (!KeyFound)
            {
                ConfigurationElement ErrorElement = collection.CreateElement("error");
                ErrorElement["statusCode"] = ErrorNumber;
                ErrorElement["subStatusCode"] = SubCode;
                ErrorElement["responseMode"] = @"Redirect";
                if (RootDir)
                {
                    ErrorElement["path"] = @"/" + TrimLeadingSlash(Filename);
                }
                else
                {
                    ErrorElement["path"] = @"/" + TrimLeadingSlash(VDirName) + @"/" + Filename;
                }
                collection.Add(ErrorElement);
            }
        }
    }

}
