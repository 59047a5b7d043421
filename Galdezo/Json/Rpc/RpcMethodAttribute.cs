using System;

namespace Galdezo.Json.Rpc
{
	/// <summary>Marks a method of an <see cref="RpcService"/> as callable by the remote end under <see cref="Name"/> (the method's own name when unset).</summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
	public sealed class RpcMethodAttribute : Attribute
	{
		public string Name { get; set; }

		public RpcMethodAttribute()
		{
		}

		public RpcMethodAttribute(string name)
		{
			Name = name;
		}
	}
}
