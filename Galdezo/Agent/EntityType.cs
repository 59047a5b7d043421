namespace Galdezo.Agent
{
	/// <summary>The kind of entity an <c>EntityRef</c> or a zone source points at.</summary>
	public enum EntityType
	{
		Package,
		Device
	}
}
