/*
 * Agent-context filter handler that takes no settings and returns the string form of true on every
 * call, whatever context, filter or variables are passed in.
 */
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class Agent : FilterHandler<Agent.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public Agent()
        {
        }

        public override object Execute(DeployContext context, Filter filter, Agent.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return true.ToString();
        }

        /// <summary>
        /// Empty settings type; Execute reads nothing from it.
        /// </summary>
        public class Data
        {
            public Data()
            {
            }
        }
    }
}
