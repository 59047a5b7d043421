namespace Galdezo.Agent.BLL
{
	/// <summary>The stage of a package snapshot. Shared because the zone models carry it.</summary>
	public enum PackageStage
	{
		/// <summary>
		/// The order fixes the numeric values 0 to 4. Inserting a member renumbers the ones after
		/// it.
		/// </summary>
		Production,
		Acceptation,
		Test,
		Development,
		EXECUTION,
		/// <summary>
		/// An alias with Production's value (0), not a sixth stage.
		/// </summary>
		Stage = Production
	}
}
