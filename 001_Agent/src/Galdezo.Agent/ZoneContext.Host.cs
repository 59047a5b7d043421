using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Deploy;
using Galdezo.WebServer;

namespace Galdezo.Agent
{
	public partial class ZoneContext
	{
		// The session of a local HTTP request: the primary zone's context of the user whose process opened the connection.
		public static ZoneContext Get(HttpRequest request)
		{
			// With no zone, this throws an error carrying 503.
			ZoneInfo zone = Zones.Primary ?? throw new GaldezoException(HttpStatusCode.ServiceUnavailable, "No zone is available.");
			UserContext user = ConnectionOwner(request.RemoteEndPoint);

			string named = request.Headers["X-Galdezo-Session"]; // a request may name a user session (an id of "sessions") whose user host runs under the request's own account
			if (named != null)
			{
				// A named session must be owned by the same account as the connection. A
				// non-numeric id or no match gives 401, and the last listed session wins when
				// several share the id.
				return (int.TryParse(named, out int id) ? UserSessions.List().LastOrDefault(s => s.ID == id && user != null && user.Equals(s.Owner))?.GetContext() : null) ?? throw new Galdezo.Rest.RestException(HttpStatusCode.Unauthorized, "SessionNotFoundOrExpired", "The session " + named + " was not found or has expired.");
			}

			// The lookup order is the owner's user session, then the zone context of the owner. An
			// unidentified owner gives 401.
			return UserSessions.Find(user)?.GetContext() ?? zone.GetContext(user ?? throw new Galdezo.Rest.RestException(HttpStatusCode.Unauthorized, "SessionNotFoundOrExpired", "Unable to identify the user of the request."));
		}

		// The account whose process opened a loopback connection (named by its client end point).
		internal static UserContext ConnectionOwner(IPEndPoint remote)
		{
			return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WindowsConnectionOwner(remote) : UnixConnectionOwner(remote);
		}

		// Linux: the owner (uid) of the client socket (its port, connected to the loopback) in /proc/net/tcp[6], named through /etc/passwd.
		private static UserContext UnixConnectionOwner(IPEndPoint remote)
		{
			foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
			{
				if (!File.Exists(table))
				{
					continue;
				}

				foreach (string line in File.ReadLines(table))
				{
					string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

					// Field 1 is the local address:port and field 2 the remote address. The remote
					// side must be the loopback, in IPv4 or IPv4-mapped IPv6 form. Field 7 is the
					// uid.
					if (fields.Length > 7 && fields[1].Contains(':') && Port(fields[1]) == remote.Port && (fields[2].StartsWith("0100007F:") || fields[2].StartsWith("0000000000000000FFFF00000100007F:")))
					{
						string uid = fields[7];
						// A uid missing from /etc/passwd keeps the numeric uid as its name.
						string name = uid;

						foreach (string entry in File.ReadLines("/etc/passwd"))
						{
							string[] account = entry.Split(':');

							if (account.Length > 2 && account[2] == uid)
							{
								name = account[0];
								break;
							}
						}

						return new UserContext(0, null, uid, name, CultureInfo.CurrentCulture.Name);
					}
				}
			}

			return null;
		}

		private static int Port(string endPoint)
		{
			// The port is hex after the last colon, so "0100007F:1F90" gives 0x1F90 = 8080.
			return int.Parse(endPoint.Substring(endPoint.LastIndexOf(':') + 1), NumberStyles.HexNumber);
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct TcpRow
		{
			public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort, OwningPid;
		}

		[DllImport("iphlpapi.dll")]
		private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);

		[DllImport("kernel32.dll")]
		private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

		[DllImport("wtsapi32.dll", CharSet = CharSet.Unicode)]
		private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

		[DllImport("wtsapi32.dll")]
		private static extern void WTSFreeMemory(IntPtr memory);

		// Windows: the process owning the client port (TCP_TABLE_OWNER_PID_ALL), its session and that session's user.
		private static UserContext WindowsConnectionOwner(IPEndPoint remote)
		{
			int size = 0;

			// The first call, with no buffer, only reports the size needed. If the table grows
			// before the second call, that call fails and null is returned. Family 2 is AF_INET,
			// so only IPv4 connections are found.
			GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 5, 0);

			IntPtr buffer = Marshal.AllocHGlobal(size);

			try
			{
				if (GetExtendedTcpTable(buffer, ref size, false, 2, 5, 0) != 0)
				{
					return null;
				}

				int count = Marshal.ReadInt32(buffer);

				for (int i = 0; i < count; i++)
				{
					// Rows follow the 4-byte count, each six uints (24 bytes) long, so row i
					// starts at offset 4 + 24 * i.
					TcpRow row = Marshal.PtrToStructure<TcpRow>(buffer + 4 + i * Marshal.SizeOf<TcpRow>());

					// The port sits in network byte order in the low 16 bits, so stored 0x901F
					// reads as 0x1F90 = 8080. Only the local port is compared, and the first
					// matching row wins.
					if ((ushort)IPAddress.NetworkToHostOrder((short)row.LocalPort) == remote.Port && ProcessIdToSessionId(row.OwningPid, out uint session) && WTSQuerySessionInformation(IntPtr.Zero, session, 5, out IntPtr name, out _))
					{
						string user = Marshal.PtrToStringUni(name);

						WTSFreeMemory(name);

						return new UserContext((int)session, null, null, user, CultureInfo.CurrentCulture.Name);
					}
				}

				return null;
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}
	}
}
