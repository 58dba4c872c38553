// Stand-in for SQL Server's engine, behind TdsServer: its state (databases with their tables and
// rows, logins with their server roles, each database's users and role members) lives in sql.xml
// of the machine folder. It understands the statements that SqlHelper sends and those in the
// shipped Schema.sql and DefaultData.sql, and no more; every answer is computed from the state.
// As SQL Server does, it refuses to drop a database that an open connection is in.
// The sysadmin login and its password come from the settings BELVETIA_SQL_LOGIN (default "sa")
// and BELVETIA_SQL_PASSWORD (default "BelveTia-sa1").
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace BelveTia.Stubs.SqlServer
{
    /// <summary>
    /// Answers only statements whose whole text, once its whitespace is collapsed, matches one of a
    /// fixed list of patterns; anything else gets error 102, unlike SQL Server, which parses any
    /// T-SQL. The state is an XML document that is saved to sql.xml after each batch that changed
    /// it. One lock on that document makes batches, logins and logouts run one at a time.
    /// </summary>
    public class Request
    {
        public string Sql;
        public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public class SqlError
    {
        public readonly int Number;
        public readonly byte Class;
        public readonly string Message;
        public SqlError(int number, byte errorClass, string message) { Number = number; Class = errorClass; Message = message; }
    }

    public class SqlColumn
    {
        public string Name;
        public bool IsBit;
    }

    public class SqlResult
    {
        public SqlColumn[] Columns;
        public List<object[]> Rows = new List<object[]>();
        public int RowCount;
    }

    public class SqlState
    {
        readonly string _File;
        readonly XmlDocument _Doc = new XmlDocument();
        readonly string _SysadminLogin = Environment.GetEnvironmentVariable("BELVETIA_SQL_LOGIN") ?? "sa";
        readonly string _SysadminPassword = Environment.GetEnvironmentVariable("BELVETIA_SQL_PASSWORD") ?? "BelveTia-sa1";
        /// <summary>How many open connections each database has, by its name.</summary>
        readonly Dictionary<string, int> _Sessions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<Regex, Func<Statement, Match, SqlError>>> _Statements = new List<KeyValuePair<Regex, Func<Statement, Match, SqlError>>>();

        /// <summary>One statement being run: who runs it, where, and what it returns.</summary>
        class Statement
        {
            public string Login, Database;
            public Request Request;
            public List<SqlResult> Results;
            public bool Changed;

            public string Parameter(string name)
            {
                object value;
                return Request.Parameters.TryGetValue(name, out value) && value != null ? value.ToString() : null;
            }
        }

        public SqlState(string machineFolder)
        {
            _File = Path.Combine(machineFolder, "sql.xml");
            if (File.Exists(_File))
                _Doc.Load(_File);
            else
                _Doc.LoadXml("<sqlserver productVersion=\"15.0.2000.5\"><database name=\"master\" /></sqlserver>");

            const string bit = @" select cast\(1 as bit\) as (\w+) else select cast\(0 as bit\) as \w+$";
            On(@"^if SERVERPROPERTY\('edition'\) = 'SQL Azure' or IS_SRVROLEMEMBER\('sysadmin'\) = 1 select cast\(1 as bit\) else select cast\(0 as bit\)$",
                (s, m) => Bit(s, "", IsSysadmin(s.Login)));
            On(@"^if exists\(select \* from sys\.databases where name = (@\w+)\)" + bit, DatabaseExists);
            On(@"^if \(select dbid from master\.dbo\.sysdatabases where lower\(name\) = lower\((@\w+)\)\) is not null" + bit, DatabaseExists);
            On(@"^if db_id\((@\w+)\) is not null" + bit, DatabaseExists);
            On(@"^exec sp_tables @table_type='''TABLE'''$", Tables);
            On(@"^if exists\(select \* from (dbo\.sysusers|master\.dbo\.syslogins) where name = (@\w+)\) execute (sp_revokedbaccess|sp_revokelogin) (@\w+)$", RevokeIfFound);
            On(@"^exec sp_grantlogin (@\w+)$", (s, m) => GrantLogin(s, s.Parameter(m.Groups[1].Value)));
            On(@"^declare @MajorVersion int set @MajorVersion = convert\(int, substring\(convert\(\[varchar\]\(50\), SERVERPROPERTY\('productversion'\)\), 1, " +
                @"charindex\('\.', convert\(\[varchar\]\(50\), SERVERPROPERTY\('productversion'\)\)\) - 1\)\) declare @Sql \[varchar\]\(512\) " +
                @"if @MajorVersion >= 9 set @Sql = 'create user ' \+ quotename\((@\w+)\) \+ ' for login ' \+ quotename\((@\w+)\) \+ ' with default_schema = dbo' " +
                @"else set @Sql = 'exec sp_grantdbaccess ' \+ quotename\(\2, ''''\) \+ ', ' \+ quotename\(\1, ''''\) exec\(@Sql\)$", CreateUserForVersion);
            On(@"^create user \[(.+)\] for login \[(.+)\] with default_schema = dbo$", (s, m) => CreateUser(s, m.Groups[1].Value.Replace("]]", "]"), m.Groups[2].Value.Replace("]]", "]")));
            On(@"^exec sp_grantdbaccess '(.+)', '(.+)'$", (s, m) => CreateUser(s, m.Groups[2].Value.Replace("''", "'"), m.Groups[1].Value.Replace("''", "'")));
            On(@"^exec sp_addrolemember '(\w+)', (@\w+)$", AddDatabaseRole);
            On(@"^DROP DATABASE \[(.+)\]$", DropDatabase);
            On(@"^CREATE DATABASE \[(\w+)\]$", CreateDatabase);
            On(@"^CREATE TABLE \[dbo\]\.\[(\w+)\] \((.*)\)$", CreateTable);
            On(@"^INSERT INTO \[dbo\]\.\[(\w+)\] \((.*?)\) VALUES \((.*)\)$", Insert);
        }

        void On(string pattern, Func<Statement, Match, SqlError> handler)
        {
            _Statements.Add(new KeyValuePair<Regex, Func<Statement, Match, SqlError>>(new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), handler));
        }

        static XmlElement Find(XmlNode parent, string element, string name)
        {
            foreach (XmlElement e in parent.SelectNodes(element))
                if (string.Compare(e.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase) == 0)
                    return e;
            return null;
        }

        XmlElement Add(XmlNode parent, string element, string name)
        {
            XmlElement e = _Doc.CreateElement(element);
            e.SetAttribute("name", name);
            return (XmlElement)parent.AppendChild(e);
        }

        bool IsSysadmin(string login)
        {
            if (login == _SysadminLogin)
                return true;
            XmlElement e = Find(_Doc.DocumentElement, "login", login);
            return e != null && Find(e, "role", "sysadmin") != null;
        }

        /// <summary>A SQL login with its password, and the database it opens.</summary>
        public SqlError Login(string login, string password, ref string database)
        {
            lock (_Doc)
            {
                XmlElement e = Find(_Doc.DocumentElement, "login", login);
                // The sysadmin login's name is compared case-sensitively here, while other logins
                // are found ignoring case; SQL Server under a case-insensitive collation ignores
                // case for every login name.
                bool valid = login == _SysadminLogin ? password == _SysadminPassword
                    : e != null && e.HasAttribute("password") && e.GetAttribute("password") == password;
                if (!valid)
                    return new SqlError(18456, 14, string.Format("Login failed for user '{0}'.", login));
                XmlElement db = Find(_Doc.DocumentElement, "database", string.IsNullOrEmpty(database) ? "master" : database);
                if (db == null || (!IsSysadmin(login) && db.GetAttribute("name") != "master" && UserOfLogin(db, login) == null))
                    return new SqlError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                database = db.GetAttribute("name");
                int open;
                _Sessions.TryGetValue(database, out open);
                _Sessions[database] = open + 1;
                return null;
            }
        }

        /// <summary>A connection that logged in to the database has closed.</summary>
        public void Logout(string database)
        {
            lock (_Doc)
            {
                _Sessions[database]--;
                System.Threading.Monitor.PulseAll(_Doc);
            }
        }

        static XmlElement UserOfLogin(XmlElement db, string login)
        {
            foreach (XmlElement user in db.SelectNodes("user"))
                if (string.Compare(user.GetAttribute("login"), login, StringComparison.OrdinalIgnoreCase) == 0)
                    return user;
            return null;
        }

        /// <summary>Runs one batch; its results, and the error that ended it if one did.</summary>
        public SqlError Execute(string login, ref string database, Request request, out List<SqlResult> results)
        {
            lock (_Doc)
            {
                Statement s = new Statement { Login = login, Database = database, Request = request, Results = results = new List<SqlResult>() };
                SqlError error = Run(s, request.Sql);
                if (s.Changed)
                    _Doc.Save(_File);
                return error;
            }
        }

        SqlError Run(Statement s, string sql)
        {
            // Collapsing whitespace also reaches inside quoted literals, so an inserted 'a  b' is
            // stored as 'a b', unlike SQL Server, which keeps a literal as written.
            string text = Regex.Replace(sql, @"\s+", " ").Trim();
            foreach (KeyValuePair<Regex, Func<Statement, Match, SqlError>> statement in _Statements)
            {
                Match m = statement.Key.Match(text);
                if (m.Success)
                    return statement.Value(s, m);
            }
            return new SqlError(102, 15, "The SQL Server stand-in does not understand this statement: " + text);
        }

        static SqlError Bit(Statement s, string column, bool value)
        {
            SqlResult result = new SqlResult { Columns = new[] { new SqlColumn { Name = column, IsBit = true } } };
            result.Rows.Add(new object[] { value });
            s.Results.Add(result);
            return null;
        }

        SqlError DatabaseExists(Statement s, Match m)
        {
            return Bit(s, m.Groups[2].Value, Find(_Doc.DocumentElement, "database", s.Parameter(m.Groups[1].Value) ?? "") != null);
        }

        SqlError Tables(Statement s, Match m)
        {
            SqlResult result = new SqlResult { Columns = Array.ConvertAll(new[] { "TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "TABLE_TYPE", "REMARKS" }, n => new SqlColumn { Name = n }) };
            foreach (XmlElement table in Find(_Doc.DocumentElement, "database", s.Database).SelectNodes("table"))
                result.Rows.Add(new object[] { s.Database, "dbo", table.GetAttribute("name"), "TABLE", null });
            s.Results.Add(result);
            return null;
        }

        /// <summary>
        /// Only sysadmin may change anything here, whereas SQL Server also lets narrower roles such
        /// as dbcreator, securityadmin or db_owner make some of these changes.
        /// </summary>
        static readonly SqlError NoPermission = new SqlError(15247, 16, "User does not have permission to perform this action.");

        /// <summary>Starts a change of the state: only a sysadmin may make one.</summary>
        SqlError Change(Statement s)
        {
            if (!IsSysadmin(s.Login))
                return NoPermission;
            s.Changed = true;
            return null;
        }

        /// <summary>A revoke guarded by a user of this database, or by a login of the server.</summary>
        SqlError RevokeIfFound(Statement s, Match m)
        {
            XmlElement db = Find(_Doc.DocumentElement, "database", s.Database);
            bool byLogin = m.Groups[1].Value.EndsWith("syslogins", StringComparison.OrdinalIgnoreCase);
            if (Find(byLogin ? _Doc.DocumentElement : db, byLogin ? "login" : "user", s.Parameter(m.Groups[2].Value) ?? "") == null)
                return null;
            SqlError error = Change(s);
            string name = s.Parameter(m.Groups[4].Value) ?? "";
            if (error != null)
                return error;
            if (m.Groups[3].Value.Equals("sp_revokedbaccess", StringComparison.OrdinalIgnoreCase))
            {
                XmlElement user = Find(db, "user", name);
                if (user == null)
                    return new SqlError(15008, 16, string.Format("User '{0}' does not exist in the current database.", name));
                db.RemoveChild(user);
            }
            else
            {
                XmlElement login = Find(_Doc.DocumentElement, "login", name);
                if (login == null)
                    return new SqlError(15401, 11, string.Format("Windows NT user or group '{0}' not found. Check the name again.", name));
                _Doc.DocumentElement.RemoveChild(login);
            }
            return null;
        }

        /// <summary>sp_grantlogin: a Windows login; one that exists already stays as it is.</summary>
        SqlError GrantLogin(Statement s, string name)
        {
            SqlError error = Change(s);
            if (error != null)
                return error;
            // Only a backslash after the first character is checked, whereas SQL Server also looks
            // the account up in Windows and fails with 15401 if it is not found.
            if (name == null || name.IndexOf('\\') <= 0)
                return new SqlError(15407, 11, string.Format("'{0}' is not a valid Windows NT name. Give the complete name: <domain\\username>.", name));
            if (Find(_Doc.DocumentElement, "login", name) == null)
                Add(_Doc.DocumentElement, "login", name);
            return null;
        }

        static string QuoteName(string name, char quote)
        {
            char close = quote == '[' ? ']' : quote;
            return quote + name.Replace(close.ToString(), new string(close, 2)) + close;
        }

        /// <summary>The batch that picks CREATE USER or sp_grantdbaccess by the server's major version.</summary>
        SqlError CreateUserForVersion(Statement s, Match m)
        {
            string user = s.Parameter(m.Groups[1].Value), login = s.Parameter(m.Groups[2].Value);
            string version = _Doc.DocumentElement.GetAttribute("productVersion");
            int major = int.Parse(version.Substring(0, version.IndexOf('.')));
            string sql = major >= 9
                ? "create user " + QuoteName(user, '[') + " for login " + QuoteName(login, '[') + " with default_schema = dbo"
                : "exec sp_grantdbaccess " + QuoteName(login, '\'') + ", " + QuoteName(user, '\'');
            return Run(s, sql);
        }

        SqlError CreateUser(Statement s, string user, string login)
        {
            SqlError error = Change(s);
            if (error != null)
                return error;
            if (Find(_Doc.DocumentElement, "login", login) == null && login != _SysadminLogin)
                return new SqlError(15007, 16, string.Format("'{0}' is not a valid login or you do not have permission.", login));
            XmlElement db = Find(_Doc.DocumentElement, "database", s.Database);
            if (Find(db, "user", user) != null)
                return new SqlError(15023, 16, string.Format("User, group, or role '{0}' already exists in the current database.", user));
            Add(db, "user", user).SetAttribute("login", login);
            return null;
        }

        SqlError AddDatabaseRole(Statement s, Match m)
        {
            SqlError error = Change(s);
            string name = s.Parameter(m.Groups[2].Value) ?? "";
            XmlElement user = Find(Find(_Doc.DocumentElement, "database", s.Database), "user", name);
            if (error != null || user == null)
                return error ?? new SqlError(15410, 11, string.Format("User or role '{0}' does not exist in this database.", name));
            // The role name is not checked against the database's roles, whereas SQL Server fails
            // when the role does not exist.
            return AddRole(user, m.Groups[1].Value);
        }

        /// <summary>Makes a user a member of a role, once.</summary>
        SqlError AddRole(XmlElement member, string role)
        {
            if (Find(member, "role", role) == null)
                Add(member, "role", role);
            return null;
        }

        SqlError DropDatabase(Statement s, Match m)
        {
            SqlError error = Change(s);
            string name = m.Groups[1].Value.Replace("]]", "]");
            XmlElement db = Find(_Doc.DocumentElement, "database", name);
            if (error != null || db == null || name.Equals("master", StringComparison.OrdinalIgnoreCase))
                return error ?? new SqlError(3701, 11, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", name));
            // A connection the client has just closed may not have been seen to end yet.
            int open;
            // Waits up to five times 100 ms for the database's connections to close, whereas SQL
            // Server fails at once with 3702.
            for (int wait = 0; _Sessions.TryGetValue(name, out open) && open > 0 && wait < 5; wait++)
                System.Threading.Monitor.Wait(_Doc, 100);
            if (open > 0)
                return new SqlError(3702, 16, string.Format("Cannot drop database \"{0}\" because it is currently in use.", name));
            _Doc.DocumentElement.RemoveChild(db);
            return null;
        }

        SqlError CreateDatabase(Statement s, Match m)
        {
            SqlError error = Change(s);
            string name = m.Groups[1].Value;
            if (error != null || Find(_Doc.DocumentElement, "database", name) != null)
                return error ?? new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", name));
            Add(_Doc.DocumentElement, "database", name);
            return null;
        }

        SqlError CreateTable(Statement s, Match m)
        {
            SqlError error = Change(s);
            XmlElement db = Find(_Doc.DocumentElement, "database", s.Database);
            if (error != null || Find(db, "table", m.Groups[1].Value) != null)
                return error ?? new SqlError(2714, 16, string.Format("There is already an object named '{0}' in the database.", m.Groups[1].Value));
            XmlElement table = Add(db, "table", m.Groups[1].Value);
            // Only column names are kept; types, nullability, keys and constraints are dropped, so
            // later inserts are never checked against them as SQL Server would check them.
            foreach (Match column in Regex.Matches(m.Groups[2].Value, @"(?:^|,)\s*\[(\w+)\]"))
                Add(table, "column", column.Groups[1].Value);
            return null;
        }

        SqlError Insert(Statement s, Match m)
        {
            SqlError error = Change(s);
            XmlElement table = Find(Find(_Doc.DocumentElement, "database", s.Database), "table", m.Groups[1].Value);
            if (error != null || table == null)
                return error ?? new SqlError(208, 16, string.Format("Invalid object name 'dbo.{0}'.", m.Groups[1].Value));
            MatchCollection columns = Regex.Matches(m.Groups[2].Value, @"\[(\w+)\]");
            MatchCollection values = Regex.Matches(m.Groups[3].Value, @"\s*(?:N?'((?:[^']|'')*)'|([^,]+?))\s*(?:,|$)");
            // More columns than values also gives 110 with this text, whereas SQL Server reports
            // 109 for that case.
            if (columns.Count != values.Count)
                return new SqlError(110, 15, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            XmlElement row = (XmlElement)table.AppendChild(_Doc.CreateElement("row"));
            for (int i = 0; i < columns.Count; i++)
            {
                XmlElement value = (XmlElement)row.AppendChild(_Doc.CreateElement("value"));
                value.SetAttribute("column", columns[i].Groups[1].Value);
                // Every value is stored as text, and an unquoted NULL becomes the text NULL rather
                // than a null value as in SQL Server.
                value.InnerText = values[i].Groups[1].Success ? values[i].Groups[1].Value.Replace("''", "'") : values[i].Groups[2].Value;
            }
            s.Results.Add(new SqlResult { RowCount = 1 });
            return null;
        }
    }
}
