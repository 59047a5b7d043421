/*
 * Agent-context filter handler whose result is the string form of the
 * Configuration.Deployment.Enabled flag; the context, filter, settings and variables are ignored,
 * so the result changes only when that configuration value changes.
 */
using Galdezo.Agent.Config;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class AgentDeployment : FilterHandler<AgentDeployment.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public AgentDeployment()
        {
        }

        public override object Execute(DeployContext context, Filter filter, AgentDeployment.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return Configuration.Deployment.Enabled.ToString();
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
