using System;
using System.Collections; // used for caching connection strings
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BelveTia.Instance.Utility
{
	/// <summary>
	/// Summary description for AdoDbDataLink.
	/// </summary>
	internal static class AdoDbDataLink
	{
		[DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", CallingConvention = CallingConvention.StdCall, SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode)]
		private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, string lpReturnString, int nSize, string lpFilename);
		public static string GetDotNetConnectionString(string Filename)
		{
			return GetDotNetConnectionString(Filename, true);
		}
		public static void GetConnectionDetails(string Filename, out string SqlServerName, out string NetworkLibrary, out bool UseWindowsIntegratedSecurity, out string UserName, out string Password, out string DatabaseName)
		{
			string ProviderName;

			// Returns a .NET provider SQL connection builder from the ADO.NET formatted file
			string RawConnectionString = GetConnectionStringFromFile(Filename);
			ProviderName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] { "Provider" }, string.Empty);
			// finds and returns the provider from the file
			// throws an exception if it isn't SQLOLE or SQLNC.

			if (!ProviderName.StartsWith("SQLOLEDB.1", StringComparison.OrdinalIgnoreCase) && !ProviderName.StartsWith("SQLNCLI", StringComparison.OrdinalIgnoreCase))
			{
				throw (new ArgumentException("Only SQLOLEDB.1 or SQLNCLI providers are supported."));
			}

			// Integrated Security=SSPI or Trusted_Connection=Yes (any case) selects Windows login.
			// Credentials are then left empty and not read from the file.
			if (string.Compare("SSPI", ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Integrated Security"}, string.Empty), true) == 0
				|| string.Compare("Yes", ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Trusted_Connection"}, string.Empty), true) == 0)
			{
				UseWindowsIntegratedSecurity = true;
				UserName = string.Empty;
				Password = string.Empty;
			}
			else
			{
				UseWindowsIntegratedSecurity = false;
				UserName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"User Id"}, string.Empty);
				Password = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Password"}, string.Empty);
			}

			SqlServerName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Data Source"}, string.Empty);
			if (string.IsNullOrEmpty(SqlServerName))
			{
				// When Data Source is empty, the server name falls back to its aliases.
				SqlServerName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Server", "Address", "Addr"}, string.Empty);
			}
			// Network library codes are turned into display names. Any other value, or none at
			// all, gives "Default".
			if (string.Compare("DBMSSOCN", ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Network Library"}, string.Empty), true) == 0)
			{
				NetworkLibrary = "TCP/IP";
			}
			else if (string.Compare("DBNMPNTW", ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Network Library"}, string.Empty), true) == 0)
			{
				NetworkLibrary = "Named Pipes";
			}
			else
			{
				NetworkLibrary = "Default";
			}
			DatabaseName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] { "Initial Catalog" }, string.Empty);
			if (DatabaseName == String.Empty)
			{
				DatabaseName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] { "Database" }, string.Empty);
			}
		}
		/// <summary>
		/// Both tables use the file name as the key. They are kept in step, so each cached string
		/// has a matching timestamp.
		/// </summary>
		static Hashtable CachedConnections = new Hashtable();
		static Hashtable CachedConnectionsLastWrite = new Hashtable();
		public static string GetDotNetConnectionString(string Filename, bool UseCache)
		{
			// Returns a .NET provider SQL connection builder from the ADO.NET formatted file
			string ConnectionString;
			string ProviderName;
			if (UseCache)
			{
				if (CachedConnections.Contains(Filename))
				{
					FileInfo fi = new FileInfo(Filename);
					// The cache entry is reused only while the file's last write time is
					// unchanged. Any edit to the data link file, or a timestamp not yet stored,
					// forces a fresh read.
					if (!fi.LastWriteTime.Equals(CachedConnectionsLastWrite[Filename]))
					{
						lock (CachedConnections.SyncRoot)
						{
							CachedConnections.Remove(Filename);
						}
						if (CachedConnectionsLastWrite.Contains(Filename))
						{
							lock (CachedConnectionsLastWrite.SyncRoot)
							{
								CachedConnectionsLastWrite.Remove(Filename);
							}
						}
					}
					else
					{
						return (string)CachedConnections[Filename];
					}
				}
			}
            string RawConnectionString = GetConnectionStringFromFile(Filename);
            ProviderName = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.ExtractParameter, new string[] {"Provider"}, string.Empty);
            // finds and returns the provider from the file
            // throws an exception if it isn't SQLOLE or SQLNC.

            if (!ProviderName.StartsWith("SQLOLEDB.1", StringComparison.OrdinalIgnoreCase) && !ProviderName.StartsWith("SQLNCLI", StringComparison.OrdinalIgnoreCase))
            {
                throw (new ArgumentException("Only SQLOLEDB.1 or SQLNCLI providers are supported."));
            }
            // The Provider pair is stripped because the result goes to the .NET SQL client, which
            // does not accept that keyword. Every other pair is rebuilt and ends in ';'.
            ConnectionString = ConnectionStringManipulator.ProcessParameters(RawConnectionString, ConnectionStringManipulator.ProcessType.RemoveParameter, new string[] {"Provider"}, string.Empty);

			if (UseCache)
			{
				lock (CachedConnections.SyncRoot)
				{
					if (CachedConnections.Contains(Filename))
					{
						CachedConnections[Filename] = ConnectionString;
					}
					else
					{
						CachedConnections.Add(Filename, ConnectionString);
					}
				}
				FileInfo fi = new FileInfo(Filename);
				lock (CachedConnectionsLastWrite.SyncRoot)
				{
					if (CachedConnectionsLastWrite.Contains(Filename))
					{
						CachedConnectionsLastWrite[Filename] = fi.LastWriteTime;
					}
					else
					{
						CachedConnectionsLastWrite.Add(Filename, fi.LastWriteTime);
					}
				}
			}
			return ConnectionString;
			// returns the rest of the connection string
		}
		private static string GetConnectionStringFromFile(string Filename)
		{
			// The 4096 spaces only provide a writable buffer. GetPrivateProfileString writes into
			// this string in place and cuts off anything longer than 4096 characters.
			string connectionStrings = new string(' ', 4096);
			int CharacterCount = GetPrivateProfileString("oledb", null, null, connectionStrings, connectionStrings.Length, Filename);

			// PLEASE NOTE THAT THIS CODE WILL FAIL WHEN PASSWORDS CONTAIN WHITE SPACE CHARACTERS
			// There appears to be no way of obtaining a list of all the PPS keys for a particular
			// section unless they consist of no more than one TAB character.
			// More info: http://support.microsoft.com/kb/130825/en-us
			// In any case we are getting back the first element of this list which is ALWAYS "Provider"
			// because it appears first in the relevant section of the UDL file.

			if (CharacterCount == 0)
			{
				throw (new Win32Exception(Marshal.GetLastWin32Error(), string.Format("Invalid data link specified (1): {0}", Filename)));
			}

			// With a null key the buffer holds every key name, each ending in a NUL, followed by
			// one more NUL and then the untouched spaces of the buffer.
			List<string> connectionElements = new List<string>(connectionStrings.Split('\x00'));

			// this removes the last two lines of the .UDL file
			// [oledb]
			// ; Everything after this line is an OLE DB initstring

			connectionElements.RemoveRange(connectionElements.Count - 2, 2);

			// Only a single key is accepted under [oledb]. A section with no keys, or with more
			// than one, is rejected.
			if (connectionElements.Count != 1)
			{
				throw (new ArgumentException(string.Format("Invalid data link specified (2): {0}", Filename)));
			}

			CharacterCount = GetPrivateProfileString("oledb", connectionElements[0], null, connectionStrings, connectionStrings.Length, Filename);

			if (CharacterCount == 0)
			{
				throw (new Win32Exception(Marshal.GetLastWin32Error(), string.Format("Invalid data link specified (3): {0}", Filename)));
			}

			// The key named by the first call and the value from the second call are rejoined as
			// "key=value", so the caller gets back one full OLE DB init string.
			return string.Format("{0}={1}", connectionElements[0], connectionStrings.Substring(0, connectionStrings.IndexOf('\0')));
		}
		// Code follows to extract or replace the parameter elements buried within a connection string
		internal static class ConnectionStringManipulator
		{

			public enum ProcessType
			{
				ExtractParameter,
				RemoveParameter,
				ReplaceParameterValue
			}
			/// <summary>
			/// Walks the string one "key=value;" pair at a time. Keywords are compared
			/// case-insensitively against ParameterName, so any of several aliases can match.
			/// </summary>
			public static string ProcessParameters(string RawConnectionString, ProcessType Process, string[] ParameterName, string ReplacementParameterValue)
			{
				string Keyword;
				string Value;
				string FixedConnectionString = string.Empty;
				bool ParameterFound;
				bool InsideQuote;
				StringReader CharacterStream = new StringReader(RawConnectionString);
				int CurrentCharacter;

				ParameterFound = false;
				FixedConnectionString = string.Empty;
				InsideQuote = false;
				CurrentCharacter = CharacterStream.Read();

				// outer loop enumerates parameters
				while (CurrentCharacter != -1)
				{
					Keyword = "";
					Value = "";
					// inner loop enumerates characters, gathering Keyword until = char
					while (CurrentCharacter != -1)
					{
						Keyword += ((char)CurrentCharacter).ToString();
						if (CurrentCharacter == '=')
						{
							break;
						}
						CurrentCharacter = CharacterStream.Read();
					}
					Keyword = Keyword.Trim();
					// Skips the '=' that ended the keyword. If the keyword ran to the end of input
					// with no '=', Read returns -1 again and the value stays empty.
					CurrentCharacter = CharacterStream.Read();
					// inner loop enumerates characters, gathering Value until ; char
					while (CurrentCharacter != -1)
					{
						// A ';' inside double quotes is part of the value, so a quoted password
						// such as "a;b" is kept whole.
						if (CurrentCharacter == ';')
						{
							if (!InsideQuote)
							{
								break;
							}
							else
							{
								Value += ((char)CurrentCharacter).ToString();
							}
						}
						else if (CurrentCharacter == '\"')
						{
							// handle case where double quote is used to escape the text
							if (!InsideQuote)
							{
								InsideQuote = true;
								Value += ((char)CurrentCharacter).ToString();
							}
							else if (CharacterStream.Peek() != '\"')
							{
								InsideQuote = false;
								Value += ((char)CurrentCharacter).ToString();
							}
							else
							{
								// A doubled quote inside quotes is an escaped quote. Both
								// characters are kept, and the second one is consumed so it does
								// not close the quote.
								Value += ((char)CurrentCharacter).ToString();
								Value += ((char)CurrentCharacter).ToString();
								CurrentCharacter = CharacterStream.Read();
							}
						}
						else
						{
							Value += ((char)CurrentCharacter).ToString();
						}
						CurrentCharacter = CharacterStream.Read();
					}

					bool Match = false;
					for (int i = 0; i < ParameterName.Length; i++)
					{
						// Keyword still carries its trailing '=', so the name is compared with "="
						// appended. For example, "User Id=" matches "user id=".
						if (string.Compare(Keyword, ParameterName[i] + "=", true) == 0)
						{
							Match = true;
							break;
						}
					}
					if (!Match)
					{
						FixedConnectionString += Keyword + Value + ";";
					}
					else if (Process == ProcessType.ExtractParameter)
					{
						// One pair of surrounding quotes is removed from an extracted value.
						// Escaped inner quotes are still left doubled.
						if (Value.StartsWith("\"") && Value.EndsWith("\""))
						{
							return Value.Substring(1, Value.Length - 2);
						}
						return Value;
					}
					else if (Process == ProcessType.ReplaceParameterValue)
					{
						FixedConnectionString += Keyword + ReplacementParameterValue + ";";
						ParameterFound = true;
					}
					// Skips the ';' that ended the value before the next keyword is gathered.
					CurrentCharacter = CharacterStream.Read();
				}

				if (Process == ProcessType.ReplaceParameterValue)
				{
					if (ParameterFound)
					{
						return FixedConnectionString;
					}
					
					// When no key matched, the replacement is appended using the first name in
					// ParameterName.
					return FixedConnectionString + ParameterName[0] + "=" + ReplacementParameterValue + ";";
				}
				else if (Process == ProcessType.RemoveParameter)
				{
					return FixedConnectionString;
				}

				// Extract reaches this line only when no key matched, so callers receive an empty
				// string rather than null.
				return string.Empty;
			}
		}
	}
}
