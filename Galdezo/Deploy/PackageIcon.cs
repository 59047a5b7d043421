namespace Galdezo.Deploy
{
	/// <summary>A workspace item's native icon that the user host keeps on the user's desktop, start menu or taskbar (user host <c>updateIcons</c>).</summary>
	public class PackageIcon
	{
		/// <summary>The workspace item the icon launches.</summary>
		public string ID;

		/// <summary>The icon's caption (file name of the shortcut).</summary>
		public string Name;

		/// <summary>What the icon opens: a file path or a URL.</summary>
		public string Target;

		public string Arguments;

		/// <summary>Local path of the icon image (.ico).</summary>
		public string Icon;

		public bool Desktop;

		public bool StartMenu;

		public bool Taskbar;
	}
}
