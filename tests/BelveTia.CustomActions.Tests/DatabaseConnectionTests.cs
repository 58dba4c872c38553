/*
 * Runs the connection-checking custom actions on a fresh Machine with NAME=value properties and
 * reads the verdict back from the text each run prints. Machine.Property pulls one property out of
 * that output, and the tests expect null for one the action never set. SQLCONNECTION and SQL_ERROR
 * carry the verdict, and the BELVETIA_* properties carry the chosen service account.
 */
using System;
using Xunit;

namespace BelveTia.CustomActions.Tests
{
    public class DatabaseConnectionTests
    {
        /// <summary>
        /// Property package for a sysadmin SQL login on the local server, reused wherever a working
        /// connection is needed.
        /// </summary>
        static readonly string[] Sysadmin = { "SQL_SERVERNAME=(local)", "SQL_DATABASENAME=RMT", "SQL_SECURITYMODE=SqlMode",
            "SQL_USERNAME=sa", "SQL_PASSWORD=BelveTia-sa1", "SQL_NETLIB=Default" };

        /// <summary>
        /// Joins two property lists, package first. With(Sysadmin, "SQL_DATABASENAME=payroll")
        /// gives seven entries, with SQL_DATABASENAME twice, and the assertions below only hold if
        /// the appended value is the one the action sees.
        /// </summary>
        static string[] With(string[] package, params string[] more)
        {
            string[] all = new string[package.Length + more.Length];
            package.CopyTo(all, 0);
            more.CopyTo(all, package.Length);
            return all;
        }

        [Fact]
        public void TestConnectionReportsGoodAndWrongCredentials()
        {
            using (Machine machine = new Machine())
            {
                string output = machine.Run("TestConnection", Sysadmin);
                Assert.Contains("Result: Success", output);
                // SQLCONNECTION is "0" for a connection that opened and "1" for one that did not.
                // A success leaves SQL_ERROR empty rather than absent.
                Assert.Equal("0", Machine.Property(output, "SQLCONNECTION"));
                Assert.Equal("", Machine.Property(output, "SQL_ERROR"));

                // The _Changed action reads only _Changed-suffixed properties, so a second set of
                // values can be checked. Here the password is wrong.
                output = machine.Run("TestChangedConnection", "SQL_SERVERNAME_Changed=(local)", "SQL_DATABASENAME_Changed=RMT",
                    "SQL_USERNAME_Changed=sa", "SQL_PASSWORD_Changed=wrong", "SQL_NETLIB_Changed=Default");
                Assert.Equal("1", Machine.Property(output, "SQLCONNECTION"));
                Assert.StartsWith("Unable to open a connection to the database server.", Machine.Property(output, "SQL_ERROR"));
                Assert.Contains("Login failed for user 'sa'. (18456, 0x4818)", output);
            }
        }

        [Fact]
        public void VerifyConnectionOfANewDatabaseChoosesTheServiceAccount()
        {
            using (Machine machine = new Machine())
            {
                // An empty SQL_USE_EXISTING_DB means a database is to be created. That is when the
                // service account in the local machine's domain and a generated password are set.
                string output = machine.Run("VerifyConnection", With(Sysadmin, "SQL_USE_EXISTING_DB="));
                Assert.Contains("Result: Success", output);
                Assert.Equal("0", Machine.Property(output, "SQLCONNECTION"));
                Assert.Equal(Environment.MachineName, Machine.Property(output, "BELVETIA_DOMAIN"));
                Assert.Equal("IUSR_BelveTia", Machine.Property(output, "BELVETIA_USERID"));
                Assert.Equal(Environment.MachineName + "\\IUSR_BelveTia", Machine.Property(output, "BELVETIA_FULLUSERID"));
                // Worked count: $, one upper-case letter, one lower-case letter, one digit, twelve
                // more characters and a closing $ give a 17-character password.
                Assert.Matches(@"^\$[A-Z][a-z][0-9][A-Za-z0-9$%]{12}\$$", Machine.Property(output, "BELVETIA_PASSWORD"));
            }
        }

        [Fact]
        public void VerifyConnectionRefusesNamesItCannotUse()
        {
            using (Machine machine = new Machine())
            {
                Assert.Equal("Specified database already exists.", Machine.Property(machine.Run("VerifyConnection", With(Sysadmin, "SQL_DATABASENAME=payroll")), "SQL_ERROR"));
                // With the use-existing flag set, the opposite rule holds: Payroll exists but is
                // refused as not being one of the application's databases.
                Assert.Equal("Specified database is not an BelveTia database.", Machine.Property(machine.Run("VerifyChangedConnection",
                    "SQL_SERVERNAME_Changed=(local)", "SQL_DATABASENAME_Changed=Payroll", "SQL_USERNAME_Changed=sa",
                    "SQL_PASSWORD_Changed=BelveTia-sa1", "SQL_USE_EXISTING_DB_Changed=1"), "SQL_ERROR"));
                Assert.Equal("Specified database does not exist.", Machine.Property(machine.Run("VerifyConnection", With(Sysadmin, "SQL_USE_EXISTING_DB=1")), "SQL_ERROR"));
                Assert.Equal("Database name cannot be blank", Machine.Property(machine.Run("VerifyConnection", With(Sysadmin, "SQL_DATABASENAME=")), "SQL_ERROR"));
                Assert.Equal("Invalid name for database, please choose another name.", Machine.Property(machine.Run("VerifyConnection", With(Sysadmin, "SQL_DATABASENAME=a;b")), "SQL_ERROR"));

                // No security mode is given, and the reader login lacks the sysadmin role that
                // creating a database needs. So the connection counts as failed and no password is
                // generated.
                string output = machine.Run("VerifyConnection", "SQL_SERVERNAME=(local)", "SQL_DATABASENAME=New", "SQL_USERNAME=reader", "SQL_PASSWORD=Reader-1");
                Assert.Equal("1", Machine.Property(output, "SQLCONNECTION"));
                Assert.Equal("The SQL user 'reader' must be a member of the SQL SysAdmin server role to create a database.", Machine.Property(output, "SQL_ERROR"));
                Assert.Null(Machine.Property(output, "BELVETIA_PASSWORD"));
            }
        }
    }
}
