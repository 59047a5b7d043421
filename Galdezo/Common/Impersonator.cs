/*
 * Logs on with a network-only credential, impersonates the resulting token on the calling thread,
 * and undoes both in Dispose. The constructor and Dispose share _token: a nonzero value means
 * impersonation is active and the handle is still open.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace Galdezo.Common
{
	/// <summary>
	/// Runs the scope's network access under <c>credential</c> (Windows: LOGON32_LOGON_NEW_CREDENTIALS, so the local
	/// identity stays and remote shares see the credential). With no credential, or off Windows, the scope changes nothing.
	/// </summary>
	public sealed class Impersonator : IDisposable
	{
		private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
		private const int LOGON32_PROVIDER_WINNT50 = 3;
		private IntPtr _token = IntPtr.Zero;

		public Impersonator(NetworkCredential credential)
		{
			// With no credential, or off Windows, _token stays zero, so Dispose does nothing.
			if (credential == null || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return;
			}

			string user = credential.UserName;
			string domain = credential.Domain;
			// When Domain is empty, "DOM\name" is split into domain "DOM" and user "name"; a
			// leading slash (slash 0) leaves the name whole.
			int slash = user?.IndexOf('\\') ?? -1;

			if (string.IsNullOrEmpty(domain) && slash > 0)
			{
				domain = user.Substring(0, slash);
				user = user.Substring(slash + 1);
			}

			if (!LogonUser(user, string.IsNullOrEmpty(domain) ? null : domain, credential.Password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}

			if (!ImpersonateLoggedOnUser(_token))
			{
				// The error is read before CloseHandle, which can overwrite the last Win32 error.
				int error = Marshal.GetLastWin32Error();

				CloseHandle(_token);
				_token = IntPtr.Zero;

				throw new Win32Exception(error);
			}
		}

		public void Dispose()
		{
			if (_token != IntPtr.Zero)
			{
				// The thread reverts before the token is closed.
				RevertToSelf();
				CloseHandle(_token);
				_token = IntPtr.Zero;
			}
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool ImpersonateLoggedOnUser(IntPtr token);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool RevertToSelf();

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr handle);
	}
}
