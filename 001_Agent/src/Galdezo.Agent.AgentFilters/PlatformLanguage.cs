/*
 * Agent-context filter handler returning the platform language from the agent inventory, read
 * through Inventory.Get(false) on each call.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class PlatformLanguage : FilterHandler<PlatformLanguage.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public PlatformLanguage()
        {
        }

        public override object Execute(DeployContext context, Filter filter, PlatformLanguage.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return global::Galdezo.Agent.Inventory.Get(false).Platform.Language;
        }

        /// <summary>
        /// Empty settings type; nothing in it affects the returned language.
        /// </summary>
        public class Data
        {
            public Data()
            {
            }
        }
    }
}
