using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Configuration;

namespace BelveTia.Instance.Utility
{
    /// <summary>
    /// Entries returned by GetFolder, FindOrCreateWebfile and CreateFolder are owned by the caller,
    /// which wraps them in using blocks.
    /// </summary>
    public class IisAdsiHelper : IWebserverAdmin
    {
        #region Variables
        /// <summary>
        /// IIS major version supplied by the caller and never re-read; CreateAppPool,
        /// IsExtensionDisabled and EnableASPNET20 rely on it, while GetAppPoolUserIdPassword
        /// queries the live metabase version instead.
        /// </summary>
        private int _MajorVersion;
        #endregion

        #region Constructor/destructor
        public IisAdsiHelper(int MajorVersion)
        {
            _MajorVersion = MajorVersion;
        }
        #endregion

        /// <summary>
        /// Reports the identity of the existing application pool so an installer can reuse it. Both
        /// outputs stay null when IIS is older than 6, runs in IIS 5 isolation mode, has no such
        /// pool, or the pool's identity type is not 3, the value SetAppPoolProperties writes for a
        /// configurable account. Only when all of these checks pass are the stored user name and
        /// password read, and only the user name is logged.
        /// </summary>
        public void GetAppPoolUserIdPassword(out string AppPoolIdentityUserId, out string AppPoolIdentityUserPassword)
        {
            ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            // Both outputs are cleared first, so every early return below leaves them null.
            AppPoolIdentityUserId = null;
            AppPoolIdentityUserPassword = null;

            #region verify that the environment supports application pools

            //IIS version 5 doesn't support application pools
            using (DirectoryEntry w3SvcInfo = new DirectoryEntry("IIS://localhost/W3SVC/Info"))
            {
                // The version is taken from the metabase itself here, not from _MajorVersion.
                if ((int)w3SvcInfo.InvokeGet("MajorIIsVersionNumber") < 6)
                    return;
            }

            //Windows 2003 can have IIS version 6, but be running in IIS 5 isolation mode
            using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC"))
                if ((bool)w3svc.InvokeGet("IIs5IsolationModeEnabled"))
                    return;

            #endregion

            using (DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
            {
                // The pool name is fixed and is the same one that CreateAppPool creates and
                // RemoveWebsite deletes.
                if (DirectoryEntry.Exists("IIS://localhost/W3SVC/AppPools/BelveTia"))
                {
                    using (DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/BelveTia"))
                    {
                        //Not using a specific user account
                        if ((int)appPool.InvokeGet("AppPoolIdentityType") != 3)
                            return;

                        AppPoolIdentityUserId = (string)appPool.InvokeGet("WAMUsername");
                        AppPoolIdentityUserPassword = (string)appPool.InvokeGet("WAMUserPass");
                        Logger.InfoFormat("Existing apppool identity: {0}", AppPoolIdentityUserId);
                    }
                }
            }

        }

        #region IWebserverAdmin Members

        /// <summary>
        /// Finds where the primary instance is installed. It reads the website id, the virtual
        /// directory name and the root flag from the product's key under HKLM, then reads the Path
        /// of the matching metabase entry. The root flag is true only when the stored value is "1"
        /// (case ignored), and a missing value counts as false. If the metabase entry does not
        /// exist, the result is an empty string, which ListInstances then compares against each
        /// instance path.
        /// </summary>
        public string GetPrimaryInstancePath()
        {
            ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            RegistryKey hklm = Registry.LocalMachine;
            RegistryKey software = hklm.OpenSubKey(@"SOFTWARE\belveTia Ltd.\belveTia", RegistryKeyPermissionCheck.Default);
            string websiteId = (string)software.GetValue("WEBSITE_ID");
            string vdirName = (string)software.GetValue("WEBSITE_VDIRNAME");
            bool installAtRoot = string.Compare((string)software.GetValue("WEBSITE_INSTALL_AT_ROOT"), "1", StringComparison.OrdinalIgnoreCase) == 0;

            string primaryInstancePath = string.Empty;

            if (installAtRoot)
            {
                if (DirectoryEntry.Exists(string.Format(@"IIS://localhost/W3SVC/{0}/Root", websiteId)))
                {
                    using (DirectoryEntry directory = new DirectoryEntry(string.Format(@"IIS://localhost/W3SVC/{0}/Root", websiteId)))
                    {
                        primaryInstancePath = directory.InvokeGet("Path") as string;
                    }
                }
            }
            else
            {
                if (DirectoryEntry.Exists(string.Format(@"IIS://localhost/W3SVC/{0}/Root/{1}", websiteId, vdirName)))
                {
                    using (DirectoryEntry directory = new DirectoryEntry(string.Format(@"IIS://localhost/W3SVC/{0}/Root/{1}", websiteId, vdirName)))
                    {
                        primaryInstancePath = directory.InvokeGet("Path") as string;
                    }
                }
            }

            Logger.InfoFormat("Primary instance installation path: {0}", primaryInstancePath);

            return primaryInstancePath;
        }
        /// <summary>
        /// Scans every web server entry under W3SVC, and for each one its root directory and its
        /// direct IIsWebVirtualDir children; nested directories are not visited. A directory
        /// becomes an InstanceDetails only when InstanceHelper.IsInstance4 accepts its physical
        /// path. An instance is Primary when its path is exactly equal to the registry-derived
        /// primary path, and Secondary otherwise. The finished list goes through
        /// InstanceHelper.EnsurePrimaryInstance before it is returned.
        /// </summary>
        public List<InstanceDetails> ListInstances()
        {
            ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            List<InstanceDetails> instances = new List<InstanceDetails>();

            // Read once, before the scan, so every instance is compared against the same primary
            // path.
            string primaryInstancePath = GetPrimaryInstancePath();

            using (DirectoryEntry dirW3SVC = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                foreach (DirectoryEntry dirWebsite in dirW3SVC.Children)
                {
                    // Other children of W3SVC, such as the AppPools container, are skipped by
                    // their schema class.
                    if (String.Compare(dirWebsite.SchemaClassName, "IIsWebServer", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        using (DirectoryEntry dirRoot = new DirectoryEntry(string.Format(@"IIS://localhost/w3svc/{0}/Root", dirWebsite.Name)))
                        {
                            Logger.InfoFormat("Checking root directory of website {0} for instance", dirWebsite.Name);

                            #region Check root directory for an instance
                            if (InstanceHelper.IsInstance4(dirRoot.Properties["Path"].Value.ToString()))
                            {
                                InstanceDetails instance = new InstanceDetails();

                                // Plain string equality, so a path differing only in letter case
                                // or a trailing backslash is treated as Secondary.
                                if (dirRoot.Properties["Path"].Value.ToString() != primaryInstancePath)
                                    instance.InstanceType = InstanceTypes.Secondary;
                                else
                                    instance.InstanceType = InstanceTypes.Primary;

                                instance.RootDirectory = true;
                                instance.InstallPath = dirRoot.Properties["Path"].Value.ToString();
                                instance.WebsiteId = dirWebsite.Name;
                                instance.WebsiteName = dirWebsite.Properties["ServerComment"].Value.ToString();
                                instance.UpgradeRequired = InstanceHelper.UpgradeRequired(primaryInstancePath, instance.InstallPath);
                                instance.InstanceVersion = InstanceHelper.GetInstanceVersion(instance.InstallPath);
                                // Stores the full ADSI path, so later code can reopen this exact
                                // entry.
                                instance.MetabaseKey = dirRoot.Path;

                                InstanceHelper.LogInstanceDetails("Located instance", instance);

                                instances.Add(instance);
                            }
                            #endregion

                            #region Check virtual directories of root directory for an instance

                            foreach (DirectoryEntry dirVirtual in dirRoot.Children)
                            {
                                // Unlike the site check above, this schema class comparison is
                                // case-sensitive.
                                if (String.Compare(dirVirtual.SchemaClassName, "IIsWebVirtualDir") == 0)
                                {
                                    Logger.InfoFormat("Checking virtual directory {0} of website {1} for instance", dirVirtual.Name, dirWebsite.Name);

                                    if (InstanceHelper.IsInstance4(dirVirtual.Properties["Path"].Value.ToString()))
                                    {
                                        InstanceDetails instance = new InstanceDetails();

                                        if (dirVirtual.Properties["Path"].Value.ToString() != primaryInstancePath)
                                            instance.InstanceType = InstanceTypes.Secondary;
                                        else
                                            instance.InstanceType = InstanceTypes.Primary;

                                        instance.RootDirectory = false;
                                        instance.InstallPath = dirVirtual.Properties["Path"].Value.ToString();
                                        instance.WebsiteId = dirWebsite.Name;
                                        instance.WebsiteName = dirWebsite.Properties["ServerComment"].Value.ToString();
                                        instance.UpgradeRequired = InstanceHelper.UpgradeRequired(primaryInstancePath, instance.InstallPath);
                                        // Only virtual directory instances carry a directory name;
                                        // root instances leave it unset.
                                        instance.VirtualDirectoryName = dirVirtual.Name;
                                        instance.InstanceVersion = InstanceHelper.GetInstanceVersion(instance.InstallPath);
                                        instance.MetabaseKey = dirVirtual.Path;

                                        InstanceHelper.LogInstanceDetails("Located instance", instance);

                                        instances.Add(instance);
                                    }
                                }
                            }

                            #endregion
                        }
                    }
                }
            }

            InstanceHelper.EnsurePrimaryInstance(instances);

            return instances;
        }
        /// <summary>
        /// Runs a full ListInstances scan on every call and returns the first entry marked Primary,
        /// in site enumeration order; if none is marked, it throws ApplicationException.
        /// </summary>
        public InstanceDetails GetPrimaryInstance()
        {
            foreach (InstanceDetails instance in ListInstances())
            {
                if (instance.InstanceType == InstanceTypes.Primary)
                {
                    return instance;
                }
            }

            throw new ApplicationException("No primary instance found");
        }
        /// <summary>
        /// Returns the first value of the AuthNTLM flag on the root or virtual directory entry.
        /// </summary>
        public bool UsesWindowsAuthentication(string WebsiteId, bool RootDir, string VDirName)
        {
            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                return ((bool)entry.Properties["AuthNTLM"][0]);
            }
        }
        /// <summary>
        /// Installs the web application at the target. The pool is created or updated first, so
        /// that AppCreate, which runs last, can point the application at it. For a virtual
        /// directory, any existing entry of that name is deleted and a new empty IIsWebVirtualDir
        /// is added, so no old settings survive; a root target is configured in place. Only a
        /// COMException from AppCreate becomes a false result with ErrorDetails, and failures in
        /// earlier steps propagate to the caller.
        /// </summary>
        public bool CreateWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath, string UserId, string Password, int SessionTimeout, string AuthenticationMode, bool UseSiteMinder, out string ErrorDetails)
        {
            CreateAppPool(UserId, Password);

            if (!RootDir)
            {
                #region Delete virtual directory

                if (DirectoryEntry.Exists(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                {
                    if (DirectoryEntry.Exists(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                    {
                        using (DirectoryEntry childVDir = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                        {
                            using (DirectoryEntry parentVDir = childVDir.Parent)
                            {
                                // Removing the child from its parent's Children and committing the
                                // parent is how ADSI deletes a metabase key.
                                parentVDir.Children.Remove(childVDir);
                                parentVDir.CommitChanges();
                            }
                        }
                    }
                }

                #endregion

                #region Create virtual directory

                using (DirectoryEntry parent = new DirectoryEntry(GetParentFolderPath(GetMetabasePath(WebsiteId, RootDir, VDirName))))
                {
                    using (DirectoryEntry newVDir = parent.Children.Add(GetFolderName(GetMetabasePath(WebsiteId, RootDir, VDirName)), "IIsWebVirtualDir"))
                        newVDir.CommitChanges();
                }

                #endregion
            }

            // Each of these steps opens and commits the target entry on its own, so a failure part
            // way through leaves the earlier settings saved.
            RemoveExplicitAnonymousUser(WebsiteId, RootDir, VDirName);
            SetCommonProperties(WebsiteId, RootDir, VDirName, InstallPath, SessionTimeout, AuthenticationMode, UseSiteMinder);
            // Maps HTTP 403.4 to the error page; SetCustomError shows how the stored string is
            // built.
            SetCustomError(WebsiteId, RootDir, VDirName, "403,4", @"HttpErrors/RequireSSL.aspx");
            SetAspNet40(WebsiteId, RootDir, VDirName);
            // Turns off AccessRead for these two names below the target, and creates metabase file
            // entries for them when they are missing.
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "DbConnection.udl");
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "ReportingConnections");
            // Writes AccessSSLFlags 0 on the error page's own entry, so the page does not inherit
            // the value set on the target.
            SetNoSSL(WebsiteId, RootDir, VDirName, "HttpErrors/RequireSSL.aspx");

            try
            {
                AppCreate(WebsiteId, RootDir, VDirName);
            }
            catch (COMException ex)
            {
                ErrorDetails = string.Format("Unable to create web application: {0}", ex.Message);
                return false;
            }

            ErrorDetails = string.Empty;
            return true;
        }
        /// <summary>
        /// Applies the same settings as CreateWebsite, but without deleting or recreating the
        /// virtual directory, so that entry must already exist. Errors of any type from AppCreate
        /// are ignored, and the method always reports success with empty ErrorDetails; exceptions
        /// from the earlier steps still propagate.
        /// </summary>
        public bool UpdateWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath, string UserId, string Password, int SessionTimeout, string AuthenticationMode, bool UseSiteMinder, out string ErrorDetails)
        {
            CreateAppPool(UserId, Password);

            RemoveExplicitAnonymousUser(WebsiteId, RootDir, VDirName);
            SetCommonProperties(WebsiteId, RootDir, VDirName, InstallPath, SessionTimeout, AuthenticationMode, UseSiteMinder);
            SetCustomError(WebsiteId, RootDir, VDirName, "403,4", @"HttpErrors/RequireSSL.aspx");
            SetAspNet40(WebsiteId, RootDir, VDirName);
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "DbConnection.udl");
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "ReportingConnections");
            SetNoSSL(WebsiteId, RootDir, VDirName, "HttpErrors/RequireSSL.aspx");
            try
            {
                AppCreate(WebsiteId, RootDir, VDirName);
            }
            catch (Exception)
            {
                //this commmand may fail depending on the current state (like after an MSI upgrade)
                //if it fails the current state should be exactly what we want
            }

            ErrorDetails = string.Empty;
            return true;
        }
        private void RemoveExplicitAnonymousUser(string WebsiteId, bool RootDir, string VDirName)
        {
            //In IIS 5, having the anonymous user explicitly set to IUSR_BelveTia causes a token error.
            // To get around this issue, I will remove the username and password and let the system deal with it.
            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                // Only an anonymous user explicitly set to IUSR_BelveTia is cleared. Any other
                // configured anonymous account is left as it is.
                if ((bool)entry.Properties["AuthAnonymous"][0] && string.Compare((string)entry.Properties["AnonymousUserName"][0], "IUSR_BelveTia", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The commit happens only when something was cleared; otherwise the entry is
                    // left untouched.
                    entry.Properties["AnonymousUserName"].Clear();
                    entry.Properties["AnonymousUserPass"].Clear();
                    entry.CommitChanges();
                }
            }
        }
        /// <summary>
        /// Removing a root install does not delete the site itself. It only moves the root back to
        /// DefaultAppPool, so the BelveTia pool can then be removed. A virtual directory install
        /// deletes the directory instead. All errors are swallowed, so this can run again on a
        /// partly removed site.
        /// </summary>
        public void RemoveWebsite(string WebsiteId, bool RootDir, string VDirName, string InstallPath)
        {
            try
            {
                if (RootDir)
                {
                    using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                    {
                        // When the entry has no AppPoolId property, nothing is changed before the
                        // commit.
                        if (entry.Properties.Contains("AppPoolId"))
                            entry.Properties["AppPoolId"][0] = "DefaultAppPool";

                        entry.CommitChanges();
                    }
                }
                else
                {
                    if (DirectoryEntry.Exists(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                    {
                        using (DirectoryEntry childVDir = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                        {
                            using (DirectoryEntry parentVDir = childVDir.Parent)
                            {
                                parentVDir.Children.Remove(childVDir);
                                parentVDir.CommitChanges();
                            }
                        }
                    }
                }

                // The BelveTia pool is deleted only after the site or directory no longer points
                // to it.
                if (DirectoryEntry.Exists("IIS://localhost/W3SVC/AppPools/BelveTia"))
                {
                    using (DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/BelveTia"))
                    {
                        using (DirectoryEntry appPools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
                        {
                            appPools.Children.Remove(appPool);
                            appPools.CommitChanges();
                        }
                    }
                }
            }
            catch { } //fail silently
        }
        /// <summary>
        /// Checks the server's web service extension restriction list for the named extension. Each
        /// list entry is split on commas. For the first entry whose fourth field equals the name
        /// (case ignored), a leading "1" gives false and a leading "0" gives true. Entries with
        /// fewer than three fields are skipped. When no entry matches, the extension is reported as
        /// disabled. Versions below 6 return false without looking.
        /// </summary>
        public bool IsExtensionDisabled(string ExtensionName)
        {
            //This should never be called because IIS verion 5 supports aspnet
            if (_MajorVersion < 6)
                return false;

            using (DirectoryEntry entry = new DirectoryEntry(@"IIS://localhost/w3svc"))
            {
                if (entry.Properties["WebSvcExtRestrictionList"] == null)
                    return false;

                // Example: an entry that starts with "0," and whose fourth field is "ASP.NET
                // v4.0.30319" makes the call with that name return true.
                foreach (string webSvcExt in entry.Properties["WebSvcExtRestrictionList"])
                {
                    string[] webSvc = webSvcExt.Split(',');
                    if (webSvc.Length > 2)
                    {
                        if (string.Compare(webSvc[0], "1", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(webSvc[3], ExtensionName, StringComparison.OrdinalIgnoreCase) == 0)
                            return false;
                        else if (string.Compare(webSvc[0], "0", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(webSvc[3], ExtensionName, StringComparison.OrdinalIgnoreCase) == 0)
                            return true;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// On IIS 6 or later, invokes the W3SVC EnableWebServiceExtension method for "ASP.NET
        /// v4.0.30319", the same kind of name IsExtensionDisabled looks for; on older versions it
        /// does nothing.
        /// </summary>
        public void EnableASPNET20()
        {
            if (_MajorVersion >= 6)
            {
                using (DirectoryEntry w3svc = new DirectoryEntry(@"IIS://localhost/w3svc"))
                    w3svc.Invoke("EnableWebServiceExtension", "ASP.NET v4.0.30319");
            }
        }
        /// <summary>
        /// Reapplies only the file-level entries that CreateWebsite writes, without touching the
        /// site properties or the pool.
        /// </summary>
        public void SetWebPermissions(string WebsiteId, bool RootDir, string VDirName)
        {
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "DbConnection.udl");
            SetNoReadPermission(WebsiteId, RootDir, VDirName, "ReportingConnections");
            SetNoSSL(WebsiteId, RootDir, VDirName, "HttpErrors");
        }
        /// <summary>
        /// Suggests values for a new install on a site. TargetDir is the site root's physical path
        /// joined with VDirName; Path.Combine returns the root path unchanged when VDirName is
        /// empty. The description and the URL come from the web server entry, and only its first
        /// ServerBindings value is used.
        /// </summary>
        public void LoadDefaultWebsite(string WebsiteId, bool RootDir, string VDirName, out string TargetDir, out string WebsiteDescription, out string WebsiteUrl)
        {
            using (DirectoryEntry vdir = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}", WebsiteId)))
            {
                using (DirectoryEntry dir = new DirectoryEntry(string.Format(@"IIS://localhost/W3SVC/{0}/Root", WebsiteId)))
                    TargetDir = System.IO.Path.Combine((string)dir.Properties["Path"].Value, VDirName);

                WebsiteDescription = (string)vdir.Properties["ServerComment"].Value;
                // ServerBindings values take the form IP:port:host, so splitting on ':' gives the
                // three parts that GetUrl reads by position.
                string[] bindings = ((string)vdir.Properties["ServerBindings"][0]).Split(':');
                WebsiteUrl = GetUrl(RootDir, VDirName, bindings);
            }
        }
        /// <summary>
        /// Reads an existing install. TargetDir is the Path of the actual root or virtual directory
        /// entry, which can differ from the site root joined with the name, and DbConnectionUdl is
        /// DbConnection.udl inside that directory.
        /// </summary>
        public void LoadExistingWebsite(string WebsiteId, bool RootDir, string VDirName, out string TargetDir, out string DbConnectionUdl, out string WebsiteDescription, out string WebsiteUrl)
        {
            using (DirectoryEntry website = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}", WebsiteId)))
            {
                using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                {
                    TargetDir = (string)entry.Properties["Path"].Value;
                    DbConnectionUdl = System.IO.Path.Combine((string)entry.Properties["Path"].Value, "DbConnection.udl");

                    WebsiteDescription = (string)website.Properties["ServerComment"].Value;
                    string[] bindings = ((string)website.Properties["ServerBindings"][0]).Split(':');
                    WebsiteUrl = GetUrl(RootDir, VDirName, bindings);
                }
            }
        }
        /// <summary>
        /// Uses the same URL logic as the Load methods but reads no paths.
        /// </summary>
        public string GetWebsiteBaseUrl(string WebsiteId, bool RootDir, string VDirName)
        {
            using (DirectoryEntry website = new DirectoryEntry(string.Format("IIS://localhost/W3SVC/{0}", WebsiteId)))
            {
                string[] bindings = ((string)website.Properties["ServerBindings"][0]).Split(':');
                return GetUrl(RootDir, VDirName, bindings);
            }
        }
        /// <summary>
        /// Lists web servers in metabase enumeration order. EntryOrder starts at 1 and counts only
        /// web server entries. DefaultWebsiteId becomes the id of the first site found, and stays
        /// "1" when there are none.
        /// </summary>
        public WebsiteDefinitions GetWebsites(out string DefaultWebsiteId)
        {
            WebsiteDefinitions websites = new WebsiteDefinitions();
            DefaultWebsiteId = "1";

            using (DirectoryEntry web = new DirectoryEntry("IIS://localhost/W3SVC"))
            {
                bool DefaultSelected = false;
                int EntryOrder = 1;
                foreach (DirectoryEntry site in web.Children)
                {
                    if (string.Compare(site.SchemaClassName, "IIsWebServer", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string WebsiteId = site.Name;
                        string Description = (string)site.Properties["ServerComment"].Value;

                        if (!DefaultSelected)
                        {
                            DefaultWebsiteId = WebsiteId;
                            DefaultSelected = true;
                        }

                        WebsiteDefinition website = new WebsiteDefinition();
                        website.Id = WebsiteId;
                        website.Description = Description;
                        website.EntryOrder = EntryOrder;

                        websites.Add(website);
                        EntryOrder++;
                    }
                }
            }

            return websites;
        }
        /// <summary>
        /// Picks the physical folder to propose. For a root install, it is the site root's Path.
        /// For a virtual directory, it is the site root joined with VDirName, unless overwriting
        /// was requested and that virtual directory already exists; then the existing directory's
        /// own Path is returned. Example: root C:\inetpub\wwwroot, VDirName "app" and OverwriteVDir
        /// false give C:\inetpub\wwwroot\app.
        /// </summary>
        public string GetDefaultTargetDir(string WebsiteId, bool RootDir, string VDirName, bool OverwriteVDir)
        {
            ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            Logger.InfoFormat("WebsiteId: {0}, RootDir: {1}, VDirName: {2}, OverwriteVDir: {3}", WebsiteId, RootDir, VDirName, OverwriteVDir);

            if (RootDir)
            {
                using (DirectoryEntry rootDir = new DirectoryEntry(string.Format(@"IIS://localhost/w3svc/{0}/Root", WebsiteId)))
                    return rootDir.Properties["Path"].Value.ToString();
            }
            else if (string.IsNullOrEmpty(VDirName) || !OverwriteVDir || !DirectoryEntry.Exists(string.Format(@"IIS://localhost/w3svc/{0}/Root/{1}", WebsiteId, VDirName)))
            {
                using (DirectoryEntry dirRoot = new DirectoryEntry(string.Format(@"IIS://localhost/w3svc/{0}/Root", WebsiteId)))
                    return Path.Combine(dirRoot.Properties["Path"].Value.ToString(), VDirName);
            }
            else
            {
                using (DirectoryEntry dirVirtual = new DirectoryEntry(string.Format(@"IIS://localhost/w3svc/{0}/Root/{1}", WebsiteId, VDirName)))
                    return dirVirtual.Properties["Path"].Value.ToString();
            }
        }
        /// <summary>
        /// Without overwrite, validation fails if any metabase entry already exists at
        /// Root/VDirName. With overwrite, the entry there must have the schema class
        /// IIsWebVirtualDir or IISWebDirectory (case ignored), and anything else is rejected. The
        /// root flag is not consulted.
        /// </summary>
        public bool ValidateVDir(string WebsiteId, bool RootDir, string VDirName, bool OverwriteVDir, out string ErrorDetails)
        {
            if (!OverwriteVDir)
            {
                if (DirectoryEntry.Exists(@"IIS://localhost/W3SVC/" + WebsiteId + "/Root/" + VDirName))
                {
                    ErrorDetails = @"Specified virtual directory exists!";
                    return false;
                }
            }
            else
            {
                using (DirectoryEntry dirExistingVirtual = new DirectoryEntry(@"IIS://localhost/W3SVC/" + WebsiteId + "/Root/" + VDirName))
                {
                    if (String.Compare(dirExistingVirtual.SchemaClassName, "IIsWebVirtualDir", StringComparison.OrdinalIgnoreCase) != 0 && String.Compare(dirExistingVirtual.SchemaClassName, "IISWebDirectory", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        ErrorDetails = @"Specified virtual directory is invalid (would overwrite an actual directory)!";
                        return false;
                    }
                }
            }

            ErrorDetails = string.Empty;
            return true;
        }
        /// <summary>
        /// Fills in the description and URL for the website chosen in a dialog; both outputs start
        /// empty.
        /// </summary>
        public void SetSelectedWebsiteProperties(string WebsiteId, bool RootDir, string VDirName, out string WebsiteDescription, out string Url)
        {
            WebsiteDescription = string.Empty;
            Url = string.Empty;

            using (DirectoryEntry dirSelectedWebsite = new DirectoryEntry(@"IIS://localhost/W3SVC/" + WebsiteId))
            {
                WebsiteDescription = (string)dirSelectedWebsite.Properties["ServerComment"].Value;
                string[] bindings = ((string)dirSelectedWebsite.Properties["ServerBindings"][0]).Split(':');
                Url = GetUrl(RootDir, VDirName, bindings);
            }
        }
        /// <summary>
        /// Returns the site root's physical path, or null when the Path value is not a string.
        /// </summary>
        public string GetWebsitePath(string WebsiteId)
        {
            using (DirectoryEntry entry = new DirectoryEntry(string.Format(@"IIS://localhost/W3SVC/{0}/Root", WebsiteId)))
                return entry.InvokeGet("Path") as string;
        }
        #endregion

        /// <summary>
        /// Opens the web.config hierarchy of a physical directory by mapping it as the application
        /// root "/" of a virtual site, so its settings can be read without IIS serving the
        /// directory.
        /// </summary>
        private System.Configuration.Configuration GetConfiguration(string InstallDir)
        {
            VirtualDirectoryMapping mapping = new VirtualDirectoryMapping(InstallDir, true);

            WebConfigurationFileMap configMap = new WebConfigurationFileMap();
            configMap.VirtualDirectories.Add("/", mapping);
            return WebConfigurationManager.OpenMappedWebConfiguration(configMap, "/");
        }
        /// <summary>
        /// Fills in SessionTimeout and AuthenticationMode and returns true, or returns false and
        /// leaves both ref values unchanged when the target entry is missing. With PreV4, the
        /// values come from the metabase: AspSessionTimeout, and bit 4 of AuthFlags, the bit
        /// SetCommonProperties sets for Windows and SiteMinder modes. Otherwise they come from the
        /// web.config in the entry's physical path.
        /// </summary>
        public bool GetWebsiteSessionTimeOutAndAuthenticationMode(bool PreV4, string WebsiteId, bool RootDir, string VDirName, ref int SessionTimeout, ref string AuthenticationMode)
        {
            //Don't want to error out in this scenario, this is called from a dropdown menu selection event handler
            //  Selecting an unconfigured website can result in an entry not being returned
            //  Return false so the dialog doesn't try to check database stuff
            if (!DirectoryEntry.Exists(GetMetabasePath(WebsiteId, RootDir, VDirName)))
                return false;

            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                if (PreV4)
                {
                    SessionTimeout = (int)entry.Properties["AspSessionTimeout"][0];
                    if (((int)entry.Properties["AuthFlags"][0] & 4) != 0)
                        AuthenticationMode = "Windows";
                    else
                        AuthenticationMode = "Forms";
                }
                else
                {
                    System.Configuration.Configuration configuration = GetConfiguration(entry.Properties["Path"].Value.ToString());

                    SessionStateSection section = (SessionStateSection)configuration.GetSection("system.web/sessionState");
                    // Only whole minutes are kept; a timeout of 90 seconds gives 1.
                    SessionTimeout = (int)section.Timeout.TotalMinutes;

                    AuthenticationSection sectionAuthn = (AuthenticationSection)configuration.GetSection("system.web/authentication");
                    // Any mode other than Windows, including None, is reported as "Forms".
                    if (sectionAuthn.Mode == System.Web.Configuration.AuthenticationMode.Windows)
                        AuthenticationMode = "Windows";
                    else
                        AuthenticationMode = "Forms";
                }

                return true;
            }
        }
        /// <summary>
        /// Writes the core settings to the target entry and commits them once, at the end. Access
        /// is read plus script, with write, execute and directory browsing off, and Default.aspx is
        /// the default document. AuthFlags is 5 for SiteMinder, 1 for Forms (case ignored) and 4
        /// for anything else. Bit 4, present in both 4 and 5, is what
        /// GetWebsiteSessionTimeOutAndAuthenticationMode reads back as Windows mode.
        /// </summary>
        private void SetCommonProperties(string WebsiteId, bool RootDir, string VDirName, string InstallPath, int SessionTimeout, string AuthenticationMode, bool UseSiteMinder)
        {
            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                entry.Properties["Path"][0] = InstallPath;
                entry.Properties["EnableDirBrowsing"][0] = false;
                entry.Properties["AccessScript"][0] = true;
                entry.Properties["AccessRead"][0] = true;
                entry.Properties["AccessWrite"][0] = false;
                entry.Properties["AccessExecute"][0] = false;
                entry.Properties["EnableDefaultDoc"][0] = true;
                entry.Properties["DefaultDoc"][0] = "Default.aspx";
                // The timeout is stored as a string.
                entry.Properties["AspSessionTimeout"][0] = SessionTimeout.ToString();

                if (UseSiteMinder)
                    entry.Properties["AuthFlags"][0] = 5;
                else if (string.Compare(AuthenticationMode, "Forms", StringComparison.OrdinalIgnoreCase) == 0)
                    entry.Properties["AuthFlags"][0] = 1;
                else
                    entry.Properties["AuthFlags"][0] = 4;

                entry.CommitChanges();
            }
        }
        /// <summary>
        /// Runs aspnet_regiis.exe from the v4.0.30319 folder under the framework's InstallRoot
        /// registry value. It passes -sn with the target's local metabase path and waits for the
        /// tool to finish. The exit code is only logged, so a failing tool does not stop
        /// CreateWebsite or UpdateWebsite.
        /// </summary>
        private void SetAspNet40(string WebsiteId, bool RootDir, string VDirName)
        {
            ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            string pathDotNet;
            using (RegistryKey lmregSoftware = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\.NETFramework"))
            {
                pathDotNet = (string)lmregSoftware.GetValue("InstallRoot");
            }
            Logger.InfoFormat(".NET installation location: {0}", pathDotNet);

            string command = Path.Combine(Path.Combine(pathDotNet, "v4.0.30319"), "aspnet_regiis.exe");
            Logger.InfoFormat("aspnet_regiis command path: {0}", command);
            // Example: site 1 with virtual directory "app" gives the arguments -sn
            // "W3SVC/1/Root/app". Quotes are stripped from the path so they cannot end the quoted
            // argument early.
            string args = " -sn \"" + GetLocalMetabasePath(WebsiteId, RootDir, VDirName).Replace("\"", string.Empty) + "\"";
            Logger.InfoFormat("Command arguments: {0}", args);

            ProcessStartInfo psInfo = new ProcessStartInfo(command, args);
            psInfo.CreateNoWindow = false;
            psInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(psInfo))
            {
                // Waiting keeps the call synchronous, so the steps after it in CreateWebsite and
                // UpdateWebsite start only once the tool has exited.
                process.WaitForExit();
                Logger.InfoFormat("Command exit code: {0}", process.ExitCode);
            }
        }
        /// <summary>
        /// Turns the target entry into an application. The IIS version is detected from the
        /// metabase schema: when AppIsolated has BOOLEAN syntax, AppCreate is invoked with false,
        /// and otherwise AppCreate2 with 1. A virtual directory also gets its name as the
        /// application's friendly name. The application is assigned to the pool created by
        /// CreateAppPool whenever the entry has an AppPoolId property.
        /// </summary>
        private void AppCreate(string WebsiteId, bool RootDir, string VDirName)
        {
            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                using (DirectoryEntry dirSchema = new DirectoryEntry("IIS://localhost/Schema/AppIsolated"))
                {
                    if (string.Compare(dirSchema.Properties["Syntax"].Value.ToString(), "BOOLEAN", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        //IIS6
                        entry.Invoke("AppCreate", false);
                    }
                    else
                    {
                        //IIS5
                        entry.Invoke("AppCreate2", 1);  //1 = out of process isolation
                    }
                }

                if (!RootDir)
                    entry.Properties["AppFriendlyName"][0] = VDirName;

                if (entry.Properties.Contains("AppPoolId"))
                    entry.Properties["AppPoolId"][0] = "BelveTia";

                entry.CommitChanges();
            }
        }
        /// <summary>
        /// Adds or replaces one HTTPErrors entry. The stored string is the error number, then
        /// "URL", then a site-relative path that includes the virtual directory when there is one.
        /// Example: "403,4" with "HttpErrors/RequireSSL.aspx" in directory "app" gives
        /// "403,4,URL,/app/HttpErrors/RequireSSL.aspx". Every existing value starting with "403,4,"
        /// is overwritten, and if none matches, the setting is appended.
        /// </summary>
        private void SetCustomError(string WebsiteId, bool RootDir, string VDirName, string ErrorNumber, string Filename)
        {
            string setting = string.Format("{0},URL,/{1}", ErrorNumber, (RootDir ? Filename : VDirName + "/" + Filename));

            using (DirectoryEntry entry = new DirectoryEntry(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                bool exists = false;
                for (int ctr = 0; ctr < entry.Properties["HTTPErrors"].Count; ctr++)
                {
                    // The trailing comma stops "403,4" from matching a value such as "403,41".
                    if (((string)entry.Properties["HTTPErrors"][ctr]).StartsWith(ErrorNumber + ","))
                    {
                        entry.Properties["HTTPErrors"][ctr] = setting;
                        exists = true;
                    }
                }
                if (!exists)
                    entry.Properties["HTTPErrors"].Add(setting);

                entry.CommitChanges();
            }
        }
        private string GetUrl(bool RootDir, string VDirName, string[] Bindings)
        {
            string port = Bindings[1];
            string host = Bindings[2];

            if (string.IsNullOrEmpty(host))
                host = "localhost";

            if (!string.IsNullOrEmpty(port) && string.Compare(port, "80", StringComparison.OrdinalIgnoreCase) != 0)
                host += ":" + port;

            if (RootDir)
                return string.Format("http://{0}", host);
            else
                return string.Format("http://{0}/{1}", host, VDirName);
        }
        /// <summary>
        /// Finds or creates the metabase folder that holds Filename, then the file entry inside it,
        /// and sets AccessRead false on that file. A name without '/' uses the target itself as the
        /// folder.
        /// </summary>
        private void SetNoReadPermission(string WebsiteId, bool RootDir, string VDirName, string Filename)
        {
            using (DirectoryEntry folder = GetFolder(GetMetabasePath(WebsiteId, RootDir, VDirName, Filename)))
            {
                using (DirectoryEntry web = FindOrCreateWebfile(folder, Filename))
                {
                    web.Properties["AccessRead"][0] = false;
                    web.CommitChanges();
                }
            }
        }
        /// <summary>
        /// Unlike SetNoReadPermission, the folder is always the target itself, and the whole
        /// Filename is passed on as the child name.
        /// </summary>
        private void SetNoSSL(string WebsiteId, bool RootDir, string VDirName, string Filename)
        {
            using (DirectoryEntry folder = GetFolder(GetMetabasePath(WebsiteId, RootDir, VDirName)))
            {
                using (DirectoryEntry web = FindOrCreateWebfile(folder, Filename))
                {
                    web.Properties["AccessSSLFlags"][0] = 0;
                    web.CommitChanges();
                }
            }
        }
        /// <summary>
        /// Returns the existing entry at Folder.Path/Filename, or adds a new IIsWebFile child that
        /// is saved only when the caller commits it. The caller owns and disposes the returned
        /// entry.
        /// </summary>
        private DirectoryEntry FindOrCreateWebfile(DirectoryEntry Folder, string Filename)
        {
            if (DirectoryEntry.Exists(Folder.Path + "/" + Filename))
                return new DirectoryEntry(Folder.Path + "/" + Filename);
            else
                return Folder.Children.Add(Filename, "IIsWebFile");
        }
        /// <summary>
        /// Returns an entry for the path, creating it and any missing parents first; the caller
        /// disposes it.
        /// </summary>
        private DirectoryEntry GetFolder(string MetabasePath)
        {
            if (DirectoryEntry.Exists(MetabasePath))
                return new DirectoryEntry(MetabasePath);
            else
                return CreateFolder(MetabasePath);
        }
        /// <summary>
        /// Creates missing metabase folders from the top down. It recurses to the parent first,
        /// then adds the last path segment as an IIsWebVirtualDir child and commits both the child
        /// and the parent. Intermediate entries are disposed at once, and only the entry for
        /// MetabasePath is returned.
        /// </summary>
        private DirectoryEntry CreateFolder(string MetabasePath)
        {
            if (!DirectoryEntry.Exists(MetabasePath))
            {
                string parentPath = GetParentFolderPath(MetabasePath);

                if (!DirectoryEntry.Exists(parentPath))
                    CreateFolder(parentPath).Dispose();

                using (DirectoryEntry parent = new DirectoryEntry(parentPath))
                {
                    string name = GetFolderName(MetabasePath);
                    using (DirectoryEntry newFolder = parent.Children.Add(name, "IIsWebVirtualDir"))
                        newFolder.CommitChanges();

                    parent.CommitChanges();
                }
            }

            return new DirectoryEntry(MetabasePath);
        }
        private string GetParentFolderPath(string MetabasePath)
        {
            return MetabasePath.Substring(0, MetabasePath.LastIndexOf('/'));
        }
        private string GetFolderName(string MetabasePath)
        {
            return MetabasePath.Substring(MetabasePath.LastIndexOf('/') + 1);
        }
        private string GetMetabasePath(string WebsiteId, bool RootDir, string VDirName)
        {
            return string.Format("IIS://localhost/{0}", GetLocalMetabasePath(WebsiteId, RootDir, VDirName));
        }
        /// <summary>
        /// Metabase path without the ADSI prefix, in the form SetAspNet40 passes to
        /// aspnet_regiis.exe.
        /// </summary>
        private string GetLocalMetabasePath(string WebsiteId, bool RootDir, string VDirName)
        {
            if (RootDir)
                return string.Format("W3SVC/{0}/Root", WebsiteId);
            else
                return string.Format("W3SVC/{0}/Root/{1}", WebsiteId, VDirName);
        }
        private string GetMetabasePath(string WebsiteId, bool RootDir, string VDirName, string Filename)
        {
            string path;
            if (RootDir)
                path = string.Format("IIS://localhost/W3SVC/{0}/Root", WebsiteId);
            else
                path = string.Format("IIS://localhost/W3SVC/{0}/Root/{1}", WebsiteId, VDirName);

            if (!string.IsNullOrEmpty(Filename) && Filename.Contains("/"))
                path = string.Format("{0}/{1}", path, Filename.Substring(0, Filename.LastIndexOf('/')));

            return path;
        }
        /// <summary>
        /// If the BelveTia pool already exists, it is updated in place with the given identity.
        /// Otherwise it is created.
        /// </summary>
        private void CreateAppPool(string UserId, string Password)
        {
            //IIS version 5 doesn't support application pools
            if (_MajorVersion < 6)
                return;

            //Windows 2003 can have IIS version 6, but be running in IIS 5 isolation mode
            using (DirectoryEntry w3svc = new DirectoryEntry(@"IIS://localhost/W3SVC"))
                if ((bool)w3svc.InvokeGet("IIs5IsolationModeEnabled"))
                    return;

            using (DirectoryEntry appPools = new DirectoryEntry(@"IIS://localhost/W3SVC/AppPools"))
            {
                //Look for an existing BelveTia app pool
                if (DirectoryEntry.Exists(@"IIS://localhost/W3SVC/AppPools/BelveTia"))
                {
                    using (DirectoryEntry appPool = new DirectoryEntry("IIS://localhost/W3SVC/AppPools/BelveTia"))
                    {
                        SetAppPoolProperties(appPool, UserId, Password);
                    }
                }
                else
                {
                    //Create a new BelveTia app pool
                    using (DirectoryEntry appPool = appPools.Invoke("Create", new object[] { "IIsApplicationPool", "BelveTia" }) as DirectoryEntry)
                    {
                        // A new pool is made through the AppPools container's ADSI Create method
                        // and is saved only when SetAppPoolProperties commits it.
                        SetAppPoolProperties(appPool, UserId, Password);
                    }
                }
            }
        }
        /// <summary>
        /// Sets the pool to start automatically, restart every 1740 minutes and run as the given
        /// account, then writes the changes through SetInfo and CommitChanges. The password is
        /// stored as given and never logged.
        /// </summary>
        private void SetAppPoolProperties(DirectoryEntry AppPool, string AppPoolIdentityUserId, string AppPoolIdentityPassword)
        {
            AppPool.InvokeSet("AppPoolAutoStart", true);
            AppPool.InvokeSet("PeriodicRestartTime", 1740); //restart every 29 hours
            AppPool.InvokeSet("AppPoolIdentityType", 3);    //3 = Configurable
            AppPool.InvokeSet("WAMUsername", AppPoolIdentityUserId);
            AppPool.InvokeSet("WAMUserPass", AppPoolIdentityPassword);
            AppPool.Invoke("SetInfo");
            AppPool.CommitChanges();
        }
    }
}
