using System;
using System.Collections.Generic;
using Galdezo.Json;

namespace Galdezo.Deploy
{
	/// <summary>
	/// An action of an action set: its type (an <see cref="ActionType"/> name or number), the context it runs in
	/// and its handler data (JSON).
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Action
	{
		[JsonProperty(Required = true)]
		public Guid actionId;

		[JsonProperty(Required = true)]
		public string type;

		[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
		public ActionContext context;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string name;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string data;

		[JsonProperty(Ignore = IgnoreCondition.IfNull)]
		public List<Content> content;

		[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
		public bool ignoreError;
	}

	/// <summary>
	/// A filter: the handler type, its data (JSON), and the value its result is compared with under the operator.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Filter
	{
		[JsonProperty(Required = true)]
		public string type;

		[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
		public FilterOperator @operator;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string data;

		[JsonProperty(Ignore = IgnoreCondition.IfNull)]
		public string value;

		[JsonProperty(Ignore = IgnoreCondition.IfNull)]
		public List<Content> content;
	}

	/// <summary>
	/// A content file an action or filter needs.
	/// </summary>
	[JsonObject(MemberSerialization = MemberSerialization.OptIn)]
	public class Content
	{
		[JsonProperty(Required = true)]
		public Guid contentId;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string name;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string filename;

		[JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
		public string hash;

		[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
		public long size;

		[JsonProperty(Ignore = IgnoreCondition.IfDefault)]
		public bool onDemand;
	}

	/// <summary>
	/// A credential given to an action (decrypted), or asked from the user.
	/// </summary>
	public class Credential
	{
		public Guid ID { get; set; }

		public string UserName { get; set; }

		public string Password { get; set; }

		public string Name { get; set; }

		public string CustomUserName { get; set; }

		public bool RequireUserName { get; set; }

		public Credential()
		{
		}

		public Credential(Guid id, string userName, string password, string name)
		{
			ID = id;
			UserName = userName;
			Password = password;
			Name = name;
		}
	}

	/// <summary>
	/// The identity a zone session was opened for.
	/// </summary>
	public class Identity
	{
		public string ID { get; set; }

		public string Name { get; set; }

		public string Source { get; set; }

		public string UserPrincipalName { get; set; }

		public string DisplayName { get; set; }

		public string Mail { get; set; }
	}
}
