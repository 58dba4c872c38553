/*
 * Grants one account right by resolving the account name to a binary SID, opening the local LSA
 * policy and adding the right to that SID. LookupSid sizes its buffers with a first call to
 * LookupAccountNameW and fills them with a second; ScmWrapper also calls it. The LSA calls return
 * NTSTATUS codes, which Check turns into a Win32Exception when nonzero, while LookupSid throws
 * from the thread's last error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BelveTia.CustomActions
{
	/// <summary>
	/// Grants account rights through the Local Security Authority.
	/// </summary>
	internal static class Lsa
	{
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct LSA_UNICODE_STRING
		{
			public ushort Length;
			public ushort MaximumLength;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string Buffer;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct LSA_OBJECT_ATTRIBUTES
		{
			public int Length;
			public IntPtr RootDirectory;
			public IntPtr ObjectName;
			public uint Attributes;
			public IntPtr SecurityDescriptor;
			public IntPtr SecurityQualityOfService;
		}

		private const uint POLICY_CREATE_ACCOUNT = 0x00000010;
		private const uint POLICY_LOOKUP_NAMES = 0x00000800;

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupAccountNameW")]
		private static extern bool LookupAccountName(string lpSystemName, string lpAccountName, byte[] Sid, ref uint cbSid,
			StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out int peUse);

		[DllImport("advapi32.dll")]
		private static extern uint LsaOpenPolicy(IntPtr SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, uint DesiredAccess, out IntPtr PolicyHandle);

		[DllImport("advapi32.dll")]
		private static extern uint LsaAddAccountRights(IntPtr PolicyHandle, byte[] AccountSid, LSA_UNICODE_STRING[] UserRights, uint CountOfRights);

		[DllImport("advapi32.dll")]
		private static extern uint LsaClose(IntPtr ObjectHandle);

		[DllImport("advapi32.dll")]
		private static extern int LsaNtStatusToWinError(uint Status);

		/// <summary>
		/// Grants the account one right or privilege, such as "SeBatchLogonRight". A failure throws.
		/// </summary>
		public static void AddPrivileges(string account, string right)
		{
			byte[] sid = LookupSid(account);
			LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
			// LsaOpenPolicy takes the attributes structure zeroed apart from its size, which is
			// why only Length is set.
			attributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
			IntPtr policy;
			Check(LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policy));
			try
			{
				LSA_UNICODE_STRING[] rights = { new LSA_UNICODE_STRING {
					// Length and MaximumLength count bytes of UTF-16 text, and the maximum also
					// covers the terminating null: for "SeBatchLogonRight" (17 characters) they
					// are 34 and 36.
					Buffer = right, Length = (ushort)(right.Length * 2), MaximumLength = (ushort)((right.Length + 1) * 2) } };
				Check(LsaAddAccountRights(policy, sid, rights, 1));
			}
			finally
			{
				// The handle is closed in finally, so a failed grant doesn't leak it; a failed
				// open throws before try is entered.
				LsaClose(policy);
			}
		}

		private static void Check(uint status)
		{
			if (status != 0)
				throw new Win32Exception(LsaNtStatusToWinError(status));
		}

		/// <summary>
		/// The SID of an account of this machine or its domain, such as "DOMAIN\user".
		/// </summary>
		internal static byte[] LookupSid(string account)
		{
			uint sidSize = 0, domainSize = 0;
			int use;
			// This call passes no buffers, so it fails and only reports the SID size in bytes and
			// the domain size in characters; an unknown account leaves both at zero, and the
			// second call then throws.
			LookupAccountName(null, account, null, ref sidSize, null, ref domainSize, out use);
			byte[] sid = new byte[sidSize];
			StringBuilder domain = new StringBuilder((int)domainSize + 1);
			if (!LookupAccountName(null, account, sid, ref sidSize, domain, ref domainSize, out use))
				throw new Win32Exception(Marshal.GetLastWin32Error());
			return sid;
		}
	}
}
