/*
 * Agent-context filter handler returning the device name from the agent inventory, read through
 * Inventory.Get(false) on each call; the settings type is empty and nothing else affects the
 * result.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class DeviceName : FilterHandler<DeviceName.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public DeviceName()
        {
        }

        public override object Execute(DeployContext context, Filter filter, DeviceName.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Name;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
