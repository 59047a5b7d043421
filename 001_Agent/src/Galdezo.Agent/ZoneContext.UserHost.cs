using Galdezo.Deploy;

namespace Galdezo.Agent
{
	public partial class ZoneContext
	{
		/// <summary>The user's variables as its user host sent them (<c>Update</c>); the user host's paths are parsed and resolved with them.</summary>
		public VariableSet model { get; internal set; } = new VariableSet();
	}
}
