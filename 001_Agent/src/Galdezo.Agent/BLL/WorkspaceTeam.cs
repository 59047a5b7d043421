using System;
using System.Collections.Generic;

using Galdezo.API.Server.V2.Agent;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
	/// <summary>
	/// Represents a workspace team.
	/// </summary>
	public class WorkspaceTeam : Entity<Guid>
	{
		private readonly ResponseUserTeam team;

		/// <summary>
		/// The team ID.
		/// </summary>
		[RestProperty]
		public override Guid ID { get { return team.id; } }

		/// <summary>
		/// The team icon.
		/// </summary>
		[RestProperty]
		public Content Icon
		{
			get
			{
				var zoneContext = RestRequestContext.Current?.Session as ZoneContext;
				return zoneContext.ZoneInfo.Contents.Get(zoneContext, team.icon);
			}
		}

		/// <summary>
		/// The team name.
		/// </summary>
		[RestProperty]
		public string Name { get { return team.name; } }

		/// <summary>
		/// The team description.
		/// </summary>
		[RestProperty]
		public string Description { get { return team.description; } }

		internal WorkspaceTeam(ResponseUserTeam team)
		{
			this.team = team;
		}

		/// <summary>
		/// Retrieves an annotation for this resource.
		/// </summary>
		/// <param name="request">The current request.</param>
		/// <returns>An enumeration of annotations.</returns>
		protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
		{
			var online = (RestRequestContext.Current?.Session as ZoneContext).ZoneInfo.IsOnline;
			if (request.Metadata == ODataMetadataLevel.Verbose)
			{
				return new IRestAnnotation[]
				{
					new Rest.Annotations.RestBooleanAnnotation("updatable", online && team.updatable),
					new Rest.Annotations.RestBooleanAnnotation("removable", online && team.removable),
				};
			}
			return new IRestAnnotation[0];
		}
	}
}
