namespace Galdezo.Agent
{
	using Deploy;
	using Rest;

	/// <summary>
	/// A reference to the identity of a zone session, as the REST API shows it.
	/// </summary>
	[RestResource]
	public class IdentityRef
	{
		[RestProperty]
		public string ID { get; }

		[RestProperty]
		public string Name { get; }

		[RestProperty]
		public string DisplayName { get; }

		[RestProperty]
		public string Source { get; }

		/// <param name="identity">A <see cref="Identity"/>, or the identity's name.</param>
		internal IdentityRef(object identity)
		{
			if (identity is Identity i)
			{
				ID = i.ID;
				Name = i.Name;
				DisplayName = i.DisplayName;
				Source = i.Source;
			}
			else
			{
				Name = identity?.ToString();
			}
		}
	}
}
