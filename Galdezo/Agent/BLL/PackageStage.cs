namespace Galdezo.Agent.BLL
{
	/// <summary>The stage of a package snapshot (also written PackageSnapshotStage). Shared because the zone models carry it.</summary>
	public enum PackageStage
	{
		Production,
		Acceptation,
		Test,
		Development,
		EXECUTION,
		Stage = Production
	}
}
