/*
 * Agent-context filter handler that returns one fixed string-table entry, independent of the
 * context, filter, settings and variables passed in.
 */
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class AgentType : FilterHandler<AgentType.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public AgentType()
        {
        }

        public override object Execute(DeployContext context, Filter filter, AgentType.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return StringTable.Get(62229);
        }

        /// <summary>
        /// Empty settings type; nothing in it is read.
        /// </summary>
        public class Data
        {
            public Data()
            {
            }
        }
    }
}
