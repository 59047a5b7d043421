/*
 * Supplies a client-side deployment filter value: the machine's hardware model string, read from
 * the agent's inventory, with an empty Data class because the filter takes no settings.
 */
using Galdezo.Agent.BLL;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class SystemModel : FilterHandler<SystemModel.Data>
    {
        public override FilterContext Context
        {
            get { return FilterContext.Client; }
        }

        public SystemModel()
        {
        }

        public override object Execute(DeployContext context, Filter filter, Data data, VariableSet variables, ExecuteContext executeContext)
        {
            // Every argument is ignored, so the result depends only on the inventory.
            return global::Galdezo.Agent.Inventory.Get(false).Hardware.Model;
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
