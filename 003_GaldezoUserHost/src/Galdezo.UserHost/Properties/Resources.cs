using System.Drawing;
using System.IO;

namespace Galdezo.UserHost.Properties
{
	/// <summary>The UserHost's resources: the texts of the Credential window and the application icon (a blank placeholder).</summary>
	internal static class Resources
	{
		internal const string CREDENTIAL_WINDOW_USER_NAME_TITLE = "Enter your user name and password";
		internal const string CREDENTIAL_WINDOW_PASSWORD_TITLE = "Enter your password";
		internal const string CREDENTIAL_WINDOW_LABEL_PASSWORD = "Password:";
		internal const string CREDENTIAL_WINDOW_LABEL_USERNAME = "Username:";

		private static Icon icon;

		/// <summary>The application icon: a blank 16x16 placeholder.</summary>
		internal static Icon AppIcon
		{
			// Built on first use. Two threads reading it at the same moment may each build an
			// icon.
			get { return icon ?? (icon = BlankIcon(16)); }
		}

		// An .ico of one transparent 32-bit image: ICONDIR, ICONDIRENTRY, BITMAPINFOHEADER, pixels, AND mask.
		private static Icon BlankIcon(int size)
		{
			// For size 16: pixels = 16*16*4 = 1024 bytes. Each mask row is padded to 4 bytes, so
			// mask = 16*4 = 64. image = 40 + 1024 + 64 = 1128.
			int pixels = size * size * 4, mask = size * ((size + 31) / 32 * 4), image = 40 + pixels + mask;
			using (MemoryStream stream = new MemoryStream())
			using (BinaryWriter writer = new BinaryWriter(stream))
			{
				writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
				writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
				// 22 is the image's offset: a 6-byte ICONDIR plus one 16-byte ICONDIRENTRY.
				writer.Write((short)1); writer.Write((short)32); writer.Write(image); writer.Write(22);
				// The height is written doubled, because the bitmap covers both the color image
				// and the AND mask.
				writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
				writer.Write(0); writer.Write(pixels + mask); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
				writer.Write(new byte[pixels]);
				byte[] and = new byte[mask];
				for (int i = 0; i < and.Length; i++)
					and[i] = 0xFF;
				writer.Write(and);
				writer.Flush();
				stream.Position = 0;
				return new Icon(stream);
			}
		}
	}
}
