using System;
using System.Collections.Generic;
using System.Linq;

using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Represents the workspace.
	/// </summary>
	public class Workspace : Entity<Guid>
	{
		private readonly ZoneContext session;

		private readonly Guid id;

		/// <summary>
		/// The workspace ID.
		/// </summary>
		[RestProperty]
		public override Guid ID { get { return id; } }

		/// <summary>
		/// Provides access to the workspace user.
		/// </summary>
		[RestProperty]
		public IdentityRef User { get { return (session.Session?.Identity != null) ? new IdentityRef(session.Session.Identity) : null; } }

		/// <summary>
		/// Provides access to the workspace items.
		/// </summary>
		[RestProperty]
		public WorkspaceItems Items { get { return session.WorkspaceItems; } }

		/// <summary>
		/// Provides access to the workspace settings.
		/// </summary>
		[RestProperty]
		public Settings Settings { get { return session.Settings; } }

		/// <summary>
		/// Provides access to the workspace teams.
		/// </summary>
		[RestProperty]
		public WorkspaceTeams Teams { get { return session.Teams; } }

		internal Workspace(ZoneContext context)
		{
			this.session = context;
		}

		/// <summary>
		/// Retrieves an annotation for this resource.
		/// </summary>
		/// <param name="request">The current request.</param>
		/// <returns>An enumeration of annotations.</returns>
		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
		{
			if (request.Metadata == ODataMetadataLevel.Verbose)
			{
				return new IRestAnnotation[]
				{
					new Rest.Annotations.RestBooleanAnnotation("might_use_cached", false),
					new Rest.Annotations.RestBooleanAnnotation("offline", false),
				};
			}
			return Enumerable.Empty<IRestAnnotation>();
		}

		internal void Synchronize()
		{
			session.RefreshZone(ZoneRefreshType.Request, EventType.XUserSettingsChanged, true, false);
		}
	}
}
