/*
 * Sets who may use a file or folder from two permission levels. On Windows it replaces the access
 * list with rules for SYSTEM, Administrators and Users. Elsewhere it sets the Unix mode bits for
 * owner, group and others.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Galdezo.Agent.Shared
{
	public enum FileSystemPermissions
	{
		None,
		Read,
		Full
	}

	public static class FileSystemExtensions
	{
		// Restricts a file or folder to the owner (the service account / SYSTEM and Administrators on Windows) and everyone else.
		public static void Secure(this FileSystemInfo info, FileSystemPermissions ownerOrSystem, FileSystemPermissions others)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				if (info is DirectoryInfo directory)
				{
					DirectorySecurity security = new();

					// Container and object inheritance make the folder's rules apply to the files
					// and folders created under it.
					SetRules(security, ownerOrSystem, others, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
					directory.SetAccessControl(security);
				}
				else
				{
					FileSecurity security = new();

					SetRules(security, ownerOrSystem, others, InheritanceFlags.None);
					((FileInfo)info).SetAccessControl(security);
				}
			}
			else
			{
				bool folder = info is DirectoryInfo;

				// The owner bits are shifted by 6, and both group (3) and others (0) get the
				// others level. For example, Full and Read give 0755 on a folder and 0644 on a
				// file.
				File.SetUnixFileMode(info.FullName, Mode(ownerOrSystem, folder, 6) | Mode(others, folder, 3) | Mode(others, folder, 0));
			}
		}

		private static UnixFileMode Mode(FileSystemPermissions permissions, bool folder, int shift)
		{
			// Folders also get the execute bit so they can be entered. Full gives 7 (folder) or 6
			// (file), Read gives 5 or 4, and None gives 0.
			int bits = permissions switch
			{
				FileSystemPermissions.Full => folder ? 7 : 6,
				FileSystemPermissions.Read => folder ? 5 : 4,
				_ => 0
			};

			return (UnixFileMode)(bits << shift);
		}

		private static void SetRules(FileSystemSecurity security, FileSystemPermissions ownerOrSystem, FileSystemPermissions others, InheritanceFlags inheritance)
		{
			// Protecting the list and not keeping inherited rules leaves only the rules added
			// below.
			security.SetAccessRuleProtection(true, false);

			AddRule(security, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), ownerOrSystem, inheritance);
			AddRule(security, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), ownerOrSystem, inheritance);
			AddRule(security, new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), others, inheritance);
		}

		private static void AddRule(FileSystemSecurity security, SecurityIdentifier sid, FileSystemPermissions permissions, InheritanceFlags inheritance)
		{
			// None adds no rule, so that account gets no access from this list.
			if (permissions == FileSystemPermissions.None)
			{
				return;
			}

			FileSystemRights rights = permissions == FileSystemPermissions.Full ? FileSystemRights.FullControl : FileSystemRights.ReadAndExecute;

			security.AddAccessRule(new FileSystemAccessRule(sid, rights, inheritance, PropagationFlags.None, AccessControlType.Allow));
		}
	}
}
