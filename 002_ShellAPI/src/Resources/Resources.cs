using System.Drawing;

namespace Galdezo.ShellAPI.Resources
{
	// The program's resources: its icon (a blank placeholder; the art was not shipped).
	internal static class Resources
	{
		internal static Icon Icon
		{
			get
			{
				using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Galdezo.ShellAPI.Resources.Icon.ico"))
				{
					return new Icon(stream);
				}
			}
		}
	}
}
