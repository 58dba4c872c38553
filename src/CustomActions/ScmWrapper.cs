/*
 * Gives an account start, stop and interrogate access to one service by reading the service's
 * DACL, appending an allow entry for the account's SID and writing the DACL back. The SID comes
 * from Lsa.LookupSid. The service control manager and the service are opened in that order and
 * closed in reverse in finally. A Win32Exception from any step, including LookupSid, becomes a
 * false return with a message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Changes the security of services through the service control manager.
	/// </summary>
	internal static class ScmWrapper
	{
		private const uint SC_MANAGER_CONNECT = 0x0001;
		private const uint READ_CONTROL = 0x00020000;
		private const uint WRITE_DAC = 0x00040000;
		private const int SERVICE_START = 0x0010;
		private const int SERVICE_STOP = 0x0020;
		private const int SERVICE_INTERROGATE = 0x0080;
		private const uint DACL_SECURITY_INFORMATION = 0x00000004;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
		private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
		private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool QueryServiceObjectSecurity(IntPtr hService, uint dwSecurityInformation, byte[] lpSecurityDescriptor, uint cbBufSize, out uint pcbBytesNeeded);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool SetServiceObjectSecurity(IntPtr hService, uint dwSecurityInformation, byte[] lpSecurityDescriptor);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CloseServiceHandle(IntPtr hSCObject);

		/// <summary>
		/// Adds an entry to the service's DACL that allows the account to start, stop and
		/// interrogate it. Returns false with the reason when it can't.
		/// </summary>
		public static bool GrantStartStopToUser(string account, string serviceName, out string message)
		{
			IntPtr manager = IntPtr.Zero, service = IntPtr.Zero;
			try
			{
				SecurityIdentifier sid = new SecurityIdentifier(Lsa.LookupSid(account), 0);
				manager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
				if (manager == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());
				// READ_CONTROL lets the DACL be read and WRITE_DAC lets it be written back, and
				// the method needs no other rights.
				service = OpenService(manager, serviceName, READ_CONTROL | WRITE_DAC);
				if (service == IntPtr.Zero)
					throw new Win32Exception(Marshal.GetLastWin32Error());

				uint needed;
				// This sizing call passes an empty buffer, so it fails but sets needed to the
				// descriptor's size, which the next call then fills.
				QueryServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, new byte[0], 0, out needed);
				byte[] buffer = new byte[needed];
				if (!QueryServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, buffer, needed, out needed))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				RawSecurityDescriptor descriptor = new RawSecurityDescriptor(buffer, 0);
				RawAcl dacl = descriptor.DiscretionaryAcl;
				// The entry goes at the end of the ACL, after any deny entries already there, so
				// an existing deny for the account still wins. A repeated call adds another
				// identical entry.
				dacl.InsertAce(dacl.Count, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed,
					SERVICE_START | SERVICE_STOP | SERVICE_INTERROGATE, sid, false, null));
				// The descriptor is serialized again at its new length, because the added entry
				// makes it longer than the buffer that was read.
				byte[] updated = new byte[descriptor.BinaryLength];
				descriptor.GetBinaryForm(updated, 0);
				if (!SetServiceObjectSecurity(service, DACL_SECURITY_INFORMATION, updated))
					throw new Win32Exception(Marshal.GetLastWin32Error());

				message = string.Empty;
				return true;
			}
			catch (Win32Exception ex)
			{
				message = string.Format("Could not grant start and stop of {0} to {1}: {2}", serviceName, account, ex.Message);
				return false;
			}
			finally
			{
				// Each handle is closed only if it was opened, the service before the manager.
				if (service != IntPtr.Zero)
					CloseServiceHandle(service);
				if (manager != IntPtr.Zero)
					CloseServiceHandle(manager);
			}
		}
	}
}
