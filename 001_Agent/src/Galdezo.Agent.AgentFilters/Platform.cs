/*
 * Agent-context filter handler returning the platform ID from the agent inventory, read through
 * Inventory.Get(false) on each call.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class Platform : FilterHandler<Platform.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public Platform()
        {
        }

        public override object Execute(DeployContext context, Filter filter, Platform.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Platform.ID;
        }

        /// <summary>
        /// Empty settings type; the result does not depend on it.
        /// </summary>
        public class Data
        {
            public Data()
            {
            }
        }
    }
}
