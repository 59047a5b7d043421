/*
 * Agent-context filter handler returning the hardware manufacturer from the agent inventory, read
 * through Inventory.Get(false) on each call; the settings type is empty and unused.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class SystemManufacturer : FilterHandler<SystemManufacturer.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public SystemManufacturer()
        {
        }

        public override object Execute(DeployContext context, Filter filter, SystemManufacturer.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Hardware.Manufacturer;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
