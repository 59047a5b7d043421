/*
 * Each field carries a Newtonsoft [JsonProperty] with the lowercase JSON-RPC member name. Every
 * member except jsonrpc is omitted when null, so one class serves requests, notifications and
 * responses.
 */
using N = Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.Json.Rpc.Data
{
	/// <summary>One JSON-RPC 2.0 message: a request (method + id), a notification (method, no id) or a response (result or error + id).</summary>
	public class RpcMessage
	{
		[N.JsonProperty("jsonrpc")]
		public string Version = "2.0";

		[N.JsonProperty("method", NullValueHandling = N.NullValueHandling.Ignore)]
		public string Method;

		[N.JsonProperty("params", NullValueHandling = N.NullValueHandling.Ignore)]
		public JToken Params;

		[N.JsonProperty("result", NullValueHandling = N.NullValueHandling.Ignore)]
		public JToken Result;

		[N.JsonProperty("error", NullValueHandling = N.NullValueHandling.Ignore)]
		public RpcError Error;

		/// <summary>
		/// The id is nullable so that a notification omits it entirely.
		/// </summary>
		[N.JsonProperty("id", NullValueHandling = N.NullValueHandling.Ignore)]
		public long? ID;

		/// <summary>
		/// True for requests and notifications alike; only responses lack a method.
		/// </summary>
		[N.JsonIgnore]
		public bool IsRequest => Method != null;
	}

	public class RpcError
	{
		[N.JsonProperty("code")]
		public int Code;

		[N.JsonProperty("message")]
		public string Message;

		[N.JsonProperty("data", NullValueHandling = N.NullValueHandling.Ignore)]
		public string Data;
	}
}
