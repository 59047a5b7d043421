/*
 * Holds the deployments of a zone as REST entities. The collection loads from the agent database
 * on the first Get or List, and Update replaces the in-memory dictionary and by default rewrites
 * the zone's rows in a transaction. Install queues a DeploymentStart task handler, while Uninstall
 * runs the package's uninstall directly.
 */
using System;
using System.Collections.Generic;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.API.Server.V2.Agent;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.Rest.Service;

namespace Galdezo.Agent.BLL
{
    public class Deployment : Entity<Guid>
    {
        private readonly RefreshDeploymentResponse m_Deployment;
        /// <summary>
        /// Copied from the model on construction; the setter changes only this field, not the
        /// model.
        /// </summary>
        private bool m_Enabled;

        [RestProperty]
        public override Guid ID => m_Deployment.packageId;
        [RestProperty]
        public string Name => m_Deployment.name;
        [RestProperty]
        public PackageStage Stage => m_Deployment.stage;
        [RestProperty]
        public string Description => m_Deployment.description;
        [RestProperty]
        public bool Enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        internal Deployment(RefreshDeploymentResponse model)
        {
            m_Deployment = model;
            m_Enabled = model.enabled;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.full)
            {
                yield return new RestBooleanAnnotation("PrincipalVantage.OData.RestServices.V4.Core.Computed", false);
                yield return new RestBooleanAnnotation("PrincipalVantage.OData.RestServices.V4.Core.Immutable", false);
            }

            yield break;
        }
        /// <summary>
        /// Returns false when no package exists for this ID and stage; true means the uninstall was
        /// called, whatever its outcome.
        /// </summary>
        internal bool Uninstall(ZoneContext context)
        {
            var package = context.ZoneInfo.Packages.Get(ID, Stage);
            package?.PerformUninstall(context, null, null, new ExecuteContext());
            return package != null;
        }

        [RestOperation(Type = RestOperationKind.Default)]
        public Task Install(RestRequestContext request, Dictionary<string, string> variables = null, bool resume = false)
        {
            var context = request.Session as ZoneContext;
            // When deployments are set to run in the user context, the install uses the zone's
            // system context instead of the request's.
            if (Config.Configuration.Deployment.Context == Config.DeploymentContext.User)
                context = context.ZoneInfo.SystemContext;

            // Deployments.Install queues the handler, and the Task returned here wraps it.
            return new Task(context.ZoneInfo.Deployments.Install(context, ID, Stage, resume));
        }
    }

    public class Deployments : EntityCollection<Guid, Deployment>
    {
        private readonly ZoneInfo m_Zone;
        /// <summary>
        /// Replaced as a whole by Update, so readers always see a complete set.
        /// </summary>
        private volatile Dictionary<Guid, Deployment> m_Deployments = new Dictionary<Guid, Deployment>();
        /// <summary>
        /// Set by the first Update; until then each Get or List calls Load.
        /// </summary>
        private volatile bool m_Loaded;

        internal Deployments(ZoneInfo zone)
        {
            m_Zone = zone;
        }

        public override Deployment Get(ZoneContext context, Guid id)
        {
            Load();
            return m_Deployments.TryGetValue(id, out var deployment) ? deployment : null;
        }

        public override IEnumerable<Deployment> List(ZoneContext context)
        {
            Load();
            return m_Deployments.Values;
        }

        /// <summary>Takes the deployments the zone last sent from the database (before the first refresh).</summary>
        private void Load()
        {
            // store is false here, so rows read from the database are not written back.
            if (!m_Loaded)
                Update(AgentDb.DeploymentTable.Query(Json.Db.JsonQuery.Equal(nameof(AgentDb.DeploymentEntry.zoneId), m_Zone.ID)), false);
        }

        internal void Update(IEnumerable<RefreshDeploymentResponse> items, bool store = true)
        {
            var deployments = new Dictionary<Guid, Deployment>();
            // Of two items with the same packageId, the later one wins.
            foreach (var item in items)
                deployments[item.packageId] = new Deployment(item);

            if (store)
            {
                using (var transaction = AgentDb.BeginTransaction(true))
                {
                    try
                    {
                        // All rows of the zone are removed before the new items are inserted, so
                        // the table holds exactly the items passed.
                        AgentDb.DeploymentTable.Remove(Json.Db.JsonQuery.Equal(nameof(AgentDb.DeploymentEntry.zoneId), m_Zone.ID));
                        foreach (var item in items)
                            AgentDb.DeploymentTable.Insert(new AgentDb.DeploymentEntry(m_Zone.ID, item));
                    }
                    catch (Exception)
                    {
                        // On a failure the transaction is rolled back, but the in-memory
                        // dictionary below is still replaced.
                        transaction.Rollback();
                    }
                }
            }

            m_Deployments = deployments;
            m_Loaded = true;
        }

        internal TaskHandler Install(ZoneContext context, Guid id, PackageStage stage, bool resume)
        {
            // resume is passed inverted as the handler's last argument.
            var handler = new TaskHandlers.DeploymentStart(context, id, stage, null, !resume);
            // The handler is queued, then returned to the caller, which wraps it in a Task.
            TaskManager.Enqueue(handler, false, false);
            return handler;
        }
    }
}
