using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Deploy;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    ///     A workspace item handled by the <see cref="WorkspaceItems" /> class.
    /// </summary>
    public class WorkspaceItem : Entity<string>
    {
        private readonly ZoneContext zoneContext;

        /// <summary>
        /// The New, LaunchCount and LastLaunch setters write into this response object, not into
        /// separate fields.
        /// </summary>
        private readonly RefreshWorkspaceItemResponse item;

        /// <summary>
        ///     Initializes a new instance of the <see cref="WorkspaceItem" /> class using the specified
        ///     service response.
        /// </summary>
        internal WorkspaceItem(ZoneContext zoneContext, RefreshWorkspaceItemResponse item)
        {
            this.item = item;
            this.zoneContext = zoneContext;

            // A shortcut gets the key "{id}/{shortcutId}" so that several shortcuts to one package
            // stay distinct. A null, empty or empty-GUID shortcutId gives the plain package id.
            id = !String.IsNullOrEmpty(item.shortcutId) && !String.Equals(item.shortcutId, "00000000-0000-0000-0000-000000000000")
                    ? String.Format(CultureInfo.InvariantCulture, "{0}/{1}", item.id, item.shortcutId)
                    : item.id.ToString();

            // These wrappers are built once here. Their getters return the same instances on every
            // read.
            icons       = new WorkspaceItemIcons(item.icons);
            rating      = new WorkspaceItemRating(item.rating);

            package     = new EntityRef(item.id, EntityType.Package, item.name);
            version     = new WorkspaceItemVersion(item.snapshot);

            // item.source must not be null, or the constructor throws NullReferenceException
            // before the remaining wrappers are built.
            source      = new EntityRef(item.source.id, item.source.type);
            tags        = new WorkspaceTags(item.tags);
            categories  = new WorkspaceCategories(item.categories);
        }

        private readonly string id;

        /// <summary>
        ///     Gets the identifier (or key) for this entity.
        /// </summary>
        /// <remarks>
        ///     Within a (restrictions/filter free) query the entity identifier must be unique.
        /// </remarks>
        [RestProperty]
        public override string ID
        {
            get { return id; }
        }
		
        /// <summary>
        ///     Gets the client logical item icon.
        /// </summary>
        [RestProperty]
        public Content Icon
        {
            // Resolved through the zone's content collection on every read. Null when the response
            // has no icon.
            get { return item.icon == null ? null : zoneContext.ZoneInfo.Contents.Get(zoneContext, item.icon.Value); }
        }

        /// <summary>
        ///     Gets the item name.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string Name
        {
            get { return item.name; }
        }

        /// <summary>
        ///     Gets the item type.
        /// </summary>
        [RestProperty]
        public string Type
        {
            get { return item.type; }
        }

        /// <summary>
        ///     Gets the item display name.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string DisplayName
        {
            // Falls back to name only when altName is null; an empty altName is returned as is.
            get { return item.altName ?? item.name; }
        }

        /// <summary>
        ///     Gets the product excerpt from the first version.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string Excerpt
        {
            get { return item.excerpt; }
        }

        /// <summary>
        ///     Gets the product description from the first version.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string Description
        {
            get { return item.description; }
        }

        /// <summary>
        ///     Gets the alternative client logical item name.
        /// </summary>
        [RestProperty(Searchable = true)]
        public string AlternativeName
        {
            get { return item.altName; }
        }

        private readonly WorkspaceItemRating rating;

        /// <summary>
        ///     Gets the item rating.
        /// </summary>
        [RestProperty]
        public WorkspaceItemRating Rating
        {
            get { return rating; }
        }

        private readonly WorkspaceItemIcons icons;

        /// <summary>
        ///     Gets the named icon collection.
        /// </summary>
        [RestProperty]
        public WorkspaceItemIcons Icons
        {
            get { return icons; }
        }

        /// <summary>
        ///     Gets the item state.
        /// </summary>
        [RestProperty]
        public WorkspaceItemState State
        {
            // Any numeric value passes through the cast, including values with no named
            // WorkspaceItemState member.
            get { return (WorkspaceItemState)item.state; }
        }

        /// <summary>
        ///     Gets a value indicating whether the package is web and can be used on the Web.
        /// </summary>
        [RestProperty]
        public bool Web
        {
            get { return item.web; }
        }

        /// <summary>
        ///     Gets a value indicating whether the package is marked to be available offline.
        /// </summary>
        public bool Offline
        {
            get { return item.offline; }
        }
		
        private readonly WorkspaceItemVersion version;

        /// <summary>
        ///     Gets the active version.
        /// </summary>
        [RestProperty]
        public WorkspaceItemVersion Snapshot
        {
            get { return version; }
        }
		
        private readonly EntityRef package;

        /// <summary>
        ///     Gets the package associated with this item.
        /// </summary>
        [RestProperty]
        public EntityRef Package
        {
            get { return package; }
        }

        private readonly EntityRef source;

        /// <summary>
        ///     Gets the source.
        /// </summary>
        [RestProperty]
        public EntityRef Source
        {
            get { return source; }
        }

        /// <summary>
        ///     Gets the position index.
        /// </summary>
        [RestProperty]
        public Int32 Position
        {
            // Requires item.position to have a value; Nullable.Value throws
            // InvalidOperationException otherwise.
            get { return item.position.Value; }
        }

        /// <summary>
        ///     Gets or sets a value indicating whether this entry should be
        ///     highlighted as new.
        /// </summary>
        [RestProperty]
        public Boolean New
        {
            get { return item.@new; }
            internal set { item.@new = value; }
        }

        private bool enabled;

        /// <summary>
        ///     Gets a value indicating whether the item is enabled.
        /// </summary>
        [RestProperty]
        public Boolean Enabled
        {
            get
            {
                // The internally set flag always wins. Items not marked offline also need the zone
                // to be online. Offline items stay enabled while the zone is offline.
                if (!enabled)
                    return false;

                if (!item.offline)
                    return zoneContext.ZoneInfo.IsOnline;

                return true;
            }
            internal set { enabled = value; }
        }

        /// <summary>
        ///     Gets a value indicating whether the item may launch automatically on user login.
        /// </summary>
        [RestProperty]
        public Boolean AutoLaunch
        {
            get { return item.autoLaunch; }
        }

        /// <summary>
        ///     Gets a value indicating whether the item is favorable or has been favored by the user.
        /// </summary>
        [RestProperty]
        public Boolean Favorite
        {
            get { return item.favorite; }
        }

        /// <summary>
        ///     Gets or sets the launch counter for the item.
        /// </summary>
        [RestProperty]
        public Int32 LaunchCount
        {
            get { return item.launchCount; }
            internal set { item.launchCount = value; }
        }

        /// <summary>
        ///     Gets or sets the time when the item was launched using Galdezo by the user.
        /// </summary>
        [RestProperty]
        public DateTime? LastLaunch
        {
            get { return item.lastLaunch; }
            internal set { item.lastLaunch = value; }
        }

        /// <summary>
        ///     Gets a value indicating whether the product is featured.
        /// </summary>
        [RestProperty]
        public Boolean Featured
        {
            get { return item.featured; }
        }

        /// <summary>
        ///     Gets the packages creation date and time.
        /// </summary>
        [RestProperty]
        public DateTime CreatedAt
        {
            get { return item.createdAt; }
        }

        private bool repairable;

        /// <summary>
        ///     Gets a value indicating whether the item may be repaired on demand.
        /// </summary>
        [RestProperty]
        public Boolean Repairable
        {
            get
            {
                // Same availability rule as Enabled, plus the repairable flag. Both flags must be
                // set.
                if (enabled && repairable)
                {
                    if (item.offline || zoneContext.ZoneInfo.IsOnline)
                        return true;
                }

                return false;
            }
            internal set { repairable = value; }
        }

        private bool installed;

        /// <summary>
        ///     Gets a value indicating whether the item is currently installed in
        ///     the environment.
        /// </summary>
        [RestProperty]
        public Boolean Installed
        {
            get { return installed; }
            internal set { installed = value; }
        }

        private readonly WorkspaceTags tags;

        /// <summary>
        ///     Gets an collection of settable tags.
        /// </summary>
        [RestProperty]
        public WorkspaceTags Tags
        {
            get { return tags; }
        }
		
        private readonly WorkspaceCategories categories;

        /// <summary>
        ///     Gets a collection of workspace categories.
        /// </summary>
        [RestProperty]
        public WorkspaceCategories Categories
        {
            get { return categories; }
        }

        /// <summary>
        ///     Gets the active or last task executed on this item.
        /// </summary>
        [RestProperty]
        public Task Task
        {
            get
            {
                // Looked up on every read by package id, so all shortcuts of one package report
                // the same task. Null when TaskManager has none.
                TaskHandler handler = TaskManager.GetInstalledTaskForPackage(zoneContext, item.id);
                if (handler != null)
                {
                    return new Task(handler);
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets the entity annotations for this entity given a request.
        /// </summary>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            // This local shadows the enabled field. The capability annotations depend only on the
            // zone being online and the response flags, not on the Enabled property.
            Boolean enabled = zoneContext.ZoneInfo.IsOnline;
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                return new IRestAnnotation[]
                           {
                               new RestBooleanAnnotation("canRename", enabled && item.renamable),
                               new RestBooleanAnnotation("canAutoLaunch", enabled && item.autoLaunchable),
                               new RestBooleanAnnotation("canModifyFavorite", enabled && item.favorable),
                               new RestBooleanAnnotation("canEditProperties", enabled && item.editable),
                               new RestBooleanAnnotation("canCheckForUpdates", enabled && item.updatable),
                               new RestBooleanAnnotation("canRemove", enabled && item.removable)
                           };
            }

            return new IRestAnnotation[0];
        }

        /// <summary>
        ///     Distributes the item.
        /// </summary>
        [RestOperation]
        public Task Distribute(RestRequestContext request, Dictionary<String, Object> variables = null, List<String> webActions = null)
        {
            ZoneContext context = (ZoneContext)request.Session;

            // Every operation checks Enabled before starting anything. Each operation uses its own
            // error code so callers can tell them apart.
            if (!Enabled)
                throw new RestException(HttpStatusCode.BadRequest, "ER-INTNE-00001", String.Format("The workspace item {0} is currently not enabled.", DisplayName));

            // Runs against the stage of the active snapshot. Null variables are passed as null,
            // not as an empty set. webActions is wrapped even when null.
            TaskHandler handler = context.WorkspaceItems.DistributePackage(item.id, item.snapshot.stage, variables == null ? null : new VariableSet(variables), executeContext:new ExecuteContext(webActions));
            return new Task(handler);
        }

        /// <summary>
        ///     Installs the item.
        /// </summary>
        [RestOperation]
        public Task Install(RestRequestContext request, Dictionary<String, Object> variables = null, List<String> webActions = null)
        {
            ZoneContext context = (ZoneContext)request.Session;

            if (!Enabled)
                throw new RestException(HttpStatusCode.BadRequest, "ER-INTNE-00002", String.Format("The workspace item {0} is currently not enabled.", DisplayName));
         
            TaskHandler handler = context.WorkspaceItems.InstallPackage(item.id, item.snapshot.stage, variables == null ? null : new VariableSet(variables), executeContext:new ExecuteContext(webActions));
            return new Task(handler);
        }

        /// <summary>
        ///     Launches the item.
        /// </summary>
        [RestOperation]
        public Task Launch(RestRequestContext request, Dictionary<String, Object> variables = null, List<String> webActions = null)
        {
            ZoneContext context = (ZoneContext)request.Session;

            if (!Enabled)
                throw new RestException(HttpStatusCode.BadRequest, "ER-INTNE-00003", String.Format("The workspace item {0} is currently not enabled.", DisplayName));

            TaskHandler handler = context.WorkspaceItems.LaunchPackage(item.id, item.snapshot.stage, variables == null ? null : new VariableSet(variables), executeContext:new ExecuteContext(webActions));
            return new Task(handler);
        }

        /// <summary>
        ///     Repairs the item.
        /// </summary>
        [RestOperation]
        public Task Repair(RestRequestContext request, Dictionary<String, Object> variables = null, List<String> webActions = null)
        {
            ZoneContext context = (ZoneContext)request.Session;

            if (!Enabled)
                throw new RestException(HttpStatusCode.BadRequest, "ER-INTNE-00004", String.Format("The workspace item {0} is currently not enabled.", DisplayName));

            TaskHandler handler = context.WorkspaceItems.RepairPackage(item.id, item.snapshot.stage, variables == null ? null : new VariableSet(variables), executeContext:new ExecuteContext(webActions));
            return new Task(handler);
        }

        /// <summary>
        ///     Uninstalls the item.
        /// </summary>
        [RestOperation]
        public Task Uninstall(RestRequestContext request, List<String> webActions = null)
        {
            // Unlike the other operations, this uses an "as" cast, and it takes no variables.
            ZoneContext context = request.Session as ZoneContext;

            if (!Enabled)
                throw new RestException(HttpStatusCode.BadRequest, "ER-INTNE-00005", String.Format("The workspace item {0} is currently not enabled.", DisplayName));

            TaskHandler handler = context.WorkspaceItems.UninstallPackage(item.id, item.snapshot.stage, executeContext:new ExecuteContext(webActions));
            return new Task(handler);
        }
    }
}
