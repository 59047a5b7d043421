/*
 * Agent-context filter handler returning the network FQDN from the agent inventory, read through
 * Inventory.Get(false) on each call; the settings type is empty and nothing else affects the
 * result.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class DeviceFQDN : FilterHandler<DeviceFQDN.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public DeviceFQDN()
        {
        }

        public override object Execute(DeployContext context, Filter filter, DeviceFQDN.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Network.FQDN;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
