using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Galdezo.Common
{
	public static class UriExtensions
	{
		/// <summary>
		/// Whether the URI is one of the servers: an entry is a URL (same scheme, host and port) or a host name in which
		/// <c>*</c> stands for any characters (any scheme and port).
		/// </summary>
		public static bool IsMatch(this Uri uri, IEnumerable<string> servers)
		{
			if (uri == null || servers == null)
				return false;
			foreach (string server in servers)
			{
				if (string.IsNullOrWhiteSpace(server))
					continue;
				if (server.Contains("://") && Uri.TryCreate(server.Trim(), UriKind.Absolute, out Uri entry))
				{
					if (string.Equals(entry.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && entry.Port == uri.Port)
						return true;
				}
				else if (Regex.IsMatch(uri.Host, "^" + Regex.Escape(server.Trim()).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase))
				{
					return true;
				}
			}
			return false;
		}
	}
}
