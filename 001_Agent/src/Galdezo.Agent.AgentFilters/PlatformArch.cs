/*
 * Agent-context filter handler returning the platform architecture from the agent inventory, read
 * through Inventory.Get(false) on each call.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class PlatformArch : FilterHandler<PlatformArch.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public PlatformArch()
        {
        }

        public override object Execute(DeployContext context, Filter filter, PlatformArch.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Platform.Architecture;
        }

        /// <summary>
        /// Empty settings type; nothing in it affects the returned architecture.
        /// </summary>
        public class Data
        {
            public Data()
            {
            }
        }
    }
}
