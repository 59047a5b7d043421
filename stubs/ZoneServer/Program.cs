// Stand-in for the Galdezo zone server (the real zone server commands other machines and is not rebuilt).
// It serves the Galdezo.API.Server.V2 calls the agent makes, computed from a zone data file (JSON) and a
// content folder; the zone file is read again whenever it changes.
//   usage: ZoneServer [port=5810] [zone file=sample-zone.json] [content folder=<zone file folder>/sample-content]
// Paths (JSON bodies; "Authorization: Bearer <token>" from register/authenticate):
//   POST api/v2/agent/register          RegisterRequest -> RegisterResponse   (token must be one of registrationTokens)
//   POST api/v2/agent/authenticate      AuthenticateRequest -> RegisterResponse
//   POST api/v2/agent/refresh           RefreshRequest -> RefreshResponse     (parts chosen by flags and user)
//   GET  api/v2/content/{id}            content file (also GET content/{id}?authorize=<contentAuthString> as content server)
//   POST api/v2/content?name=<name>     body = file -> UploadResponse (kept under the temp folder)
//   POST api/v2/agent/events            list of event messages;  GET lists the events received
//   POST api/v2/agent/actions/execute   {actionId, sessionId} of a context-manager action
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Galdezo.Agent;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Galdezo.API.Server.V2.Common;
using Galdezo.API.Server.V2.Common.Requests;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.ZoneServer
{
	/// <summary>The zone data file.</summary>
	public class ZoneFile
	{
		public Guid id;
		public string name;
		/// <summary>Secret the device secrets, keys and tokens are derived from.</summary>
		public string secret = "zone-secret";
		public List<string> registrationTokens = new List<string>();
		public List<Package3> packages = new List<Package3>();
		public List<RefreshDeploymentResponse> deployments = new List<RefreshDeploymentResponse>();
		public List<ZoneItem> workspaceItems = new List<ZoneItem>();
		public List<ResponseUserTeam> teams = new List<ResponseUserTeam>();
		public List<RefreshSetting> settings = new List<RefreshSetting>();
		public Dictionary<string, List<RefreshSetting>> userSettings = new Dictionary<string, List<RefreshSetting>>(StringComparer.OrdinalIgnoreCase);
		public List<Variable> variables = new List<Variable>();
		public Dictionary<string, List<Variable>> userVariables = new Dictionary<string, List<Variable>>(StringComparer.OrdinalIgnoreCase);
		public List<RefreshCredentialResponse> credentials = new List<RefreshCredentialResponse>();
		public List<RefreshContextResponse> contexts = new List<RefreshContextResponse>();
		public Guid? context;
		public List<RefreshContentServerResponse> contentServers = new List<RefreshContentServerResponse>();
		public string contentAuthString;
		/// <summary>Content files: id and file name in the content folder (size and hash are computed; a hash given here is sent instead).</summary>
		public List<Galdezo.API.Server.V2.Common.Content> contents = new List<Galdezo.API.Server.V2.Common.Content>();
	}

	/// <summary>A workspace item of the zone file: the item of a package, for all users or the listed ones.</summary>
	public class ZoneItem : RefreshWorkspaceItemResponse
	{
		public List<string> users;
	}

	public static class Program
	{
		static string zonePath, contentPath;
		static ZoneFile zone;
		static DateTime zoneTime;
		static readonly List<JToken> events = new List<JToken>();
		static readonly Dictionary<Guid, string> uploads = new Dictionary<Guid, string>();
		static readonly JsonSerializerSettings settings = Session.Settings;

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 5810;
			zonePath = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "sample-zone.json"));
			contentPath = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(Path.GetDirectoryName(zonePath), "sample-content"));
			Zone();

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Zone stand-in for \"{0}\" ({1}) on http://127.0.0.1:{2}/, content from {3}", zone.name, zonePath, port, contentPath);

			while (listener.IsListening)
			{
				HttpListenerContext context = listener.GetContext();
				System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(context));
			}
			return 0;
		}

		/// <summary>The zone data, read again when the file changed.</summary>
		static ZoneFile Zone()
		{
			lock (events)
			{
				DateTime time = File.GetLastWriteTimeUtc(zonePath);
				if (zone == null || time != zoneTime)
				{
					zone = JsonConvert.DeserializeObject<ZoneFile>(File.ReadAllText(zonePath), settings);
					zoneTime = time;
					Console.WriteLine("Zone file read: {0} packages, {1} deployments, {2} items", zone.packages.Count, zone.deployments.Count, zone.workspaceItems.Count);
				}
				return zone;
			}
		}

		static void Serve(HttpListenerContext context)
		{
			HttpListenerRequest request = context.Request;
			HttpListenerResponse response = context.Response;
			string path = request.Url.AbsolutePath.Trim('/');
			try
			{
				ZoneFile z = Zone();
				Console.WriteLine("{0} {1}", request.HttpMethod, request.Url.PathAndQuery);
				if (path == Session.RegisterPath && request.HttpMethod == "POST")
				{
					RegisterRequest body = Read<RegisterRequest>(request);
					if (body.token == null || !z.registrationTokens.Contains(body.token))
						throw new HttpError(401, "registration token not accepted");
					Write(response, Credentials(z, DeviceId(z, body)));
				}
				else if (path == Session.AuthenticatePath && request.HttpMethod == "POST")
				{
					AuthenticateRequest body = Read<AuthenticateRequest>(request);
					if (body.deviceSecret != Derive(z, "secret", body.deviceId))
						throw new HttpError(401, "device not known");
					Write(response, Credentials(z, body.deviceId));
				}
				else if (path == Session.RefreshPath && request.HttpMethod == "POST")
				{
					Guid device = Device(z, request);
					Write(response, Refresh(z, device, Read<RefreshRequest>(request)));
				}
				else if (path == Session.EventsPath)
				{
					Device(z, request);
					lock (events)
					{
						if (request.HttpMethod == "POST")
						{
							JToken body = JToken.Parse(ReadText(request));
							events.AddRange(body is JArray list ? list : new JArray(body));
							response.StatusCode = 204;
						}
						else
							Write(response, events);
					}
				}
				else if (path == Session.ExecutePath && request.HttpMethod == "POST")
				{
					Device(z, request);
					JObject body = JObject.Parse(ReadText(request));
					Guid actionId = body.Value<string>("actionId") is string s ? Guid.Parse(s) : Guid.Empty;
					Package3 package = z.packages.FirstOrDefault(p => p.actionSets.Any(a => a.actions.Any(x => x.actionId == actionId)));
					if (package == null)
						throw new HttpError(404, "no action " + actionId);
					JObject executed = new JObject { ["type"] = "ActionExecuted", ["actionId"] = actionId, ["packageId"] = package.id, ["sessionId"] = body["sessionId"], ["created"] = DateTime.UtcNow };
					lock (events)
						events.Add(executed);
					Write(response, executed);
				}
				else if (path == Session.ContentPath && request.HttpMethod == "POST")
				{
					Device(z, request);
					Write(response, Upload(request));
				}
				else if ((path.StartsWith(Session.ContentPath + "/") || path.StartsWith("content/")) && request.HttpMethod == "GET")
				{
					if (path.StartsWith("content/"))
					{
						if (z.contentAuthString != null && request.QueryString["authorize"] != z.contentAuthString)
							throw new HttpError(401, "content not authorized");
					}
					else
						Device(z, request);
					Download(z, Guid.Parse(path.Substring(path.LastIndexOf('/') + 1)), response);
				}
				else
					throw new HttpError(404, "no such call");
			}
			catch (HttpError e)
			{
				Error(response, e.Status, e.Message);
			}
			catch (Exception e)
			{
				Error(response, 400, e.Message);
			}
			finally
			{
				try { response.Close(); } catch { }
			}
		}

		class HttpError : Exception
		{
			public readonly int Status;
			public HttpError(int status, string message) : base(message) { Status = status; }
		}

		static void Error(HttpListenerResponse response, int status, string message)
		{
			Console.WriteLine("  -> {0} {1}", status, message);
			try
			{
				response.StatusCode = status;
				Write(response, new { error = message });
			}
			catch { }
		}

		static string ReadText(HttpListenerRequest request)
		{
			using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
				return reader.ReadToEnd();
		}

		static T Read<T>(HttpListenerRequest request)
		{
			return JsonConvert.DeserializeObject<T>(ReadText(request), settings) ?? throw new HttpError(400, "no body");
		}

		static void Write(HttpListenerResponse response, object value)
		{
			byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, settings));
			response.ContentType = "application/json";
			response.ContentLength64 = data.Length;
			response.OutputStream.Write(data, 0, data.Length);
		}

		static string Derive(ZoneFile z, string purpose, Guid device)
		{
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(z.secret)))
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(purpose + ":" + device))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		}

		/// <summary>The same device name always registers as the same device.</summary>
		static Guid DeviceId(ZoneFile z, RegisterRequest body)
		{
			string name = (body.inventory as JObject)?.Value<string>("Name") ?? Guid.NewGuid().ToString();
			using (MD5 md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(z.id + ":" + name.ToLowerInvariant())));
		}

		static RegisterResponse Credentials(ZoneFile z, Guid device)
		{
			return new RegisterResponse
			{
				deviceId = device,
				deviceSecret = Derive(z, "secret", device),
				zoneId = z.id,
				deviceKeyId = device,
				deviceKey = Derive(z, "key", device),
				token = device.ToString("N") + "." + Derive(z, "token", device)
			};
		}

		/// <summary>The device of the request's bearer token (401 when there is none or it is not this zone's).</summary>
		static Guid Device(ZoneFile z, HttpListenerRequest request)
		{
			string auth = request.Headers["Authorization"] ?? "";
			string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
			int dot = token.IndexOf('.');
			if (dot > 0 && Guid.TryParse(token.Substring(0, dot), out Guid device) && token.Substring(dot + 1) == Derive(z, "token", device))
				return device;
			throw new HttpError(401, "not authenticated");
		}

		static RefreshResponse Refresh(ZoneFile z, Guid device, RefreshRequest request)
		{
			RefreshFlags f = request.flags;
			string user = request.user;
			RefreshResponse answer = new RefreshResponse { zoneId = z.id, zoneName = z.name, contactedAt = DateTime.UtcNow };
			if ((f & RefreshFlags.PACKAGES) != 0)
				answer.packages = z.packages.Select(p => Linked(z, p)).ToList();
			if ((f & RefreshFlags.DEPLOYMENTS) != 0)
				answer.deployments = z.deployments;
			if ((f & (RefreshFlags.SETTINGS | RefreshFlags.USER_SETTINGS)) != 0)
				answer.settings = Merge(z.settings, user != null && z.userSettings.TryGetValue(user, out var us) ? us : null, s => s.id);
			if ((f & RefreshFlags.CONTEXTS) != 0)
			{
				answer.contexts = z.contexts;
				answer.context = z.context;
			}
			if ((f & RefreshFlags.CONTENT_SERVERS) != 0)
			{
				answer.contentServers = z.contentServers;
				answer.contentAuthString = z.contentAuthString;
			}
			if ((f & RefreshFlags.WORKSPACE_ITEMS) != 0)
				answer.workspaceItems = z.workspaceItems.Where(i => i.users == null || (user != null && i.users.Contains(user, StringComparer.OrdinalIgnoreCase))).Select(i => Item(z, i)).ToList();
			if ((f & RefreshFlags.TEAMS) != 0)
				answer.teams = z.teams;
			if ((f & RefreshFlags.VARIABLES) != 0)
				answer.variables = new VariableSet { variables = Merge(z.variables, user != null && z.userVariables.TryGetValue(user, out var uv) ? uv : null, v => v.Key) };
			if ((f & RefreshFlags.CREDENTIALS) != 0)
			{
				string key = Derive(z, "key", device);
				answer.credentials = z.credentials.Select(c => new RefreshCredentialResponse
				{
					credentialId = c.credentialId, type = c.type, requireUsername = c.requireUsername, name = c.name,
					username = c.username, customUsername = c.customUsername, password = Encryption.Encrypt(device.ToString(), key, c.password)
				}).ToList();
			}
			return answer;
		}

		/// <summary>Zone-wide entries, replaced by the user's entries of the same key.</summary>
		static List<T> Merge<T>(List<T> all, List<T> user, Func<T, string> key)
		{
			Dictionary<string, T> merged = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
			foreach (T entry in all.Concat(user ?? new List<T>()))
				merged[key(entry)] = entry;
			return merged.Values.ToList();
		}

		/// <summary>A workspace item with its snapshot and source taken from its package.</summary>
		static RefreshWorkspaceItemResponse Item(ZoneFile z, ZoneItem item)
		{
			RefreshWorkspaceItemResponse answer = JsonConvert.DeserializeObject<RefreshWorkspaceItemResponse>(JsonConvert.SerializeObject(item, settings), settings);
			Package3 package = z.packages.FirstOrDefault(p => p.id == item.id);
			if (package != null)
			{
				answer.name = answer.name ?? package.name;
				answer.offline = answer.offline || package.offline;
				answer.snapshot = new RefreshWorkspaceItemSnapshotResponse { id = package.version.id, name = package.name, stage = package.stage, version = package.version.version, createdAt = item.createdAt };
				answer.source = new RefreshWorkspaceItemSource { id = package.id, type = EntityType.Package };
			}
			answer.position = answer.position ?? z.workspaceItems.IndexOf(item);
			return answer;
		}

		/// <summary>A package whose file links (of actions and filters) carry the content entity (file name, size, sha256) of the content folder.</summary>
		static Package3 Linked(ZoneFile z, Package3 package)
		{
			Package3 answer = JsonConvert.DeserializeObject<Package3>(JsonConvert.SerializeObject(package, settings), settings);
			IEnumerable<EntityAttribute> attributes = answer.actionSets.SelectMany(a => a.actions).Where(a => a.attributes != null).SelectMany(a => a.attributes);
			foreach (EntityAttribute attribute in attributes.Where(a => a.link.HasValue && a.type == EntityAttributeType.File))
			{
				string file = ContentFile(z, attribute.link.Value);
				if (file == null) continue;
				attribute.entity = new Dictionary<string, object> { ["filename"] = Path.GetFileName(file), ["size"] = new FileInfo(file).Length, ["hash"] = z.contents.FirstOrDefault(c => c.id == attribute.link.Value)?.hash ?? Hash(file) };
			}
			// Filters name their files by Link attributes, with the entity keys Filter.cs reads.
			IEnumerable<Filters> filters = new[] { answer.filters }.Concat(answer.actionSets.Select(a => a.filters)).Concat(answer.actionSets.SelectMany(a => a.actions).Select(a => a.filters));
			foreach (EntityAttribute attribute in filters.Where(f => f != null).SelectMany(f => f.filterSets).SelectMany(f => f.filters).Where(f => f.attributes != null).SelectMany(f => f.attributes).Where(a => a.link.HasValue && a.type == EntityAttributeType.Link))
			{
				string file = ContentFile(z, attribute.link.Value);
				if (file == null) continue;
				attribute.entity = new Dictionary<string, object> { ["file-name"] = Path.GetFileName(file), ["file-size"] = new FileInfo(file).Length, ["content-hash"] = Hash(file) };
			}
			return answer;
		}

		static string ContentFile(ZoneFile z, Guid id)
		{
			lock (uploads)
				if (uploads.TryGetValue(id, out string uploaded))
					return uploaded;
			Galdezo.API.Server.V2.Common.Content content = z.contents.FirstOrDefault(c => c.id == id);
			string file = content == null ? null : Path.Combine(contentPath, content.filename);
			return file != null && File.Exists(file) ? file : null;
		}

		static string Hash(string file)
		{
			using (SHA256 sha = SHA256.Create())
			using (FileStream stream = File.OpenRead(file))
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
		}

		static void Download(ZoneFile z, Guid id, HttpListenerResponse response)
		{
			string file = ContentFile(z, id) ?? throw new HttpError(404, "no content " + id);
			response.ContentType = "application/octet-stream";
			response.Headers["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(file) + "\"";
			response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(file).ToString("R");
			using (FileStream stream = File.OpenRead(file))
			{
				response.ContentLength64 = stream.Length;
				stream.CopyTo(response.OutputStream);
			}
		}

		static UploadResponse Upload(HttpListenerRequest request)
		{
			Guid id = Guid.NewGuid();
			string folder = Path.Combine(Path.GetTempPath(), "galdezo-zone-uploads");
			Directory.CreateDirectory(folder);
			string file = Path.Combine(folder, id + "_" + Path.GetFileName(request.QueryString["name"] ?? "upload"));
			using (FileStream stream = File.Create(file))
				request.InputStream.CopyTo(stream);
			lock (uploads)
				uploads[id] = file;
			return new UploadResponse { id = id, size = new FileInfo(file).Length, hash = Hash(file) };
		}
	}
}
