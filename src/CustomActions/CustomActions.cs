/*
 * Windows Installer custom actions that install, repair, roll back and remove a web application
 * backed by a SQL Server database, plus dialog actions that fill and check installer properties.
 * InitializeApplication and the Validate, Test and Verify actions read and write session
 * properties directly. The other actions read the same property names from CustomActionData, which
 * Windows Installer fills only for deferred actions, so every name they read must be passed
 * through. InitializeApplication seeds the site, database, account and password properties; the
 * dialog actions revise them, and ConfigureApplication, RepairApplication and the rollback actions
 * consume them. The real work is done by SqlHelper, IisWmiHelper, GacHelper, Lsa and ScmWrapper,
 * and the only state shared between calls is the static random source used to build passwords.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using Microsoft.Deployment.WindowsInstaller;
using BelveTia.Instance.Utility;
using ConnectionState = System.Data.ConnectionState;
using File = System.IO.File;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Every entry point is a static method, so there is no per-instance state. Each action
	/// rebuilds its inputs from the session on every call, which means property names must match
	/// exactly between the actions that write them and the actions that read them.
	/// </summary>
	public class CustomActions
	{
		/// <summary>
		/// One generator serves all RandomChoice calls, so both password builders draw from the
		/// same stream for as long as the class stays loaded.
		/// </summary>
		static SecureRandom _Random = new SecureRandom();

		/// <summary>
		/// Undoes ConfigureApplication during rollback. It asks SqlHelper to remove the database,
		/// removes the IIS site and takes the assemblies back out of the GAC. The property reads,
		/// the mode check and every step sit inside one try whose catch discards all errors. A
		/// missing key or a failed step therefore skips the remaining steps but still ends in
		/// Success.
		/// </summary>
		[CustomAction]
		public static ActionResult RollbackConfigureApplication(Session session)
		{
			// If this fails we don't actually care
			try
			{
				// Retrieve properties
                string TargetDir = session.CustomActionData["INSTALLDIR"];
                // TARGETDIR is the web application folder, the one handed to the IIS removal
                // below; INSTALLDIR is read but not used on this path.
                string appTargetDir = session.CustomActionData["TARGETDIR"];
                string DbServerName = session.CustomActionData["SQL_SERVERNAME"];
                string DatabaseName = session.CustomActionData["SQL_DATABASENAME"];
                // A case-insensitive match on "Windows" selects integrated security. Any other
                // value, such as the "SqlMode" that InitializeApplication writes, means SQL
                // authentication with SQL_USERNAME and SQL_PASSWORD.
                bool DbIntegratedSecurity = string.Compare(session.CustomActionData["SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string DbUsername = session.CustomActionData["SQL_USERNAME"];
                string DbPassword = session.CustomActionData["SQL_PASSWORD"];
                string DbNetLib = session.CustomActionData["SQL_NETLIB"];
                // Only "1" counts as using an existing database; InitializeApplication writes "1"
                // or an empty string.
                bool UseExisting = string.Compare(session.CustomActionData["SQL_USE_EXISTING_DB"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteId = session.CustomActionData["WEBSITE_ID"];
                // "1" places the application at the root of the chosen site; any other value uses
                // WEBSITE_VDIRNAME as a virtual directory under it.
                bool WebsiteAtRoot = string.Compare(session.CustomActionData["WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session.CustomActionData["WEBSITE_VDIRNAME"];
                string WebsiteOverwriteVDir = session.CustomActionData["WEBSITE_OVERWRITE_VDIR"];
                string BelveTiaDomain = session.CustomActionData["BELVETIA_DOMAIN"];
                string BelveTiaUserId = session.CustomActionData["BELVETIA_USERID"];
                string BelveTiaFullUserId = session.CustomActionData["BELVETIA_FULLUSERID"];
                string BelveTiaPassword = session.CustomActionData["BELVETIA_PASSWORD"];
                bool BelveTiaIsLocalUser = string.Compare(session.CustomActionData["BELVETIA_ISLOCALUSER"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string Cabversion = session.CustomActionData[@"BELVETIA_CABVERSION"];

				// Don't run rollback action unless we are rolling back
				if (!session.GetMode(InstallRunMode.Rollback))
					return ActionResult.NotExecuted;

				// Log that we are being called
				session.Message(InstallMessage.User, new Record(new object[] { "Rollback configure application" }));

                // Rollback undoes in this order: the database, then the IIS site, then the GAC
                // entries. UseExisting and the service's full user id (DOMAIN\user, as the login was
                // granted) go along so the database step can tell what was created.
                SqlHelper.RemoveDatabase(
                    DbServerName,
                    DbNetLib, DbIntegratedSecurity, DbUsername,
                    DbPassword, DatabaseName, UseExisting, BelveTiaFullUserId);

				// Remove website from IIS
				IisWmiHelper iis = new IisWmiHelper();
				// The site is located by id, root flag and vdir name, the same triple that created
				// it; appTargetDir is passed alongside.
				iis.RemoveWebsite(WebsiteId, WebsiteAtRoot, WebsiteVDirName, appTargetDir);

				// GetGacFiles reads the same CustomActionData, so the list of assemblies comes
				// from the installer's keys and not from the disk.
				GacHelper.RemoveFilesFromGac(GetGacFiles(session.CustomActionData));
			}
			catch
			{ }

			// Reached after normal completion and after a swallowed exception alike, so a failing
			// cleanup never reports failure back to the installer.
			return ActionResult.Success;
		}

		/// <summary>
		/// Repairs an installed copy using the connection stored in TARGETDIR\DbConnection.udl, not
		/// the SQL_* values it reads. The udl must exist and must point at an application database;
		/// SqlHelper.RepairDatabase then receives the service account's full user id, and finally
		/// the assemblies go back into the GAC. Each failed check shows a message box and returns
		/// Failure, so a later step runs only when every earlier one has passed.
		/// </summary>
		[CustomAction]
		public static ActionResult RepairApplication(Session session)
		{
            // Retrieve properties
            string TargetDir = session.CustomActionData["INSTALLDIR"];
            string appTargetDir = session.CustomActionData["TARGETDIR"];
            string DbServerName = session.CustomActionData["SQL_SERVERNAME"];
            string DatabaseName = session.CustomActionData["SQL_DATABASENAME"];
            bool DbIntegratedSecurity = string.Compare(session.CustomActionData["SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
            string DbUsername = session.CustomActionData["SQL_USERNAME"];
            string DbPassword = session.CustomActionData["SQL_PASSWORD"];
            string DbNetLib = session.CustomActionData["SQL_NETLIB"];
            bool UseExisting = string.Compare(session.CustomActionData["SQL_USE_EXISTING_DB"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string WebsiteId = session.CustomActionData["WEBSITE_ID"];
            bool WebsiteAtRoot = string.Compare(session.CustomActionData["WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string WebsiteVDirName = session.CustomActionData["WEBSITE_VDIRNAME"];
            string WebsiteOverwriteVDir = session.CustomActionData["WEBSITE_OVERWRITE_VDIR"];
            string BelveTiaDomain = session.CustomActionData["BELVETIA_DOMAIN"];
            string BelveTiaUserId = session.CustomActionData["BELVETIA_USERID"];
            string BelveTiaFullUserId = session.CustomActionData["BELVETIA_FULLUSERID"];
            string BelveTiaPassword = session.CustomActionData["BELVETIA_PASSWORD"];
            bool BelveTiaIsLocalUser = string.Compare(session.CustomActionData["BELVETIA_ISLOCALUSER"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string Cabversion = session.CustomActionData[@"BELVETIA_CABVERSION"];
			

			// Log that we are being called
			session.Message(InstallMessage.User, new Record("Repairing application"));

            // For example, a TARGETDIR of C:\inetpub\wwwroot\RMT gives
            // C:\inetpub\wwwroot\RMT\DbConnection.udl.
            string udlFile = Path.Combine(appTargetDir, "DbConnection.udl");

            if (!System.IO.File.Exists(udlFile))
            {
                MsiMessageBox.Show(session, string.Format("DbConnection.udl file not found at {0}, cannot proceed with repair", appTargetDir));
                return ActionResult.Failure;
            }

            // The udl can exist and still connect to some other database, so it is checked as
            // well; repair refuses to touch a database that SqlHelper does not recognise.
            if (!SqlHelper.IsDatabaseAnBelveTiaDatabase(udlFile))
            {
                MsiMessageBox.Show(session, string.Format("DbConnection.udl does not connect to an BelveTia database, cannot proceed with repair ({0})", udlFile));
                return ActionResult.Failure;
            }
            
            string message;
            // On failure, message holds SqlHelper's reason, and it is shown to the user as it
            // stands.
            if (!SqlHelper.RepairDatabase(udlFile, BelveTiaFullUserId, out message))
            {
                MsiMessageBox.Show(session, string.Format("Could not repair database connection: {0}", message));
                return ActionResult.Failure;
            }

			// The GAC is only touched once the database repair has succeeded; any failure above
			// leaves it as it was.
			GacHelper.AddFilesToGac(GetGacFiles(session.CustomActionData));

			return ActionResult.Success;
		}

		/// <summary>
		/// The main install step. It creates a new database or attaches to the named existing one,
		/// depending on SQL_USE_EXISTING_DB, and writes DbConnection.udl into TARGETDIR. It then
		/// grants the service account its local rights and service control, registers the GAC
		/// assemblies, creates or updates the IIS site and upgrades web.config. A failed database,
		/// site or web.config step logs the reason and returns Failure at once, leaving the earlier
		/// steps in place. The results of the Lsa and ScmWrapper calls are not checked.
		/// </summary>
		[CustomAction]
		public static ActionResult ConfigureApplication(Session session)
		{
            // Retrieve properties
            string TargetDir = session.CustomActionData["INSTALLDIR"];
            string appTargetDir = session.CustomActionData["TARGETDIR"];
            string DbServerName = session.CustomActionData["SQL_SERVERNAME"];
            string DatabaseName = session.CustomActionData["SQL_DATABASENAME"];
            bool DbIntegratedSecurity = string.Compare(session.CustomActionData["SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
            string DbUsername = session.CustomActionData["SQL_USERNAME"];
            string DbPassword = session.CustomActionData["SQL_PASSWORD"];
            string DbNetLib = session.CustomActionData["SQL_NETLIB"];
            bool UseExisting = string.Compare(session.CustomActionData["SQL_USE_EXISTING_DB"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string WebsiteId = session.CustomActionData["WEBSITE_ID"];
            bool WebsiteAtRoot = string.Compare(session.CustomActionData["WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string WebsiteVDirName = session.CustomActionData["WEBSITE_VDIRNAME"];
            string WebsiteOverwriteVDir = session.CustomActionData["WEBSITE_OVERWRITE_VDIR"];
            string BelveTiaDomain = session.CustomActionData["BELVETIA_DOMAIN"];
            string BelveTiaUserId = session.CustomActionData["BELVETIA_USERID"];
            string BelveTiaFullUserId = session.CustomActionData["BELVETIA_FULLUSERID"];
            string BelveTiaPassword = session.CustomActionData["BELVETIA_PASSWORD"];
            // int.Parse throws on an empty or non-numeric value. That happens here, before any
            // step runs, and nothing in this method catches it.
            int WebsiteSessionTimeout = int.Parse(session.CustomActionData["WEBSITE_SESSIONTIMEOUT"]);
            // Expected to be "Windows" or "Forms", as InitializeApplication and WebConfigReader
            // produce.
            string WebsiteAuthenticationMode = session.CustomActionData["WEBSITE_AUTHENTICATIONMODE"];
            bool BelveTiaIsLocalUser = string.Compare(session.CustomActionData["BELVETIA_ISLOCALUSER"], "1", StringComparison.OrdinalIgnoreCase) == 0;
            string Cabversion = session.CustomActionData[@"BELVETIA_CABVERSION"];

			// Log that we are being called
			session.Message(InstallMessage.User, new Record("Configuring application"));

			// Create database connection and optionally create the database (check for fail)
            string udlFile = Path.Combine(appTargetDir, "DbConnection.udl");

            // One message variable is shared by every step, and each call that sets it overwrites
            // the previous text, so only the failing step's reason gets logged.
            string message;
            bool success;
            // Both SqlHelper calls take identical arguments, including the udl path to write; only
            // the choice between creating and reusing the database depends on the flag.
            if (!UseExisting)
            {
                success = SqlHelper.CreateDatabase(
                    TargetDir,
                    DbServerName, DbNetLib, DbIntegratedSecurity, DbUsername,
                    DbPassword, DatabaseName, BelveTiaFullUserId, udlFile, out message);
            }
            else
            {
                success = SqlHelper.UseExistingDatabase(
                    TargetDir,
                    DbServerName, DbNetLib, DbIntegratedSecurity, DbUsername,
                    DbPassword, DatabaseName, BelveTiaFullUserId, udlFile, out message);
            }
            // Unlike RepairApplication, this step writes only to the installer log and shows no
            // message box.
            if (!success)
			{
				session.Log(string.Format("Create database failed: {0}", message));
				return ActionResult.Failure;
			}
			
            // Grant login as batch job right on local server
            Lsa.AddPrivileges(BelveTiaFullUserId, "SeBatchLogonRight");             // Log on as a batch job
            Lsa.AddPrivileges(BelveTiaFullUserId, "SeIncreaseQuotaPrivilege");       // Adjust memory quota for a process
            Lsa.AddPrivileges(BelveTiaFullUserId, "SeAuditPrivilege");              // Generate security audits
            Lsa.AddPrivileges(BelveTiaFullUserId, "SeAssignPrimaryTokenPrivilege");  // Replace a process level token

            Lsa.AddPrivileges(BelveTiaFullUserId, "SeCreateGlobalPrivilege");         // Create global objects
            // Windows Vista and Server 2008 report a major version of 6, so IsWinXPOrLower returns
            // false and the impersonation right is added. On XP (5.1) that grant is skipped.
            if (!IsWinXPOrLower()) // Windows Vista / 2008 and higher
            {
                Lsa.AddPrivileges(BelveTiaFullUserId, "SeImpersonatePrivilege");      // Impersonate a client after authentication
            }

			// Grant start / stop / interrogate rights on the BelveTia Job Scheduler service
            ScmWrapper.GrantStartStopToUser(BelveTiaFullUserId, "BelveTia Job Scheduler", out message);

			// Add files to GAC
			GacHelper.AddFilesToGac(GetGacFiles(session.CustomActionData));

			// Create website and associate existing site with target folder
			IisWmiHelper iis = new IisWmiHelper();
			// A WEBSITE_OVERWRITE_VDIR of "2" updates the existing site in place. Any other value,
			// including an empty string or the "1" that the validation actions test for, creates
			// the site.
			if (string.Compare(WebsiteOverwriteVDir, "2", StringComparison.OrdinalIgnoreCase) != 0)
				success = iis.CreateWebsite(WebsiteId, WebsiteAtRoot, WebsiteVDirName, appTargetDir, BelveTiaFullUserId, BelveTiaPassword, 
					WebsiteSessionTimeout, WebsiteAuthenticationMode, out message);
			else
				success = iis.UpdateWebsite(WebsiteId, WebsiteAtRoot, WebsiteVDirName, appTargetDir, BelveTiaFullUserId, BelveTiaPassword,
					WebsiteSessionTimeout, WebsiteAuthenticationMode, out message);
			// message now holds the site helper's text; the database message from earlier has been
			// overwritten.
			if (!success)
			{
				session.Log(string.Format("Create website failed: {0}", message));
				return ActionResult.Failure;
			}

			// The version comes from this custom action assembly's own full name. The upgrader
			// receives it together with the same site location, folder, timeout and authentication
			// values the site step used.
			Version version = new System.Reflection.AssemblyName(System.Reflection.Assembly.GetExecutingAssembly().FullName).Version;
			WebConfigUpgrader upgrader = new WebConfigUpgrader();
			success = upgrader.UpgradeWebConfig(version, WebsiteId, WebsiteAtRoot, WebsiteVDirName, appTargetDir,
									WebsiteSessionTimeout, WebsiteAuthenticationMode, out message);
			if (!success)
			{
				session.Log(string.Format("Create website failed: {0}", message));
				return ActionResult.Failure;
			}

			// Success is returned only after the database, site and web.config steps have all
			// succeeded.
			return ActionResult.Success;
		}

		/// <summary>
		/// Any platform other than Win32NT counts as old. Among NT versions, a major version of 5
		/// or below (2000, XP, Server 2003) returns true, and 6 or above returns false.
		/// </summary>
		private static bool IsWinXPOrLower()
		{
			OperatingSystem os = Environment.OSVersion;
			if (os.Platform != PlatformID.Win32NT)
				return true;
			return os.Version.Major <= 5;
		}

        /// <summary>
        /// Restores the application when its removal is rolled back. It reconnects to the database
        /// as an existing one and never creates it, re-adds the GAC assemblies and recreates the
        /// IIS site from the stored settings. The property reads and the timeout parse happen
        /// inside the try, so errors there are discarded. The explicit Failure returns for the
        /// database and site steps still reach the installer.
        /// </summary>
        [CustomAction]
        public static ActionResult RollbackRemoveApplication(Session session)
        {
            // If this fails we don't actually care
            try
            {
                // Retrieve properties
                string TargetDir = session.CustomActionData["INSTALLDIR"];
                string appTargetDir = session.CustomActionData["TARGETDIR"];
                string DbServerName = session.CustomActionData["SQL_SERVERNAME"];
                string DatabaseName = session.CustomActionData["SQL_DATABASENAME"];
                bool DbIntegratedSecurity = string.Compare(session.CustomActionData["SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string DbUsername = session.CustomActionData["SQL_USERNAME"];
                string DbPassword = session.CustomActionData["SQL_PASSWORD"];
                string DbNetLib = session.CustomActionData["SQL_NETLIB"];
                bool UseExisting = string.Compare(session.CustomActionData["SQL_USE_EXISTING_DB"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteId = session.CustomActionData["WEBSITE_ID"];
                bool WebsiteAtRoot = string.Compare(session.CustomActionData["WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session.CustomActionData["WEBSITE_VDIRNAME"];
                string WebsiteOverwriteVDir = session.CustomActionData["WEBSITE_OVERWRITE_VDIR"];
                string BelveTiaDomain = session.CustomActionData["BELVETIA_DOMAIN"];
                string BelveTiaUserId = session.CustomActionData["BELVETIA_USERID"];
                string BelveTiaFullUserId = session.CustomActionData["BELVETIA_FULLUSERID"];
                string BelveTiaPassword = session.CustomActionData["BELVETIA_PASSWORD"];
                bool BelveTiaIsLocalUser = string.Compare(session.CustomActionData["BELVETIA_ISLOCALUSER"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                int WebsiteSessionTimeout = int.Parse(session.CustomActionData["WEBSITE_SESSIONTIMEOUT"]);
                string WebsiteAuthenticationMode = session.CustomActionData["WEBSITE_AUTHENTICATIONMODE"];
                string Cabversion = session.CustomActionData[@"BELVETIA_CABVERSION"];

                // Don't run rollback action unless we are rolling back
                if (!session.GetMode(InstallRunMode.Rollback))
                    return ActionResult.NotExecuted;

                // Log that we are being called
                session.Message(InstallMessage.User, new Record(new object[] { "Reconfiguring application" }));

                string message;
                // This is the same TARGETDIR\DbConnection.udl path that ConfigureApplication
                // writes, passed to SqlHelper so it can write the connection again.
                string udlFile = Path.Combine(appTargetDir, "DbConnection.udl");

                // Create database connection (check for fail)
                if (!SqlHelper.UseExistingDatabase(
                        TargetDir,
                        DbServerName, DbNetLib, DbIntegratedSecurity, DbUsername,
                        DbPassword, DatabaseName, BelveTiaFullUserId, udlFile, out message))
                {
                    session.Log(string.Format("Create database failed: {0}", message));
                    return ActionResult.Failure;
                }
                // The assemblies are re-added only when the database step succeeded, and before
                // the site is recreated.
                GacHelper.AddFilesToGac(GetGacFiles(session.CustomActionData));

                // Create website and associate existing site with target folder
                IisWmiHelper iis = new IisWmiHelper();
                // The site is always created here, never updated, whatever value
                // WEBSITE_OVERWRITE_VDIR holds.
                if (!iis.CreateWebsite(WebsiteId, WebsiteAtRoot, WebsiteVDirName, appTargetDir, BelveTiaFullUserId, BelveTiaPassword, 
                                                WebsiteSessionTimeout, WebsiteAuthenticationMode, out message))
        		{
        			session.Log("Create website failed: " + message);
        			return ActionResult.Failure;
        		}
                
            }
            catch
            { }

            // Also reached after a swallowed exception, so only the two explicit Failure returns
            // above can report failure.
            return ActionResult.Success;
        }

		/// <summary>
		/// The uninstall step. Only the site location comes from CustomActionData; the application
		/// folder, the udl path and the database connection are read back from IIS and from the udl
		/// file, so removal acts on what is installed. It revokes the service account's login from
		/// the database, removes the site and unregisters the GAC assemblies. Any exception stops
		/// the remaining steps, is logged with its stack, and the action still returns Success.
		/// </summary>
		[CustomAction]
		public static ActionResult RemoveApplication(Session session)
		{
			// If this fails we don't actually care
			try
			{
                // Retrieve properties
                string WebsiteId = session.CustomActionData["WEBSITE_ID"];
                bool WebsiteAtRoot = string.Compare(session.CustomActionData["WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session.CustomActionData["WEBSITE_VDIRNAME"];

                // Log that we are being called
                session.Log("Removing application");

                // Load target directory from iis
                string applicationTargetDir, dbConnectionUdlFile, websiteDescription, websiteUrl, netLib;
                bool dbIntegratedSecurity;
                string dbServerName, databaseName, dbUsername, dbPassword;
                IisWmiHelper iis = new IisWmiHelper();
                // LoadExistingWebsite supplies the udl path. That path is used directly, whereas
                // InitializeApplication builds its own path from the target folder.
                iis.LoadExistingWebsite(
                    WebsiteId, WebsiteAtRoot, WebsiteVDirName, out applicationTargetDir,
                    out dbConnectionUdlFile, out websiteDescription, out websiteUrl);

                // The server, network library, security mode, credentials and database name all
                // come from the udl, so the login is revoked on whatever server the installed copy
                // was using.
                AdoDbDataLink.GetConnectionDetails(dbConnectionUdlFile, out dbServerName, out netLib, out dbIntegratedSecurity, out dbUsername,
                                        out dbPassword, out databaseName );

                // Determine domain and userid
                string belveTiaDomain, belveTiaIsLocalUser, belveTiaFullUserId, belveTiaUserId;
                // The account name is not stored in anything that is read here, so it is derived
                // again by the same rules used at install time, from the udl's server name and
                // security mode.
                DetermineBelveTiaUserId(session, dbServerName, dbIntegratedSecurity, out belveTiaDomain, out belveTiaIsLocalUser, out belveTiaUserId, out belveTiaFullUserId);
                session.Log("BelveTiaDomain: {0}", belveTiaDomain);
                session.Log("BelveTiaIsLocalUser: {0}", belveTiaIsLocalUser);
                session.Log("BelveTiaUserId: {0}", belveTiaUserId);
                session.Log("BelveTiaFullUserId: {0}", belveTiaFullUserId);

                // Remove database connection
                SqlHelper.RevokeLoginFromDatabase(dbServerName, netLib, dbIntegratedSecurity, dbUsername, dbPassword, databaseName, belveTiaFullUserId);
                
                // Remove website from IIS
                iis.RemoveWebsite(WebsiteId, WebsiteAtRoot, WebsiteVDirName, applicationTargetDir);

				// Remove files from GAC
				GacHelper.RemoveFilesFromGac(GetGacFiles(session.CustomActionData));
			}
			catch (Exception ex)
			{
                // The log entry includes the stack trace. Returning Success afterwards lets the
                // uninstall carry on even when cleanup was only partial.
                session.Log("Unexpected exception: " + FormatUnexpectedError(ex));
				// Don't bother with any rollback when we are being fully removed, doesn't matter if we didn't clean up everything
			}

            return ActionResult.Success;
		}

        /// <summary>
        /// Immediate action that seeds the installer properties once per session.
        /// APPLICATION_INITIALIZED guards the body and is set to "1" at the end, so later calls
        /// return Success without changing anything. It fills both website combo boxes, then either
        /// takes defaults for a fresh install or reads the current site, udl and scheduled jobs
        /// when a previous version is detected. After that it derives the account domain, generates
        /// a password and stores every value. Any exception is logged and returns Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult InitializeApplication(Session session)
        {
            try
            {
                string WebsiteId = session[@"WEBSITE_ID"];
                bool WebsiteAtRoot = string.Compare(session[@"WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session[@"WEBSITE_VDIRNAME"];
                // A previous install is assumed when either version property is non-empty. This
                // flag decides between the defaults branch and the load-existing branch below.
                bool WebsiteApplicationExisted = !string.IsNullOrEmpty(session[@"PREVIOUSVERSIONINSTALLED"]) || !string.IsNullOrEmpty(session[@"WISEVERSIONINSTALLED"]);
                // These fallbacks survive on a fresh install when WebConfigReader finds no
                // web.config in the target folder.
                int WebsiteSessionTimeout = 20;
                string WebsiteAuthenticationMode = "Forms";

                session.Log("InitializeApplication");

                string applicationTargetDir, dbConnectionUdlFile, websiteDescription, websiteUrl;
                string dbServerName, netLib, databaseName;
                bool dbIntegratedSecurity;
                string dbUsername, dbPassword;
                bool useExistingDatabase;
                string belveTiaScheduledJobs;
                IisWmiHelper iis = new IisWmiHelper();

                string defaultWebsiteId = string.Empty;
                // Empty means this action has not yet completed in this session, because the flag
                // is written only after all the stores below.
                if (string.IsNullOrEmpty(session[@"APPLICATION_INITIALIZED"]))
                {
                    session.Log("InitializeApplication loading website dropdown");

                    // Fill the drop down list of existing websites
                    var websites = iis.GetWebsites(out defaultWebsiteId);
                    // defaultWebsiteId comes out of GetWebsites and is used below only on a fresh
                    // install.
                    foreach (var website in websites)
                    {
                        // Each site goes into both combo properties, so the first dialog and the
                        // change dialog list the same rows. The property names themselves are read
                        // from WEBSITE_COMBO and WEBSITE_COMBO_Changed.
                        AddToComboBox(session, session["WEBSITE_COMBO"], website.EntryOrder, website.Id, website.Description);
                        AddToComboBox(session, session["WEBSITE_COMBO_Changed"], website.EntryOrder, website.Id, website.Description);
                    }

                    // Fresh install: none of the incoming WEBSITE_* values are used, because they
                    // are replaced on the lines that follow.
                    if (!WebsiteApplicationExisted)
                    {
                        session.Log("InitializeApplication setting up default configuration");

                        // A fresh install targets the default website under the "RMT" folder
                        // rather than the site root.
                        WebsiteId = defaultWebsiteId;
                        WebsiteAtRoot = false;
                        WebsiteVDirName = @"RMT";

                        // We want to load default website information
                        iis.LoadDefaultWebsite(
                            WebsiteId, WebsiteAtRoot, WebsiteVDirName, out applicationTargetDir,
                            out websiteDescription, out websiteUrl);

                        // The return value is ignored. Without a web.config, WebsiteSessionTimeout
                        // stays at 20 and WebsiteAuthenticationMode stays at "Forms".
                        WebConfigReader(applicationTargetDir, ref WebsiteSessionTimeout, ref WebsiteAuthenticationMode);
                        
                        // Load default AdoDbDataLink entries
                        dbServerName = "(local)";
                        databaseName = @"RMT";
                        // SQL authentication is the default. With it, GetDomainForUserId below
                        // treats the server as this machine, so the account is local unless this
                        // machine is a domain controller.
                        dbIntegratedSecurity = false;
                        dbUsername = string.Empty;
                        dbPassword = string.Empty;
                        netLib = @"Default";
                        
                        // A fresh install creates its database, so ConfigureApplication will take
                        // the CreateDatabase path.
                        useExistingDatabase = false;

                        // No scheduled jobs exist before a first install, so this property is
                        // stored empty.
                        belveTiaScheduledJobs = string.Empty;
   
                    }
                    else
                    {
                        // Existing install: the site, the udl and the registry supply every value,
                        // in place of the defaults above.
                        session.Log("InitializeApplication loading existing configuration");

                        // Load target directory from website
                        iis.LoadExistingWebsite(
                            WebsiteId, WebsiteAtRoot, WebsiteVDirName, out applicationTargetDir,
                            out dbConnectionUdlFile, out websiteDescription, out websiteUrl);

                        // This line logs paths and the site name only; no credentials are written.
                        session.Log("TargetDir: " + applicationTargetDir + ", DbConnectionUdl: " + dbConnectionUdlFile + ", WebsiteDescription: " + websiteDescription + ", WebsiteUrl: " + websiteUrl);

                        // Load AdoDbDataLink entries from existing Udl file
                        AdoDbDataLink.GetConnectionDetails(Path.Combine(applicationTargetDir, "DbConnection.udl"), out dbServerName, out netLib, out dbIntegratedSecurity, out dbUsername,
                                                out dbPassword, out databaseName );
                        // The password is masked in the log; every other connection value is
                        // written as it stands.
                        session.Log("DbServerName: " + dbServerName + ", NetLib: " + netLib + ", DbIntegratedSecurity: " + dbIntegratedSecurity + ", DbUsername: " + dbUsername + ", DbPassword: ********, DatabaseName: " + databaseName);

                        // An existing install keeps its database, so ConfigureApplication will
                        // take the UseExistingDatabase path.
                        useExistingDatabase = true;

                        WebsiteSessionTimeout = 20;
                        WebsiteAuthenticationMode = "Forms";
                        // IsInstance3 decides only the first argument passed to
                        // GetWebsiteSessionTimeOutAndAuthenticationMode, which then overwrites the
                        // 20 and "Forms" set just above.
                        if (Instance.Utility.InstanceHelper.IsInstance3(applicationTargetDir))
                            iis.GetWebsiteSessionTimeOutAndAuthenticationMode(
                                true, applicationTargetDir, WebsiteId, WebsiteAtRoot, WebsiteVDirName, ref WebsiteSessionTimeout, ref WebsiteAuthenticationMode);
                        else
                            iis.GetWebsiteSessionTimeOutAndAuthenticationMode(
                                false, applicationTargetDir, WebsiteId, WebsiteAtRoot, WebsiteVDirName, ref WebsiteSessionTimeout, ref WebsiteAuthenticationMode);

                        // This key is opened under HKEY_LOCAL_MACHINE; each subkey beneath it is
                        // one job, and its Command value holds the udl path.
                        string scheduledJobsKeyName = @"SOFTWARE\belveTia Ltd.\belveTia\Scheduled Jobs";
                        using (Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(scheduledJobsKeyName))
                        {
                            List<string> udlFiles = new List<string>();

                            // When the key is missing the list stays empty, and the result becomes
                            // "{ UdlFiles: [  ] }".
                            if (registryKey != null)
                            {
                                string[] FriendlyNames = registryKey.GetSubKeyNames();
                                foreach (string friendlyName in FriendlyNames)
                                {
                                    using (Microsoft.Win32.RegistryKey subKey = registryKey.OpenSubKey(friendlyName))
                                    {
                                        string command = (string)subKey.GetValue("Command") ;
                                        // Takes everything after " File name=". For example, a
                                        // Command ending in " File name=C:\Jobs\a.udl" gives
                                        // C:\Jobs\a.udl.
                                        string udlFile = command.Substring(command.IndexOf(" File name=", StringComparison.OrdinalIgnoreCase) + " File name=".Length);

                                        // only add this file if it has not been added before
                                        if (!udlFiles.Contains(udlFile))
                                            udlFiles.Add(udlFile);
                                    }
                                }
                            }

                            // Builds a list of quoted, escaped paths separated by commas. With one
                            // file, C:\Jobs\a.udl, the result is { UdlFiles: [ "C:\\Jobs\\a.udl" ]
                            // }.
                            StringBuilder sb = new StringBuilder();
                            sb.Append("{ UdlFiles: [ ");
                            bool first = true;
                            foreach ( string udlFile in udlFiles )
                                {
                                    if ( ! first )
                                        sb.Append(",");
                                    sb.Append(JsonEscape(udlFile));
                                    first = false;
                                }
                            sb.Append(" ] }");
                            belveTiaScheduledJobs = sb.ToString();
                        }
                    }

                    // Default BelveTia userid and domain
                    string defaultBelveTiaUserId = "IUSR_BelveTia";
                    string belveTiaDomain, belveTiaIsLocalUser;
                    // Applies the same domain rules as DetermineBelveTiaUserId, but the user id
                    // here stays at the fixed default.
                    GetDomainForUserId(session, dbServerName, dbIntegratedSecurity, out belveTiaDomain, out belveTiaIsLocalUser);
                    
                    // Default password, forcing one of each type of permitted character
                    string defaultBelveTiaPassword =
                        RandomChoice("$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZ") +
                        RandomChoice("abcedfghijklmnopqrstuvwxyz") +
                        RandomChoice("01234567890") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("$%");

                    // Store values
                    session[@"TARGETDIR"] = applicationTargetDir;
                    // Both branches have assigned every value stored here by this point, so each
                    // property is overwritten, even with an empty string.
                    session[@"WEBSITE_DESCRIPTION"] = websiteDescription;
                    session[@"WEBSITE_URL"] = websiteUrl;
                    session[@"WEBSITE_ID"] = WebsiteId;
                    // Stored as text because installer properties are strings;
                    // ConfigureApplication parses it back with int.Parse.
                    session[@"WEBSITE_SESSIONTIMEOUT"] = WebsiteSessionTimeout.ToString();
                    session[@"WEBSITE_AUTHENTICATIONMODE"] = WebsiteAuthenticationMode;
                    session[@"SQL_SERVERNAME"] = dbServerName;
                    session[@"SQL_DATABASENAME"] = databaseName;
                    // "Windows" or "SqlMode"; the other actions test only for a case-insensitive
                    // "Windows".
                    session[@"SQL_SECURITYMODE"] = dbIntegratedSecurity ? @"Windows" : @"SqlMode";
                    session[@"SQL_USERNAME"] = dbUsername;
                    session[@"SQL_PASSWORD"] = dbPassword;
                    session[@"SQL_NETLIB"] = netLib;
                    // "1" or empty, matching the "1" test every reader applies.
                    session[@"SQL_USE_EXISTING_DB"] = useExistingDatabase ? @"1" : string.Empty;
                    session[@"BELVETIA_DOMAIN"] = belveTiaDomain;
                    session[@"BELVETIA_USERID"] = defaultBelveTiaUserId;
                    // For example, domain WEB01 gives WEB01\IUSR_BelveTia.
                    session[@"BELVETIA_FULLUSERID"] = belveTiaDomain + @"\" + defaultBelveTiaUserId;
                    session[@"BELVETIA_PASSWORD"] = defaultBelveTiaPassword;
                    session[@"BELVETIA_ISLOCALUSER"] = belveTiaIsLocalUser;
                    session[@"BELVETIA_SCHEDULEDJOBS"] = belveTiaScheduledJobs;
                    // Written last, so an exception anywhere above leaves the flag empty and the
                    // next call runs the whole body again.
                    session[@"APPLICATION_INITIALIZED"] = "1";

                    // The SQL password is masked here, and the generated account password is
                    // masked in the second log call.
                    session.Log("TARGETDIR: {0}\r\nWEBSITE_DESCRIPTION: {1}\r\nWEBSITE_URL: {2}\r\nWEBSITE_ID: {3}" +
                        "\r\nSQL_SERVERNAME: {4}\r\nSQL_DATABASENAME: {5}\r\nSQL_SECURITYMODE: {6}\r\nSQL_USERNAME: {7}\r\nSQL_PASSWORD: {8}\r\nSQL_NETLIB: {9}\r\nSQL_USE_EXISTING_DB: {10}\r\n",
                            applicationTargetDir, websiteDescription, websiteUrl, WebsiteId,
                            dbServerName, databaseName, dbIntegratedSecurity, dbUsername, "********", netLib, useExistingDatabase
                            );
                    session.Log("BELVETIA_DOMAIN: {0}\r\nBELVETIA_USERID: {1}\r\nBELVETIA_FULLUSERID: {2}\r\nBELVETIA_PASSWORD: {3}\r\nBELVETIA_ISLOCALUSER: {4}\r\n",
                            belveTiaDomain, defaultBelveTiaUserId, belveTiaDomain + @"\" + defaultBelveTiaUserId, "********", belveTiaIsLocalUser);
                }
            }
            catch (Exception ex)
            {
                session.Log("Unexpected error: " + FormatUnexpectedError(ex));
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        static string JsonEscape(string text)
        {
            if ( string.IsNullOrEmpty(text) )
                return "\"\"";
            char[] charArray = text.ToCharArray();
            StringBuilder sb = new StringBuilder();
            sb.Append("\"");
            foreach (char ch in charArray)
            {
                switch (ch)
                {
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '"':
                        sb.AppendFormat("\\{0}", ch.ToString());
                        break;
                    case '/':
                        sb.AppendFormat("\\{0}", ch.ToString());
                        break;
                    case '\\':
                        sb.AppendFormat("\\{0}", ch.ToString());
                        break;
                    default:
                        if (ch > 31)
                        {
                            sb.Append(ch.ToString());
                        } else
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)ch);
                        }
                        break;
                }
            }
            sb.Append("\"");
            return sb.ToString();
        }

        /// <summary>
        /// Reads the authentication mode and session timeout from the web.config in TargetDir by
        /// mapping that folder as the virtual root "/" and opening it as a web configuration. It
        /// returns true and overwrites both ref values only when the file exists; otherwise it
        /// returns false and leaves them unchanged.
        /// </summary>
        static bool WebConfigReader(string TargetDir, ref int SessionTimeout, ref string AuthenticationMode)
        {
            VirtualDirectoryMapping mapping = new VirtualDirectoryMapping(TargetDir, true);
            WebConfigurationFileMap fileMap = new WebConfigurationFileMap();
            fileMap.VirtualDirectories.Add("/", mapping);

            // Opening the configuration works without IIS, because the mapping points straight at
            // the folder on disk.
            Configuration webConfig = WebConfigurationManager.OpenMappedWebConfiguration(fileMap, "/");

            if (webConfig.HasFile) // Should evaluate to true if web.config exists in the app dir
            {
                AuthenticationSection auth = (AuthenticationSection)webConfig.GetSection("system.web/authentication");


                // Only Windows mode maps to "Windows"; every other mode, including None, becomes
                // "Forms".
                if (auth.Mode == System.Web.Configuration.AuthenticationMode.Windows)
                    AuthenticationMode = "Windows";
                else
                    AuthenticationMode = "Forms";

                SessionStateSection session = (SessionStateSection)webConfig.GetSection("system.web/sessionState");
                        
                // TotalMinutes is truncated by the cast. For example, a timeout of 90 seconds
                // gives 1, and one of 30 seconds gives 0.
                SessionTimeout = (int) session.Timeout.TotalMinutes;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Dialog action that checks the chosen site and virtual directory. It reports through
        /// WEBSITE_VDIRNAME_VALID ("1" or "0") and WEBSITE_ERROR; only a valid choice also sets
        /// TARGETDIR and WEBSITE_URL. An invalid choice still returns Success, and only an
        /// exception shows a message box and returns Failure.
        /// </summary>
        [CustomAction]
		public static ActionResult ValidateVirtualDirectory(Session session)
		{
			try
			{
				session.Message(InstallMessage.User, new Record(new object[] { "Validating virtual directory name" }));

                string WebsiteId = session[@"WEBSITE_ID"];
                bool WebsiteAtRoot = string.Compare(session[@"WEBSITE_INSTALL_AT_ROOT"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session[@"WEBSITE_VDIRNAME"];
                // Here "1" allows overwriting an existing directory. ConfigureApplication
                // separately treats "2" as its update path.
                bool WebsiteOverwriteVDir = string.Compare(session[@"WEBSITE_OVERWRITE_VDIR"], "1", StringComparison.OrdinalIgnoreCase) == 0;

                string error;
				IisWmiHelper iis = new IisWmiHelper();
                if (!iis.ValidateVDir(WebsiteId, WebsiteAtRoot, WebsiteVDirName, WebsiteOverwriteVDir, out error))
				{
                    session[@"WEBSITE_VDIRNAME_VALID"] = @"0";
                    session[@"WEBSITE_ERROR"] = error;
				}
				else
				{
                    session[@"WEBSITE_VDIRNAME_VALID"] = @"1";
                    session[@"WEBSITE_ERROR"] = string.Empty;
                    // TARGETDIR is recomputed from the site and directory on every valid check, so
                    // any folder set earlier is replaced.
                    session[@"TARGETDIR"] = iis.GetDefaultTargetDir(WebsiteId, WebsiteAtRoot, WebsiteVDirName, WebsiteOverwriteVDir);
                    session[@"WEBSITE_URL"] = iis.GetWebsiteBaseUrl(WebsiteId, WebsiteAtRoot, WebsiteVDirName);
				}

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
				return ActionResult.Failure;
			}
		}

        /// <summary>
        /// Same logic as ValidateVirtualDirectory, but it reads the _Changed properties. It writes
        /// the same unsuffixed result properties, TARGETDIR and WEBSITE_URL, so both dialogs share
        /// one set of outputs.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateChangedVirtualDirectory(Session session)
        {
            try
            {
                session.Message(InstallMessage.User, new Record(new object[] { "Validating changed virtual directory name" }));

                string WebsiteId = session[@"WEBSITE_ID_Changed"];
                bool WebsiteAtRoot = string.Compare(session[@"WEBSITE_INSTALL_AT_ROOT_Changed"], "1", StringComparison.OrdinalIgnoreCase) == 0;
                string WebsiteVDirName = session[@"WEBSITE_VDIRNAME_Changed"];
                bool WebsiteOverwriteVDir = string.Compare(session[@"WEBSITE_OVERWRITE_VDIR_Changed"], "1", StringComparison.OrdinalIgnoreCase) == 0;

                string error;
                IisWmiHelper iis = new IisWmiHelper();
                if (!iis.ValidateVDir(WebsiteId, WebsiteAtRoot, WebsiteVDirName, WebsiteOverwriteVDir, out error))
                {
                    session[@"WEBSITE_VDIRNAME_VALID"] = @"0";
                    session[@"WEBSITE_ERROR"] = error;
                } else
                {
                    session[@"WEBSITE_VDIRNAME_VALID"] = @"1";
                    session[@"WEBSITE_ERROR"] = string.Empty;
                    session[@"TARGETDIR"] = iis.GetDefaultTargetDir(WebsiteId, WebsiteAtRoot, WebsiteVDirName, WebsiteOverwriteVDir);
                    session[@"WEBSITE_URL"] = iis.GetWebsiteBaseUrl(WebsiteId, WebsiteAtRoot, WebsiteVDirName);
                }

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
                return ActionResult.Failure;
            }
        }

		/// <summary>
		/// Dialog action that checks only that the server and credentials work. The database may or
		/// may not exist, because DoTestDatabaseConnection passes DontCare.
		/// </summary>
		[CustomAction]
		public static ActionResult TestConnection(Session session)
		{
			try
			{
                session.Message(InstallMessage.User, new Record(new object[] { "Testing database connection" }));

                string targetDir = session["INSTALLDIR"];
                string dbServerName = session["SQL_SERVERNAME"];
                string dbDatabaseName = session["SQL_DATABASENAME"];
                bool dbIntegratedSecurity = string.Compare(session[@"SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string dbUsername = session["SQL_USERNAME"];
                string dbPassword = session["SQL_PASSWORD"];
                string netLib = session["SQL_NETLIB"];

                DoTestDatabaseConnection(session, dbServerName, dbDatabaseName, dbIntegratedSecurity, dbUsername, dbPassword, netLib);

                return ActionResult.Success;
			}
			catch (Exception ex)
			{
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
				return ActionResult.Failure;
			}
		}

        /// <summary>
        /// Same as TestConnection, but it reads the _Changed SQL properties; its results land in
        /// the same SQLCONNECTION and SQL_ERROR properties.
        /// </summary>
        [CustomAction]
        public static ActionResult TestChangedConnection(Session session)
        {
            try
            {
                session.Message(InstallMessage.User, new Record(new object[] { "Testing changed database connection" }));

                string targetDir = session["INSTALLDIR"];
                string dbServerName = session["SQL_SERVERNAME_Changed"];
                string dbDatabaseName = session["SQL_DATABASENAME_Changed"];
                bool dbIntegratedSecurity = string.Compare(session[@"SQL_SECURITYMODE_Changed"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string dbUsername = session["SQL_USERNAME_Changed"];
                string dbPassword = session["SQL_PASSWORD_Changed"];
                string netLib = session["SQL_NETLIB_Changed"];

                DoTestDatabaseConnection(session, dbServerName, dbDatabaseName, dbIntegratedSecurity, dbUsername, dbPassword, netLib);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
                return ActionResult.Failure;
            }
        }
        
        /// <summary>
        /// Runs SqlHelper's validation without any existence requirement. It sets SQLCONNECTION to
        /// "1" with SQL_ERROR holding the message when validation fails, and to "0" with an empty
        /// SQL_ERROR when it passes.
        /// </summary>
        private static void DoTestDatabaseConnection(Session session, string DbServerName, string DatabaseName, bool DbIntegratedSecurity, string DbUsername, string DbPassword, string NetLib)
        {
            string Message;

            // Catch errors when we test database connection.
            if (!SqlHelper.ValidateDatabaseConfiguration(SqlHelper.DatabaseExistance.DontCare,
                DbServerName, NetLib, DbIntegratedSecurity, DbUsername, DbPassword, DatabaseName, out Message))
            {
                session["SQLCONNECTION"] = "1";
                session["SQL_ERROR"] = Message;
            }
            else
            {
                session["SQLCONNECTION"] = "0";
                session["SQL_ERROR"] = string.Empty;
            }
        }

        /// <summary>
        /// Stricter than TestConnection: SQL_USE_EXISTING_DB decides whether the database must
        /// already exist or must be absent. A passing check also refreshes the account and password
        /// properties.
        /// </summary>
        [CustomAction]
		public static ActionResult VerifyConnection(Session session)
		{
			try
			{
                session.Message(InstallMessage.User, new Record(new object[] { "Verifying database connection" }));

                string targetDir = session["INSTALLDIR"];
                string dbServerName = session["SQL_SERVERNAME"];
                string dbDatabaseName = session["SQL_DATABASENAME"];
                bool dbIntegratedSecurity = string.Compare(session[@"SQL_SECURITYMODE"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string dbUsername = session["SQL_USERNAME"];
                string dbPassword = session["SQL_PASSWORD"];
                string netLib = session["SQL_NETLIB"];
                bool useExisting = string.Compare(session[@"SQL_USE_EXISTING_DB"], "1", StringComparison.OrdinalIgnoreCase) == 0;

                DoVerifyDatabaseConnection(session, dbServerName, dbDatabaseName, dbIntegratedSecurity, dbUsername, dbPassword, netLib, useExisting);

				return ActionResult.Success;
			}
			catch (Exception ex)
			{
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
				return ActionResult.Failure;
			}
		}

        /// <summary>
        /// The _Changed variant of VerifyConnection, reading SQL_USE_EXISTING_DB_Changed as well;
        /// it writes the same unsuffixed result properties.
        /// </summary>
        [CustomAction]
        public static ActionResult VerifyChangedConnection(Session session)
        {
            try
            {
                session.Message(InstallMessage.User, new Record(new object[] { "Verifying changed database connection" }));

                string targetDir = session["INSTALLDIR"];
                string dbServerName = session["SQL_SERVERNAME_Changed"];
                string dbDatabaseName = session["SQL_DATABASENAME_Changed"];
                bool dbIntegratedSecurity = string.Compare(session[@"SQL_SECURITYMODE_Changed"], "Windows", StringComparison.OrdinalIgnoreCase) == 0;
                string dbUsername = session["SQL_USERNAME_Changed"];
                string dbPassword = session["SQL_PASSWORD_Changed"];
                string netLib = session["SQL_NETLIB_Changed"];
                bool useExisting = string.Compare(session[@"SQL_USE_EXISTING_DB_Changed"], "1", StringComparison.OrdinalIgnoreCase) == 0;
	           
                DoVerifyDatabaseConnection(session, dbServerName, dbDatabaseName, dbIntegratedSecurity, dbUsername, dbPassword, netLib, useExisting);

                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(FormatUnexpectedError(ex));
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// The existence rule comes from UseExisting. For example, asking to create a database that
        /// is already on the server fails MustNotExist. A failure sets SQLCONNECTION to "1" with
        /// the message. A pass recomputes the account from this server and security mode, generates
        /// a new password and sets SQLCONNECTION to "0".
        /// </summary>
        private static void DoVerifyDatabaseConnection(Session session, string DbServerName, string DatabaseName,
                                                        bool DbIntegratedSecurity, string DbUsername, string DbPassword, 
                                                        string NetLib, bool UseExisting)
        {
            string Domain;
            string IsLocalUser;
            string UserId;
            string FullUserId;
            string Message;

            // Verify that we can create or use a database with specified connection to database server
            if ( ! SqlHelper.ValidateDatabaseConfiguration(UseExisting ? SqlHelper.DatabaseExistance.MustExist : SqlHelper.DatabaseExistance.MustNotExist,
                DbServerName, NetLib, DbIntegratedSecurity, DbUsername, DbPassword, DatabaseName, out Message) )
            {
                session["SQLCONNECTION"] = "1";
                session["SQL_ERROR"] = Message;
            }
            else
            {
                // Update BelveTia domain and userid, as required
                DetermineBelveTiaUserId(session, DbServerName, DbIntegratedSecurity /* WindowsIntegratedSecurity */, out Domain, out IsLocalUser, out UserId, out FullUserId);
                // These four properties replace the ones InitializeApplication stored, because the
                // domain depends on the server that was just verified.
                session["BELVETIA_DOMAIN"] = Domain;
                session["BELVETIA_USERID"] = UserId;
                session["BELVETIA_FULLUSERID"] = FullUserId;
                session["BELVETIA_ISLOCALUSER"] = IsLocalUser;

                // Update password
                string Password =
                        RandomChoice("$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZ") +
                        RandomChoice("abcedfghijklmnopqrstuvwxyz") +
                        RandomChoice("01234567890") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("ABCDEFGHIJKLMNOPQRSTUVWXYZabcedfghijklmnopqrstuvwxyz01234567890$%") +
                        RandomChoice("$%");
                // Each successful verify replaces the password, so the value that
                // ConfigureApplication passes to IIS is the one from the latest verify.
                session["BELVETIA_PASSWORD"] = Password;

                session["SQLCONNECTION"] = "0";
                session["SQL_ERROR"] = string.Empty;
            }
        }

		/// <summary>
		/// The user id is always IUSR_BelveTia, and the domain comes from GetDomainForUserId. For
		/// example, the domain WEB01 gives the full id WEB01\IUSR_BelveTia.
		/// </summary>
		private static void DetermineBelveTiaUserId(Session session, string DbServerName, bool DbIntegratedSecurity, out string Domain, out string IsLocalUser, out string UserId, out string FullUserId)
		{
            UserId = "IUSR_BelveTia";
            GetDomainForUserId(session, DbServerName, DbIntegratedSecurity, out Domain, out IsLocalUser);
            FullUserId = Domain + @"\" + UserId;
		}

        /// <summary>
        /// Picks the character at index _Random.Next(0, FromCharacters.Length - 1) and returns it
        /// as a one-character string. The password builders call it once per position, each call
        /// with the character set for that position.
        /// </summary>
        private static string RandomChoice(string FromCharacters)
        {
            int i = _Random.Next(0, FromCharacters.Length - 1);
            return FromCharacters.Substring(i, 1);
        }

		/// <summary>
		/// Chooses the domain part of the service account and whether it is a local user. The
		/// server name loses any instance suffix and becomes this machine's name when it is an
		/// alias or when SQL authentication is used. The first Win32_ComputerSystem instance then
		/// decides the outcome, because every branch returns. IsLocalUser stays "1" except on the
		/// remote-server path.
		/// </summary>
		internal static void GetDomainForUserId(Session session, string DbServerName, bool UseWindowsIntegrated, out string DomainName, out string IsLocalUser)
		{
            session.Log(@"DbServerName: {0}, UseWindowsIntegrated: {1}", DbServerName, UseWindowsIntegrated);
			IsLocalUser = "1";

            // For example, SQL01\INST becomes SQL01, so a named instance is judged by its host.
            if (DbServerName.Contains(@"\"))
            {
                DbServerName = DbServerName.Substring(0, DbServerName.IndexOf(@"\"));
                session.Log(@"Server name contains a back slash, removed: {0}", DbServerName);
            }

			// If the user is not using Windows Integrated database security then treat this server as a localhost (which may bad luck in SQL Cluster configurations)
			if ((string.Compare(DbServerName, "(local)", StringComparison.OrdinalIgnoreCase) == 0) ||
				(string.Compare(DbServerName, ".", StringComparison.OrdinalIgnoreCase) == 0) ||
				(!UseWindowsIntegrated))
			{
				// After this step the name equals Environment.MachineName, so the machine-name
				// test below always matches. Such cases reach the remote path only if DomainRole
				// is 4 or 5, and in that case they take the domain controller path first.
				DbServerName = Environment.MachineName;
                session.Log(@"Server name an alais, switched to {0}", DbServerName);
			}
			ManagementClass wmi = new ManagementClass("Win32_ComputerSystem");
			// GetInstances is queried again for the loop. Any branch inside returns on the first
			// instance, so only that one is ever examined.
			if (wmi.GetInstances().Count != 0)
			{
				foreach (ManagementObject wmiObject in wmi.GetInstances())
				{
	                // DomainRole is the WMI role number, read as text. A 4 or 5 takes the current
	                // user's domain name.
	                if (string.Compare(wmiObject["DomainRole"].ToString(), "5", StringComparison.OrdinalIgnoreCase) == 0 ||
	                string.Compare(wmiObject["DomainRole"].ToString(), "4", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// Database on a primary domain controller, always user local domain name unless windows integrated
	                    DomainName = Environment.UserDomainName;
	                    session.Log(@"Server has a domain role of 4 or 5, domain name: {0}", DomainName);
						return;
					}
	                else if (string.Compare(wmiObject["DomainRole"].ToString(), "2", StringComparison.OrdinalIgnoreCase) == 0 ||
	                    string.Compare(wmiObject["DomainRole"].ToString(), "0", StringComparison.OrdinalIgnoreCase) == 0 ||
						string.Compare(Environment.MachineName, DbServerName, StringComparison.OrdinalIgnoreCase) == 0)
					{
	                    session.Log("Server has a domain role of 0 or 2, or server name matched environment.machinename");
						// Workstation or member server, userid is machine name (this server)
	                    DomainName = Environment.MachineName;
						return;
					}
					else
					{
						// New user on the network
	                    session.Log("Server is remote(?)");
						// A dotted name keeps only its first label. For example, CORP.INTERNAL
						// gives CORP, and a name without dots is kept whole.
						if (!Environment.UserDomainName.Contains("."))
						{
	                        DomainName = Environment.UserDomainName;
	                        session.Log("Domain name set to environment.UserDomainName: {0}", DomainName);
						}
						else
						{
							DomainName = Environment.UserDomainName.Split('.')[0];
	                        session.Log("Domain name set to first part of environment.UserDomainName: {0}", DomainName);
						}
						// This is the only path that sets IsLocalUser to "0", marking the account
						// as a domain account on another server.
						IsLocalUser = "0";
						return;
					}
				}
			}

			// If the computer system wasn't found, default to local domain name and hope for the best
			DomainName = Environment.MachineName;
            // This line is reached only when WMI returns no Win32_ComputerSystem instance, and
            // IsLocalUser stays "1".
            session.Log(@"no Win32_ComputerSystem entry found, domainname set to: {0}", DomainName);
		}

		/// <summary>
		/// Collects the value of each CustomActionData key that FileRegex matches, in the order the
		/// keys are enumerated. The values become the paths that GacHelper adds to or removes from
		/// the GAC. An empty result is passed on as an empty list.
		/// </summary>
		private static List<string> GetGacFiles(CustomActionData CustomActionData)
		{
			List<string> gacFiles = new List<string>();
			Regex FileRegex = new Regex(@"f[0-9]*");
			foreach (string key in CustomActionData.Keys)
			{
				if (FileRegex.IsMatch(key))
				{
					gacFiles.Add(CustomActionData[key]);
				}
			}
			return gacFiles;
		}

		/// <summary>
		/// Builds the text that is both logged and shown in message boxes. It carries the exception
		/// message and stack trace but not any inner exception.
		/// </summary>
		private static string FormatUnexpectedError(Exception e)
		{
			return string.Format("An unexpected error was encountered. Please contact your support representative and include the following details:\r\nMessage: {0}\r\nStack: {1}", e.Message, e.StackTrace);
		}

        /// <summary>
        /// Adds a temporary row to the installer's ComboBox table, so the entry lasts only for this
        /// session and is never written to the package. Single quotes are doubled to keep each
        /// value a valid string literal; for example, a site named Bob's Site is stored as 'Bob''s
        /// Site'.
        /// </summary>
        private static void AddToComboBox(Session session, string ComboName, int EntryOrder, string WebsiteId, string WebsiteName)
        {
            session.Database.Execute(@"INSERT INTO ComboBox (Property, `Order`, Value, Text) VALUES ('{0}', {1}, '{2}', '{3}') TEMPORARY ",
                                    ComboName.Replace(@"'", @"''"), EntryOrder, WebsiteId.Replace(@"'", @"''"), WebsiteName.Replace(@"'", @"''"));
        }

        /// <summary>
        /// Changes the display text of the row whose property and value match, with single quotes
        /// doubled in the same way as AddToComboBox.
        /// </summary>
        private static void UpdateComboBox(Session session, string ComboName, int EntryOrder, string WebsiteId, string WebsiteName)
        {
            session.Database.Execute(@"UPDATE ComboBox SET Text = '{2}' WHERE Property = '{0}' AND Value = '{1}' ",
                                    ComboName.Replace(@"'", @"''"), WebsiteId.Replace(@"'", @"''"), WebsiteName.Replace(@"'", @"''"));
        }

	}
}
