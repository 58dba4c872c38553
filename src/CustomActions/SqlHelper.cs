using System;
using System.Net;
using System.Data;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Helper to assist with Database Creation and Maintenence.
	/// </summary>
	public class SqlHelper
	{
		/// <summary>
		/// Specifies the existance of the database.
		/// </summary>
		public enum DatabaseExistance
		{
			/// <summary>
			/// Database must not exist
			/// </summary>
			MustNotExist = 0,
			/// <summary>
			/// Database must exist
			/// </summary>
			MustExist = 1,
			/// <summary>
			/// Don't care, just validate connection
			/// </summary>
			DontCare = 2
		}

		/// <summary>
		/// Validates the creation of the database, ensure the database server version is allowed
		/// and has the correct collation, also ensure the user has the correct rights.
		/// </summary>
		/// <param name="DatabaseCheck">Specifies the existance of the database.</param>
		/// <param name="SqlServerName">Specifies the name of the server.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies if Windows Integrated Security is to be used.</param>
		/// <param name="UserName">Specifies the username when using SQL Authentication.</param>
		/// <param name="Password">Specifies the password when using SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="ErrorDetails">Returns any error information</param>
		/// <returns>Returns true if the database may be created.</returns>
		public static bool ValidateDatabaseConfiguration(
			SqlHelper.DatabaseExistance DatabaseCheck, string SqlServerName,
			string NetworkLibrary, bool UseWindowsIntegratedSecurity,
			string UserName, string Password, string DatabaseName,	out string ErrorDetails)
		{
			// Windows Integrated Security is refused for a remote server; any other pairing,
			// including a remote server with SQL authentication, is allowed through. The
			// non-short-circuit '&' means the DNS lookup in IsRemoteSqlServer always runs, even
			// when SQL authentication is chosen.
			if(IsRemoteSqlServer(SqlServerName) & UseWindowsIntegratedSecurity)
			{
				ErrorDetails = "Windows Integrated Security is not support if the SQL Server is not installed on this computer.";
				return false;
			}

			// The result has no Initial Catalog and ends with ';', so a catalog can be appended
			// directly, as the master connections below do.
			string connectionString = BuildConnectionString(SqlServerName, NetworkLibrary,
				UseWindowsIntegratedSecurity, UserName, Password);

			using (SqlConnection conn = new SqlConnection(connectionString + "Initial catalog=master"))
			{
				try { conn.Open(); }
				catch (SqlException ex)
				{ 
					// The error number is shown twice, once in decimal and once as four hex
					// digits, e.g. 18456 appears as "18456, 0x4818".
					ErrorDetails = string.Format("Unable to open a connection to the database server. The following error occurred:\r\n{0} ({1}, 0x{1:x4})", ex.Message, ex.Number);
					return false;
				}

				// validate that the user is SQLAdmin
				if (DatabaseCheck == DatabaseExistance.MustNotExist)
				{
					SqlCommand cmd = conn.CreateCommand();
					// Only a new database needs the sysadmin check. An Azure SQL edition passes
					// without it because IS_SRVROLEMEMBER is not used to grant rights there.
					cmd.CommandText = "if SERVERPROPERTY('edition') = 'SQL Azure' or IS_SRVROLEMEMBER('sysadmin') = 1 select cast(1 as bit) else select cast(0 as bit)";
					// The query always returns exactly one bit row, so the cast to bool cannot see
					// null.
					if (!(bool)cmd.ExecuteScalar())
					{
						if (UseWindowsIntegratedSecurity) 
						{
							ErrorDetails = "You must be a member of the SQL SysAdmin server role to create a database.";
						}
						else {
							ErrorDetails = "The SQL user '" + UserName + "' must be a member of the SQL SysAdmin server role to create a database.";
						}
						return false;
					}
				}
			}
			
			// now validate the database
			if (DatabaseCheck == DatabaseExistance.MustExist)
			{
                // The name is checked before it is appended to a connection string, so it can't
                // add extra keywords there.
                if (!ValidateDatabaseName(DatabaseName, out ErrorDetails))
					return false;

        		using (SqlConnection conn = new SqlConnection(connectionString + "Initial catalog=master"))
				{
					conn.Open();
					using (SqlCommand cmd = conn.CreateCommand())
					{
						// This existence check compares names with the server collation. The
						// MustNotExist branch below lowercases both sides so that it also catches
						// a name differing only by case.
						cmd.CommandText = "if exists(select * from sys.databases where name = @dbn) select cast(1 as bit) as DbExists else select cast(0 as bit) as DbExists";
						// The parameter is VarChar(128), as long as a database name can be.
						cmd.Parameters.Add("@dbn", SqlDbType.VarChar, 128);
						cmd.Parameters["@dbn"].Value = DatabaseName;
						if (!(bool)cmd.ExecuteScalar())
						{
							ErrorDetails = "Specified database does not exist.";
							return false;
						}
					}
				}
                
				// The database must exist and also hold the expected table set; any database that
				// merely exists is not accepted for reuse.
				using (SqlConnection conn = new SqlConnection(connectionString + string.Format("Initial catalog={0}", DatabaseName)))
				{
					conn.Open();
                    // This is the SqlConnection overload, which checks the database the connection
                    // has already opened.
                    if (!IsDatabaseAnBelveTiaDatabase(conn))
                    {
                        ErrorDetails = "Specified database is not an BelveTia database.";
                        return false;
                    }
				}
			}
			else if (DatabaseCheck == DatabaseExistance.MustNotExist)
			{
                if (!ValidateDatabaseName(DatabaseName, out ErrorDetails))
					return false;

                using (SqlConnection conn = new SqlConnection(connectionString + "Initial catalog=master"))
				{
					conn.Open();
					using (SqlCommand cmd = conn.CreateCommand())
					{
						// This uses the legacy sysdatabases view with lower() on both sides, so an
						// existing "Foo" blocks the new name "foo" even on a case-sensitive
						// server.
						cmd.CommandText = "if (select dbid from master.dbo.sysdatabases where lower(name) = lower(@dbn)) is not null select cast(1 as bit) as DbExists else select cast(0 as bit) as DbExists";
						cmd.Parameters.Add("@dbn", SqlDbType.VarChar, 128);
						cmd.Parameters["@dbn"].Value = DatabaseName;

						if ((bool)cmd.ExecuteScalar())
						{
							ErrorDetails = "Specified database already exists.";
							return false;
						}
					}
				}
			}
			
			// DontCare comes here once the connection opens, with no name or existence checks.
			ErrorDetails = string.Empty;
			return true;
		}

		/// <summary>
		/// Determines if the given server name is a remote SQL Server. 
		/// N.B. This is not sufficient to say that the SQL Server instance is remote as it might have more than 1 network card
		/// </summary>
		/// <param name="SqlServerName">Specifies the name of the SQL Server.</param>
		/// <returns>True if the SQL Server is remote.</returns>
		private static bool IsRemoteSqlServer(string SqlServerName)
		{
			// remove any instance name
			if (SqlServerName.Contains("\\"))
				SqlServerName = SqlServerName.Substring(0, SqlServerName.IndexOf("\\"));
			// Only the host part before any '\instance' is compared. For example, ".\SQLEXPRESS"
			// and "(local)\X" both count as local.
			if (string.Compare(SqlServerName, "(local)", StringComparison.OrdinalIgnoreCase) == 0)
				return false;
			if (string.Compare(SqlServerName, ".", StringComparison.OrdinalIgnoreCase) == 0)
				return false;
			// The machine name is checked before any DNS query, so a local server name never needs
			// a lookup.
			if (string.Compare(SqlServerName, System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0)
				return false;

			// Any name that does not resolve to a local address counts as remote, and that
			// includes names whose lookup fails.
			if (!(IsLocalIpAddress(SqlServerName)))
				return true;

			return false;
		}

		/// <summary>
		/// Determines if the specified hostname resolves to a local IP address
		/// </summary>
		private static bool IsLocalIpAddress(string host)
		{
			// A resolution failure makes this return false. IsRemoteSqlServer then treats the
			// server as remote, and grants are skipped.
			try
			{
				// get host IP addresses
				IPAddress[] hostIPs = Dns.GetHostAddresses(host);

				// get local IP addresses
				IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

				// test if any host IP equals to any local IP or to localhost
				foreach (IPAddress hostIP in hostIPs)
				{
					// is localhost
					if (IPAddress.IsLoopback(hostIP))
					{
						return true;
					}

					// is local address
					foreach (IPAddress localIP in localIPs)
					{
						if (hostIP.Equals(localIP))
						{
							return true;
						}
					}
				}
			}
			catch { }

			return false;
		}

		/// <summary>
		/// Validates the database name
		/// </summary>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="ErrorDetails">Returns any error information</param>
		/// <returns>if the name is not valid</returns>
		private static bool ValidateDatabaseName(string DatabaseName, out string ErrorDetails)
		{
			// validate the database name
			if (string.IsNullOrEmpty(DatabaseName))
			{
				ErrorDetails = "Database name cannot be blank";
				return false;
			}

            // At 123 characters the limit sits below the 128-character identifier limit, which
            // leaves room for suffixes the server adds to file names.
            if (DatabaseName.Length > 123)
            {
                ErrorDetails = "Database name cannot be longer than 123 characters";
                return false;
            }

            // validate the database name only contains letters, digits and underscores
            Regex r = new Regex("^[A-Z0-9_]*$", RegexOptions.IgnoreCase);
            
            // Only ASCII letters, digits and underscores are allowed. The name is later spliced
            // into connection strings and into the setup scripts through "DATABASENAME"
            // replacement, where a space or ';' would change their meaning.
            if (!r.IsMatch(DatabaseName))
			{
                ErrorDetails = "Invalid name for database, please choose another name.";
				return false;
			}
            
            ErrorDetails = string.Empty;
            return true;
		}

		/// <summary>
		/// Writes an OLE Db database link file.
		/// </summary>
		/// <param name="DatalinkFile">Specifies the filename.</param>
		/// <param name="DbServerName">Specifies the name of the SQL Server.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="DbIntegratedSecurity">Specifies whether Windows Integrated Security is to be used.</param>
		/// <param name="DbUserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="DbPassword">Specifies the password to use with SQL Authentication.</param>
		/// <param name="NetLib">Specifies the network library to use.</param>
        public static void UpdateDatalinkFile(string DatalinkFile, string DbServerName, string DatabaseName,
			bool DbIntegratedSecurity, string DbUserName, string DbPassword, string NetLib)
		{
			// The text is written as an OLE DB link file: an "[oledb]" header, one comment line,
			// then a single init-string line. The server, database and credentials are inserted
			// unescaped, and with SQL authentication the password is stored in plain text.
			string content = string.Format(
				"[oledb]\r\n" +
				"; Everything after this line is an OLE DB initstring\r\n" +
				"Provider=SQLOLEDB.1;" +
                "Application Name=IIS (belveTia);" +
				"Data Source={0};" +
				"Initial Catalog={1};" +
				"Persist Security Info=True;" +
				"{2}{3}",
				DbServerName,
				DatabaseName, 
				DbIntegratedSecurity ? "Integrated Security=SSPI;" : string.Format("User ID={0}; Password={1};", DbUserName, DbPassword),
				GetNetworkLibrary(NetLib));

			// The file is overwritten rather than appended, and written as UTF-16 with a
			// byte-order mark, the encoding OLE DB data link files use.
			using (StreamWriter writer = new StreamWriter(DatalinkFile, false, Encoding.Unicode))
			{
				writer.Write(content);
			}
		}

		/// <summary>
		/// Revokes the login to the database, this is called on uninstall.
		/// </summary>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="BelveTiaUserId">Specifies the BelveTia UserId.</param>
        public static void RevokeLoginFromDatabase(string SqlServerName, string NetworkLibrary, 
			bool UseWindowsIntegratedSecurity, string UserName, string Password, 
			string DatabaseName, string BelveTiaUserId)
		{
			string userName = BelveTiaUserId.Split('\\')[1];
			
			using (SqlConnection conn = new SqlConnection(BuildConnectionString(SqlServerName,
					NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password, DatabaseName)))
			{
				conn.Open();
				new SqlCommand(
					"if exists(select * from dbo.sysusers where name = @userName) execute sp_revokedbaccess @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();
				// The first statement removes the database user, so the login is guarded by its
				// own row on the server.
				new SqlCommand(
					"if exists(select * from master.dbo.syslogins where name = @loginName) execute sp_revokelogin @loginName", conn)
					{ Parameters = { new SqlParameter("@loginName", BelveTiaUserId) } }
					.ExecuteNonQuery();
				// The pool would keep this connection open in the database, and a DROP DATABASE
				// after it would fail as in use.
				SqlConnection.ClearPool(conn);
			}
		}

		/// <summary>
		/// Grants BelveTia access to a database.
		/// </summary>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="BelveTiaFullUserId">Specifies the BelveTia Full UserId.</param>
		public static void GrantLoginToDatabase(string SqlServerName, string NetworkLibrary, 
			bool UseWindowsIntegratedSecurity, string UserName, string Password, 
			string DatabaseName, string BelveTiaFullUserId)
		{
			// remove any domain name from UserId as the user name in the database cannot have a domain
			string userName = BelveTiaFullUserId.Split('\\')[1];
			
			// The connection uses the target database, so sysusers and the role procedures below
			// apply to that database. sp_grantlogin acts server-wide.
			using (SqlConnection conn = new SqlConnection(BuildConnectionString(SqlServerName,
					NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password, DatabaseName)))
			{
				conn.Open();

				new SqlCommand(
					"if exists(select * from dbo.sysusers where name = @userName) execute sp_revokedbaccess @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"if exists(select * from dbo.sysusers where name = @userName) execute sp_revokelogin @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"if exists(select * from dbo.sysusers where name = @loginName) execute sp_revokedbaccess @loginName", conn)
					{ Parameters = { new SqlParameter("@loginName", BelveTiaFullUserId) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"if exists(select * from dbo.sysusers where name = @loginName) execute sp_revokelogin @loginName", conn)
					{ Parameters = { new SqlParameter("@loginName", BelveTiaFullUserId) } }
					.ExecuteNonQuery();

				new SqlCommand(
					"exec sp_grantlogin @loginName", conn)
					{ Parameters = { new SqlParameter("@loginName", BelveTiaFullUserId) } }
					.ExecuteNonQuery();
				// The major version is the text before the first '.' of productversion, e.g.
				// "15.0.2000.5" gives 15. Version 9 and later use CREATE USER with a dbo default
				// schema; older servers use sp_grantdbaccess. quotename brackets or single-quotes
				// the names so they can go into the dynamic SQL.
				new SqlCommand(
					"declare @MajorVersion int " +
					"set @MajorVersion = convert(int, substring(convert([varchar](50), SERVERPROPERTY('productversion')), 1, charindex('.', convert([varchar](50), SERVERPROPERTY('productversion'))) - 1)) " +
					"declare @Sql [varchar](512) " +
					"if @MajorVersion >= 9 " +
					"    set @Sql = 'create user ' + quotename(@userName) + ' for login ' + quotename(@loginName) + ' with default_schema = dbo' " +
					"else " +
					"    set @Sql = 'exec sp_grantdbaccess ' + quotename(@loginName, '''') + ', ' + quotename(@userName, '''') " +
					"exec(@Sql)", conn)
					{ Parameters = { new SqlParameter("@userName", userName), new SqlParameter("@loginName", BelveTiaFullUserId) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"exec sp_addrolemember 'db_datareader', @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"exec sp_addrolemember 'db_datawriter', @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();
				new SqlCommand(
					"exec sp_addrolemember 'db_ddladmin', @userName", conn)
					{ Parameters = { new SqlParameter("@userName", userName) } }
					.ExecuteNonQuery();

			}
		}

		/// <summary>
		/// Removes the BelveTia Database.
		/// </summary>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
        /// <param name="UseExistingDatabase">Specifies to remove an existing database</param>
		/// <param name="BelveTiaUserId">Specifies the BelveTia UserId.</param>
        public static void RemoveDatabase(string SqlServerName, string NetworkLibrary, 
			bool UseWindowsIntegratedSecurity, string UserName, string Password, 
			string DatabaseName, bool UseExistingDatabase, string BelveTiaUserId)
		{
			using (SqlConnection conn = new SqlConnection(BuildConnectionString(SqlServerName,
					NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password)))
			{
				conn.Open();
                
                // Nothing happens when the database is not found, so repeated uninstalls do not
                // fail.
                if ((bool)new SqlCommand("if db_id(@dbn) is not null select cast(1 as bit) as DbExists else select cast(0 as bit) as DbExists", conn) { Parameters = { new SqlParameter("@dbn", DatabaseName) } }.ExecuteScalar())
                {
                    // revoke the login from the database
                    RevokeLoginFromDatabase(SqlServerName, NetworkLibrary, 
			            UseWindowsIntegratedSecurity, UserName, Password, 
			            DatabaseName, BelveTiaUserId);

                    // drop the database
                    if (!UseExistingDatabase)
                    {
                        // Any ']' is doubled so that the name stays a single bracketed identifier.
                        new SqlCommand("DROP DATABASE [" + DatabaseName.Replace("]", "]]") + "]", conn).ExecuteNonQuery();
                    }
                }
			}
		}


		/// <summary>
		/// Creates the BelveTia Database.
		/// </summary>
		/// <param name="BelveTiaProgramFilesFolder">Specifies the installation folder.</param>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="BelveTiaUserId">Specifies the BelveTia UserId.</param>
		/// <param name="DatalinkFile">Specifies the path of the OLE DB link file.</param>
		/// <param name="ErrorDetails">Returns any error information</param>
		/// <returns>True if successful.</returns>
        public static bool CreateDatabase(string BelveTiaProgramFilesFolder, string SqlServerName,
			string NetworkLibrary, bool UseWindowsIntegratedSecurity,
			string UserName, string Password, string DatabaseName, 
			string BelveTiaUserId, string DatalinkFile, out string ErrorDetails)
		{
			// open the schema text.
            string schema;
			// Both scripts are read from the install folder; a missing file throws instead of
			// returning false.
			using (TextReader tReader = new StreamReader(Path.Combine(BelveTiaProgramFilesFolder, "Schema.sql")))
			{
				schema = tReader.ReadToEnd();
			}

			// create database
			string serverConnectionString = BuildConnectionString(SqlServerName, NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password);

			// Every occurrence of DATABASENAME in the script text is replaced, including any
			// inside comments or strings. The schema script runs without a catalog, so it must
			// create the database or switch into it with USE.
			if (!ExecuteSqlScript(serverConnectionString, "Schema.sql", schema.Replace("DATABASENAME", DatabaseName), out ErrorDetails))
				return false;

			// now open the default data
            string defaultData;
			using (TextReader tReader = new StreamReader(Path.Combine(BelveTiaProgramFilesFolder, "DefaultData.sql")))
			{
				defaultData = tReader.ReadToEnd();
			}

			// populate the database
			if (!ExecuteSqlScript(serverConnectionString + ";Database=" + DatabaseName, "DefaultData.sql", defaultData.Replace("DATABASENAME", DatabaseName), out ErrorDetails))
				return false;

			// don't attempt to grant access to a remote SQL Server, let the user do this manually during a server install.
			if (!IsRemoteSqlServer(SqlServerName))
			{
				// grant access
				GrantLoginToDatabase(SqlServerName, NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password, DatabaseName, BelveTiaUserId);
			}

			// create the data link file;
			UpdateDatalinkFile(DatalinkFile, SqlServerName, DatabaseName, UseWindowsIntegratedSecurity, UserName, Password, NetworkLibrary);

			ErrorDetails = string.Empty;
			return true;
		}

        /// <summary>
        /// Attempt to repair the database connection
        /// </summary>
        /// <param name="DbConnectionUdl">Specifies the full name of the database connection file.</param>
        /// <param name="BelveTiaUserId">Specifies the BelveTia UserId.</param>
        /// <param name="ErrorDetails">Returns any error information</param>
        public static bool RepairDatabase(string DbConnectionUdl, string BelveTiaUserId, out string ErrorDetails)
        {
            // get the connection details
            string sqlServerName;
            string networkLibrary;
            bool integratedSecurity;
            string userName;
            string password;
            string databaseName;
            // The server, credentials and database are taken from the existing link file instead
            // of from the caller.
            Instance.Utility.AdoDbDataLink.GetConnectionDetails(DbConnectionUdl, out sqlServerName, out networkLibrary, out integratedSecurity, out userName, out password, out databaseName);

            // don't attempt to grant access to a remote SQL Server, let the user do this manually during a server install.
            if (!IsRemoteSqlServer(sqlServerName))
            {
                // grant access
                GrantLoginToDatabase(sqlServerName, networkLibrary, integratedSecurity, userName, password, databaseName, BelveTiaUserId);
            }

            // This always reports success; a failure in a grant surfaces as an exception, not as
            // false.
            ErrorDetails = string.Empty;
            return true;
        }

		/// <summary>
		/// Use an existing BelveTia Database.
		/// </summary>
		/// <param name="BelveTiaProgramFilesFolder">Specifies the installation folder.</param>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <param name="BelveTiaUserId">Specifies the BelveTia UserId.</param>
		/// <param name="DatalinkFile">Specifies the path of the OLE DB link file.</param>
		/// <param name="ErrorDetails">Returns any error information</param>
		/// <returns>True if successful.</returns>
        public static bool UseExistingDatabase(string BelveTiaProgramFilesFolder, string SqlServerName,
			string NetworkLibrary, bool UseWindowsIntegratedSecurity,
			string UserName, string Password, string DatabaseName,
			string BelveTiaUserId, string DatalinkFile, out string ErrorDetails)
		{
			// don't attempt to grant access to a remote SQL Server, let the user do this manually during a server install.
			if (!IsRemoteSqlServer(SqlServerName))
			{
				// grant access
				GrantLoginToDatabase(SqlServerName, NetworkLibrary, UseWindowsIntegratedSecurity, UserName, Password, DatabaseName, BelveTiaUserId);
			}

			// create the data link file;
			UpdateDatalinkFile(DatalinkFile, SqlServerName, DatabaseName, UseWindowsIntegratedSecurity, UserName, Password, NetworkLibrary);

			ErrorDetails = string.Empty;
			return true;
		}

		/// <summary>
		/// Builds an ADO.NET connection string
		/// </summary>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <returns>The connection string</returns>
		public static string BuildConnectionString(string SqlServerName, 
			string NetworkLibrary, bool UseWindowsIntegratedSecurity, string UserName, string Password)
		{
			// The result always ends with ';', whether it ends in the authentication part or the
			// network library part, so callers can append further keywords.
			return string.Format("Data Source={0};" +
				"Persist Security Info=True;" +
				"{1}{2}",
				SqlServerName,
				UseWindowsIntegratedSecurity ? "Integrated Security=SSPI;" : string.Format("User ID={0}; Password={1};", UserName, Password),
				GetNetworkLibrary(NetworkLibrary));
		}

		/// <summary>
		/// Builds an ADO.NET connection string
		/// </summary>
		/// <param name="SqlServerName">Specifies the SQL Server name.</param>
		/// <param name="NetworkLibrary">Specifies the network library to use.</param>
		/// <param name="UseWindowsIntegratedSecurity">Specifies the authentication method to use.</param>
		/// <param name="UserName">Specifies the username to use with SQL Authentication.</param>
		/// <param name="Password">Specifies the password to use with SQL Authentication.</param>
		/// <param name="DatabaseName">Specifies the name of the database.</param>
		/// <returns>The connection string</returns>
		public static string BuildConnectionString(string SqlServerName, 
			string NetworkLibrary, bool UseWindowsIntegratedSecurity, string UserName, 
			string Password, string DatabaseName)
		{
			// The placeholders are out of order: {3} is the database and comes before the
			// credentials {1} and the library {2}.
			return String.Format("Data Source={0};" +
				"Persist Security Info=True;" +
				"Initial catalog={3};" +
				"{1}{2}",
				SqlServerName,
				UseWindowsIntegratedSecurity ? "Integrated Security=SSPI;" : string.Format("User ID={0}; Password={1};", UserName, Password),
				GetNetworkLibrary(NetworkLibrary),
				DatabaseName);
		}

		/// <summary>
		/// Converts the network library to SQL Server format.
		/// </summary>
		/// <param name="NetworkLibrary">The network library to use.</param>
		/// <returns>The SQL Server API network library string.</returns>
		private static string GetNetworkLibrary(string NetworkLibrary)
		{
			// A null, empty or "Default" value adds no Network Library keyword, leaving the choice
			// to the client.
			if (string.IsNullOrEmpty(NetworkLibrary) || string.Compare(NetworkLibrary, "Default", StringComparison.OrdinalIgnoreCase) == 0)
				return string.Empty;

			if (string.Compare(NetworkLibrary, "TCP/IP", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(NetworkLibrary, "DBMSSOCN", StringComparison.OrdinalIgnoreCase) == 0)
			{
				// Both "TCP/IP" and "DBMSSOCN" map to TCP. Every other value, including typing
				// errors, falls through to named pipes.
				return string.Format("Network Library={0};", "DBMSSOCN");
			}
			else
			{
				// use named pipes
				return string.Format("Network Library={0};", "DBNMPNTW");
			}
		}

		/// <summary>
		/// Executes an SQL batch script.
		/// </summary>
		/// <param name="ConnectionString">The connection string.</param>
		/// <param name="NameOfScript">The name of the script.</param>
		/// <param name="SqlScript">The actual SQL to execute.</param>
		/// <param name="ErrorDetails">Returns any error information</param>
		/// <returns>True if successful.</returns>
		private static bool ExecuteSqlScript(
			string ConnectionString, string NameOfScript, string SqlScript, out string ErrorDetails)
		{
			// The starting state is Success at line 0, so the first pass connects without a
			// Database keyword.
			SqlExecutionResult result = new SqlExecutionResult() {
				Type = SqlExecutionResult.SqlExecutionResultType.Success,
				NextLineIndex = 0 };

			// Each pass opens a fresh connection and resumes at NextLineIndex. A USE line ends the
			// pass so the next connection can target that database, and passes continue until one
			// ends with something other than a switch.
			do {
				// if the script contained the 'USE' keyword, we need to re-open the connection string to the new database name
				string connStr;
				if (result.Type == SqlExecutionResult.SqlExecutionResultType.SwitchConnection)
					connStr = ConnectionString + ";Database=" + result.DatabaseName;
				else
					connStr = ConnectionString;
						

				using (SqlConnection conn = new SqlConnection(connStr))
				{
					conn.Open();
					result = ExecuteSqlScript(conn, NameOfScript, SqlScript, result.NextLineIndex, out ErrorDetails);
				}

			} while (result.Type == SqlExecutionResult.SqlExecutionResultType.SwitchConnection);


			// The inner method only returns Success or SwitchConnection, and SQL errors are
			// thrown, so in practice false is not returned here.
			if (result.Type != SqlExecutionResult.SqlExecutionResultType.Success)
				return false;

			ErrorDetails = string.Empty;
			return true;
		}

		/// <summary>
		/// Result of executing part of an SQL script on a single connection.
		/// </summary>
		private class SqlExecutionResult
		{
			/// <summary>
			/// The values mean: Success, the script finished; SwitchConnection, a USE line was
			/// reached; Failed is never produced by the executor shown.
			/// </summary>
			public enum SqlExecutionResultType
			{
				Success = 0,
				Failed = 1,
				SwitchConnection = 2
			}
			public SqlExecutionResultType Type { get; set; }
			public string DatabaseName { get; set; }
			/// <summary>
			/// NextLineIndex is a zero-based index into the lines split on CRLF, and it is only
			/// meaningful for SwitchConnection.
			/// </summary>
			public int NextLineIndex { get; set; }
		}

		/// <summary>
		/// Executes an SQL script on a single connection, stopping at any 'USE' statement.
		/// </summary>
		private static SqlExecutionResult ExecuteSqlScript(
			SqlConnection cn, string NameOfScript, string SqlScript, int StartingIndex, out string ErrorDetails)
		{
			// remove all Tab charactes, these are not part of the SQL Language
			SqlScript = SqlScript.Replace('\t', ' ');

			// split the SQL by the lines
			string[] sqlLines = SqlScript.Split(new string[]{"\r\n"}, StringSplitOptions.None);

			string sql = string.Empty;
			// batchLineNum records the 1-based line number of the script where the current batch
			// starts, and error messages report it as the line number.
			int batchLineNum = StartingIndex + 1;

			// split the script into single statements
			for (int lineNum = StartingIndex ; lineNum < sqlLines.Length ; lineNum++)
			{
				// Only lines starting exactly with "USE " and lines that are just GO, ignoring
				// spaces, end a batch. A leading space before USE keeps it inside the SQL text.
				// Lines are split on CRLF only, so a file with LF line endings becomes one single
				// line.
				if (!sqlLines[lineNum].StartsWith("USE ", StringComparison.InvariantCultureIgnoreCase)
					&& string.Compare(sqlLines[lineNum].Trim(), "GO", StringComparison.InvariantCultureIgnoreCase) != 0)
				{
					// Whole-line comments are dropped but still add a newline. Trailing "--"
					// comments remain in the SQL.
					if (!sqlLines[lineNum].StartsWith("--", StringComparison.InvariantCultureIgnoreCase))
						sql += sqlLines[lineNum];
					// Every kept line ends with a newline, so statements are not joined together
					// across lines.
					sql += Environment.NewLine;
				}
				else
				{
					// execute the accumulated SQL, if any
					if (sql.Trim() != string.Empty)
					{
						SqlCommand cmd = new SqlCommand(sql, cn);
						try { cmd.ExecuteNonQuery(); }
						catch (SqlException ex)
						{
							// The password is removed before the connection string goes into the
							// exception message.
							SqlConnectionStringBuilder safeConnectionString = new SqlConnectionStringBuilder(cn.ConnectionString);
							safeConnectionString.Remove("Password");
                            throw new ApplicationException(string.Format("Unexpected SQL error on line {0} of {1} : {2} ({3}) for {4}", batchLineNum, NameOfScript, ex.Message, sql, safeConnectionString.ConnectionString), ex);
						}
					}

					if (sqlLines[lineNum].StartsWith("USE ", StringComparison.InvariantCultureIgnoreCase))
					{
						ErrorDetails = string.Empty;
						// Everything after "USE " is taken as the database name without any
						// trimming. "USE [X]" would keep its brackets, and ExecuteSqlScript then
						// appends that text unescaped as ";Database=".
						return new SqlExecutionResult() {
							Type = SqlExecutionResult.SqlExecutionResultType.SwitchConnection,
							DatabaseName = sqlLines[lineNum].Substring("USE ".Length),
							NextLineIndex = lineNum + 1 };
					}
					else
					{
						// clear the command
						sql = string.Empty;
						// The batch text is cleared only when no switch happens. After a switch
						// the next pass starts from an empty batch anyway.
						batchLineNum = lineNum + 2;
					}
				}
			}

			// execute any leftover SQL
			if (sql.Trim() != string.Empty)
			{
				SqlCommand cmd = new SqlCommand(sql, cn);
				try { cmd.ExecuteNonQuery(); }
				catch (SqlException ex)
				{
                    // Unlike the error message for a batch, this one does not include the
                    // connection string.
                    throw new ApplicationException(string.Format("Unexpected SQL error on line {0} of {1} : {2} ({3})", batchLineNum, NameOfScript, ex.Message, sql), ex);
				}
			}
			ErrorDetails = string.Empty;
			return new SqlExecutionResult() {
				Type = SqlExecutionResult.SqlExecutionResultType.Success,
			};
		}

		/// <summary>
		/// Determines if a dbconnection string is on BelveTia database
		/// </summary>
		/// <param name="DbConnectionUdl">Specifies the filename of the connection udl.</param>
		/// <returns>True if successful.</returns>
		public static bool IsDatabaseAnBelveTiaDatabase(string DbConnectionUdl)
		{
            // build the connection string
            using (SqlConnection cn = new SqlConnection(Instance.Utility.AdoDbDataLink.GetDotNetConnectionString(DbConnectionUdl)))
            {
                cn.Open();
                return IsDatabaseAnBelveTiaDatabase(cn);
            }
        }

        // these are the expected BelveTia tables
        // it has 31
        private static string _ExpectedTableList = ",DataEntryLayoutFields,DataEntryLayouts,Groups,IssueAttachments,IssueCodeTables,IssueComments,IssueFields,IssueHistory,Issues,ProjectGroupLeads,Projects,ProjectUsers,ProvisionalAttachments,Resolutions,SiteBackupFrequencyCodes,SiteBackupRetentionCodes,SiteBackups,StatusCodes,SummaryFilters,SummaryLayoutFields,SummaryLayouts,UserGroups,Users,WorkflowActionAssignments,WorkflowActionPts,WorkflowActions,Workflows,WorkflowStateGroups,WorkflowStates,WorkflowStateTeamLeads,WorkflowStateValidations,";

        /// <summary>
        /// Determines if a SQL COnnection is on BelveTia database
        /// </summary>
        /// <param name="cn">Specifies the database to test.</param>
        /// <returns>True if the database is an BelveTia database.</returns>
        public static bool IsDatabaseAnBelveTiaDatabase(SqlConnection cn)
        {
            using (SqlCommand cmd = cn.CreateCommand())
            {
                // The table type is passed to sp_tables as a quoted string literal.
                cmd.CommandText = "exec sp_tables @table_type='''TABLE'''";

                using (DataTable tableList = new DataTable())
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        tableList.Load(rdr);
                    }

                    int tableCount = 0;
                    foreach (DataRow row in tableList.Rows)
                    {

                        // Names are wrapped in commas so that only whole entries match, e.g.
                        // "Issue" does not match inside "Issues". The comparison ignores case.
                        if (_ExpectedTableList.IndexOf(string.Format(",{0},", (string)row["TABLE_NAME"]), StringComparison.InvariantCultureIgnoreCase) != -1)
                        {
                            tableCount++;
                        }
                    }

                    // The test needs all 31 listed tables to be found; extra tables do not matter.
                    // This count has to change whenever _ExpectedTableList changes.
                    if (tableCount == 31)
                        return true;

                    return false;
                }
            }
        }
	}
}
