/*
 * Parses a Windows .lnk file directly with a BinaryReader, following the MS-SHLLINK layout, and
 * exposes the target path, description, working directory, arguments and icon location. The
 * constructor reads header fields at fixed offsets and skips the optional ID list. It takes the
 * target path from the LinkInfo block when that block has a local base path, then reads the string
 * fields, each present only when its flag bit is set. ReadAt and ReadZ move the stream position,
 * so the constructor moves back to the block's end afterwards.
 */
using System.IO;
using System.Text;

namespace Galdezo.Deploy
{
	/// <summary>A Windows shell link (.lnk), read from the file's own format (MS-SHLLINK), so it reads on every platform.</summary>
	public class Shortcut
	{
		private const uint HasLinkTargetIDList = 0x1, HasLinkInfo = 0x2, HasName = 0x4, HasRelativePath = 0x8, HasWorkingDir = 0x10, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;

		public string Path { get; }

		public string Description { get; }

		public string WorkingDirectory { get; }

		public string Arguments { get; }

		/// <summary>The icon location: file and index as "file,index" (the index only when the link names a file).</summary>
		public string Icon { get; }

		public Shortcut(string path)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
			{
				if (reader.ReadUInt32() != 0x4C)
					throw new InvalidDataException("Not a shell link: " + path);
				reader.BaseStream.Position = 0x14;
				uint flags = reader.ReadUInt32();
				reader.BaseStream.Position = 0x38;
				int iconIndex = reader.ReadInt32();
				// Moves past the fixed-size header, where the optional parts begin.
				reader.BaseStream.Position = 0x4C;
				if ((flags & HasLinkTargetIDList) != 0)
					reader.BaseStream.Position += reader.ReadUInt16();
				if ((flags & HasLinkInfo) != 0)
				{
					long start = reader.BaseStream.Position;
					uint size = reader.ReadUInt32();
					uint header = reader.ReadUInt32();
					uint infoFlags = reader.ReadUInt32();
					reader.ReadUInt32();
					uint localBasePath = reader.ReadUInt32();
					reader.ReadUInt32();
					uint commonPathSuffix = reader.ReadUInt32();
					// Bit 1 of the info flags marks a local base path. With an info header of at
					// least 0x24 bytes the Unicode offsets at 0x1C and 0x20 are used, else the
					// ANSI offsets read above.
					if ((infoFlags & 1) != 0)
					{
						string basePath = header >= 0x24 ? ReadZ(reader, start + ReadAt(reader, start + 0x1C), true) : ReadZ(reader, start + localBasePath, false);
						string suffix = header >= 0x24 ? ReadZ(reader, start + ReadAt(reader, start + 0x20), true) : ReadZ(reader, start + commonPathSuffix, false);
						Path = basePath + suffix;
					}
					// ReadZ left the position inside the block, so the next part is found from the
					// block's start plus its size.
					reader.BaseStream.Position = start + size;
				}
				bool unicode = (flags & IsUnicode) != 0;
				// These reads must stay in this order, because the string fields follow each other
				// in the file and each one present is read only when its flag bit is set.
				Description = (flags & HasName) != 0 ? ReadString(reader, unicode) : null;
				string relative = (flags & HasRelativePath) != 0 ? ReadString(reader, unicode) : null;
				WorkingDirectory = (flags & HasWorkingDir) != 0 ? ReadString(reader, unicode) : null;
				Arguments = (flags & HasArguments) != 0 ? ReadString(reader, unicode) : null;
				string icon = (flags & HasIconLocation) != 0 ? ReadString(reader, unicode) : null;
				// Without a LinkInfo path, the relative path is resolved against the folder of the
				// .lnk file itself.
				if (string.IsNullOrEmpty(Path) && relative != null)
					Path = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), relative));
				Icon = string.IsNullOrEmpty(icon) ? null : icon + "," + iconIndex;
			}
		}

		private static uint ReadAt(BinaryReader reader, long position)
		{
			reader.BaseStream.Position = position;
			return reader.ReadUInt32();
		}

		private static string ReadZ(BinaryReader reader, long position, bool unicode)
		{
			reader.BaseStream.Position = position;
			StringBuilder text = new StringBuilder();
			for (int c = unicode ? reader.ReadUInt16() : reader.ReadByte(); c != 0; c = unicode ? reader.ReadUInt16() : reader.ReadByte())
				text.Append((char)c);
			// Each ANSI byte became one char, so Latin-1 (code page 28591) turns the chars back
			// into the same bytes, which are then decoded with the system's default code page.
			return unicode ? text.ToString() : Encoding.Default.GetString(Encoding.GetEncoding(28591).GetBytes(text.ToString()));
		}

		private static string ReadString(BinaryReader reader, bool unicode)
		{
			// The count is in characters, so Unicode text takes twice as many bytes.
			int count = reader.ReadUInt16();
			return unicode ? Encoding.Unicode.GetString(reader.ReadBytes(count * 2)) : Encoding.Default.GetString(reader.ReadBytes(count));
		}
	}
}
