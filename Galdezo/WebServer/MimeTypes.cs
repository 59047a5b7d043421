/*
 * Maps file extensions to MIME types through a case-insensitive dictionary filled once from a flat
 * pair table. GetMime takes the extension of a name or path and falls back to
 * application/octet-stream. Each extension gets its own MimeType instance, which is returned on
 * every lookup of that extension.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.WebServer
{
	public sealed class MimeType
	{
		public MimeType(string type)
		{
			Type = type;
		}

		public string Type { get; }
	}

	public static class MimeTypes
	{
		private static readonly MimeType Default = new MimeType("application/octet-stream");

		private static readonly Dictionary<string, MimeType> types = new Dictionary<string, MimeType>(StringComparer.OrdinalIgnoreCase);

		static MimeTypes()
		{
			// Even indexes hold an extension with its leading dot and the next index holds its
			// type; the loop below depends on this pairing and on an even length.
			string[] table =
			{
				".html", "text/html", ".htm", "text/html", ".css", "text/css", ".js", "application/javascript",
				".mjs", "application/javascript", ".json", "application/json", ".map", "application/json",
				".txt", "text/plain", ".log", "text/plain", ".xml", "application/xml", ".csv", "text/csv",
				".png", "image/png", ".jpg", "image/jpeg", ".jpeg", "image/jpeg", ".gif", "image/gif",
				".bmp", "image/bmp", ".ico", "image/x-icon", ".svg", "image/svg+xml", ".webp", "image/webp",
				".woff", "font/woff", ".woff2", "font/woff2", ".ttf", "font/ttf", ".otf", "font/otf",
				".eot", "application/vnd.ms-fontobject", ".wasm", "application/wasm", ".pdf", "application/pdf",
				".zip", "application/zip", ".gz", "application/gzip", ".7z", "application/x-7z-compressed",
				".exe", "application/vnd.microsoft.portable-executable", ".msi", "application/x-msi",
				".ps1", "text/plain", ".bat", "text/plain", ".cmd", "text/plain", ".sh", "application/x-sh",
				".mp4", "video/mp4", ".mp3", "audio/mpeg", ".wav", "audio/wav",
			};

			for (int i = 0; i < table.Length; i += 2)
			{
				// The indexer is used, so a repeated extension would replace the earlier entry
				// instead of throwing.
				types[table[i]] = new MimeType(table[i + 1]);
			}
		}

		/// <summary>The MIME type of a file name (or path) by its extension; application/octet-stream when unknown.</summary>
		public static MimeType GetMime(string fileName)
		{
			// Path.GetExtension keeps the dot, which matches the table keys, and the dictionary
			// ignores case. For example, "a/b.HTML" gives text/html, while a null or empty name
			// skips the lookup and gives the default.
			string extension = string.IsNullOrEmpty(fileName) ? null : Path.GetExtension(fileName);
			return extension != null && types.TryGetValue(extension, out MimeType type) ? type : Default;
		}
	}
}
