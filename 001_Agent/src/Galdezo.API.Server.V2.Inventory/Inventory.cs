namespace Galdezo.API.Server.V2.Inventory
{
	// The device facts the agent reports and its filters test.
	public class Inventory
	{
		public string Name;
		public InventoryPlatform Platform = new();
		public InventoryNetwork Network = new();
		public InventoryHardware Hardware = new();
	}

	public class InventoryPlatform
	{
		public string ID;
		// 1 = server, 0 = workstation.
		public int Type;
		public string Version;
		public string Architecture;
		public string Language;
	}

	public class InventoryNetwork
	{
		public string FQDN;
	}

	public class InventoryHardware
	{
		public string Manufacturer;
		public string Model;
	}
}
