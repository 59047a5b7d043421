using System;
using System.Runtime.InteropServices;
using System.Text;
using Galdezo.Logger;

/// <summary>
/// Win32 calls of the UserHost. The two that run on a dialog's own thread (where nothing would catch a failure) answer as
/// "the main window"/"cancelled" where the platform lacks them (Mono off Windows).
/// </summary>
internal static class NativeMethods
{
	internal delegate bool EnumResourceNamesExDelegate(IntPtr hModule, IntPtr lpszType, IntPtr lpszName, IntPtr lParam);

	[DllImport("shell32.dll", EntryPoint = "#62", CharSet = CharSet.Unicode, SetLastError = true)]
	private static extern int PickIconDlgNative(IntPtr hwndOwner, StringBuilder lpstrFile, int nMaxFile, ref int lpdwIconIndex);

	[DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
	private static extern IntPtr GetConsoleWindowNative();

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern IntPtr FindResource(IntPtr hModule, IntPtr lpName, IntPtr lpType);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern IntPtr LoadResource(IntPtr hModule, IntPtr hResInfo);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern IntPtr LockResource(IntPtr hResData);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern uint SizeofResource(IntPtr hModule, IntPtr hResInfo);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern IntPtr LoadLibraryEx(string lpFileName, IntPtr hFile, uint dwFlags);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool FreeLibrary(IntPtr hModule);

	[DllImport("kernel32.dll", EntryPoint = "EnumResourceNamesW", CharSet = CharSet.Unicode, SetLastError = true)]
	internal static extern bool EnumResourceNamesEx(IntPtr hModule, IntPtr lpszType, EnumResourceNamesExDelegate lpEnumFunc, IntPtr lParam);

	/// <summary>The shell's icon picker (shell32 #62): 1 when the user chose an icon.</summary>
	internal static int PickIconDlg(IntPtr hwndOwner, StringBuilder lpstrFile, int nMaxFile, ref int lpdwIconIndex)
	{
		try
		{
			return PickIconDlgNative(hwndOwner, lpstrFile, nMaxFile, ref lpdwIconIndex);
		}
		catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
		{
			LogManager.Write(LogLevel.Warning, "The icon picker is not available on this platform: {0}", e.Message);
			return 0;
		}
	}

	internal static IntPtr GetConsoleWindow()
	{
		try
		{
			return GetConsoleWindowNative();
		}
		catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
		{
			// No console API (Mono off Windows): dialogs are owned by the host's main (tray) window instead.
			System.Windows.Forms.Form main = Galdezo.Deploy.UserHost.mainForm;
			return main != null && main.IsHandleCreated ? main.Handle : IntPtr.Zero;
		}
	}
}
