using System;
using System.Collections.Generic;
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
        internal bool Uninstall(ZoneContext context)
        {
            return context.Zone.Packages.Get(ID, Stage)?.Uninstall(context, new ExecuteContext()) == true;
        }

        [RestOperation(Type = RestOperationKind.Default)]
        public Task Install(RestRequestContext request, Dictionary<string, string> variables = null, bool resume = false)
        {
            var context = request.Session as ZoneContext;
            if (Config.Configuration.Deployment.Context == Config.DeploymentContext.User)
                context = context.Zone.Context;

            return new Task(context.Zone.Deployments.Install(context, ID, Stage, resume));
        }
    }
}
