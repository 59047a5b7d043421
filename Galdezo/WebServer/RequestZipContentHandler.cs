/*
 * Serves files from a zip archive held fully in memory. Reload reads every file entry into a
 * case-insensitive map keyed by its forward-slash path. OpenContent answers from that map, trying
 * the path itself and then its index.html. The base class is given a null folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Galdezo.Logger;
using Galdezo.WebServer.RequestSecurity;

namespace Galdezo.WebServer
{
	/// <summary>Serves the files of a zip archive below a URL path; <see cref="Reload"/> reads the archive again.</summary>
	public class RequestZipContentHandler : RequestContentHandler
	{
		private readonly string zipPath;
		private Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

		public RequestZipContentHandler(string urlPath, string zipPath, Handler security) : base(urlPath, null, security)
		{
			this.zipPath = zipPath;
			Reload();
		}

		/// <summary>Whether the archive was read.</summary>
		public bool Available { get; private set; }

		public void Reload()
		{
			var loaded = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
			bool available = false;
			try
			{
				if (File.Exists(zipPath))
				{
					using (ZipArchive zip = ZipFile.OpenRead(zipPath))
					{
						foreach (ZipArchiveEntry entry in zip.Entries)
						{
							// An empty Name marks a folder entry, which holds no data.
							if (entry.Name.Length == 0)
							{
								continue;
							}

							using (Stream input = entry.Open())
							using (var memory = new MemoryStream())
							{
								input.CopyTo(memory);
								// Keys use forward slashes with no leading one, to match
								// GetRelativePath output; e.g. "ui\app.js" becomes "ui/app.js".
								loaded[entry.FullName.Replace('\\', '/').TrimStart('/')] = memory.ToArray();
							}
						}
					}

					available = true;
				}
			}
			catch (Exception e)
			{
				LogManager.Write(LogLevel.Error, "Failed to read " + zipPath, e);
			}

			// The new map replaces the old one in a single assignment, so requests already running
			// keep the old map. After an error, the entries read before it are still published,
			// while Available stays false.
			entries = loaded;
			Available = available;
		}

		protected override Stream OpenContent(string relativePath)
		{
			// Read once into a local so that both lookups use the same map even if Reload replaces
			// it in between.
			Dictionary<string, byte[]> current = entries;
			if (current.TryGetValue(relativePath, out byte[] data) ||
				current.TryGetValue(relativePath.TrimEnd('/') + "/index.html", out data))
			{
				// A read-only stream over the shared bytes; the array is not copied for each
				// request.
				return new MemoryStream(data, false);
			}

			return null;
		}
	}
}
