using Galdezo.API.Server.V2.Agent;
using Galdezo.Rest;
using System;

namespace Galdezo.Agent.BLL
{
    [RestResource]
    public class WorkspaceItemRating
    {
        private readonly RefreshWorkspaceItemRatingResponse data;

        /// <summary>
        /// The total rating, represented as a value between 0 and 100 (representing the percentage).
        /// </summary>
        [RestProperty]
        public byte Total { get { return this.data.total; } }
        /// <summary>
        /// The personal rating, represented as a value between 0 and 100 (representing the percentage) when present.
        /// </summary>
        [RestProperty]
        public byte? Personal { get { return this.data.personal; } }

        internal WorkspaceItemRating(RefreshWorkspaceItemRatingResponse data)
        {
            this.data = data;
        }
    }

    [RestResource]
    public class WorkspaceItemVersion
    {
        private readonly RefreshWorkspaceItemSnapshotResponse data;

        /// <summary>
        /// The ID of the <see cref="WorkspaceItemVersion"/>.
        /// </summary>
        [RestProperty]
        public Guid ID { get { return this.data.id; } }

        /// <summary>
        /// The snapshot name.
        /// </summary>
        [RestProperty]
        public string Name { get { return this.data.name; } }

        /// <summary>
        /// The snapshot stage.
        /// </summary>
        [RestProperty]
        public PackageStage Stage { get { return this.data.stage; } }

        /// <summary>
        /// The snapshot created at timestamp.
        /// </summary>
        [RestProperty]
        public DateTime CreatedAt { get { return this.data.createdAt; } }

        /// <summary>
        /// The snapshot version
        /// </summary>
        [RestProperty]
        public int Version { get { return this.data.version; } }

        internal WorkspaceItemVersion(RefreshWorkspaceItemSnapshotResponse data)
        {
            this.data = data;
        }
    }

    [RestResource]
    public class WorkspaceItemIcons
    {
        private readonly RefreshPackageIconsResponse data;

        /// <summary>
        /// Create icon on workspace overview
        /// </summary>
        [RestProperty]
        public Boolean Workspace { get { return this.data.workspace; } }

        /// <summary>
        /// Create desktop icon
        /// </summary>
        [RestProperty]
        public Boolean Desktop { get { return this.data.desktop; } }

        /// <summary>
        /// Create start menu icon
        /// </summary>
        [RestProperty]
        public Boolean StartMenu { get { return this.data.startMenu; } }

        /// <summary>
        /// Pin package to taskbar
        /// </summary>
        [RestProperty]
        public Boolean Taskbar { get { return this.data.taskBar; } }

        internal WorkspaceItemIcons(RefreshPackageIconsResponse data)
        {
            this.data = data ?? new RefreshPackageIconsResponse();
        }
    }
}
