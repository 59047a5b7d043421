/*
 * Agent-context filter handler that returns the version of the process's entry assembly as text.
 */
using Galdezo.Deploy;
using System;
using System.Reflection;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class AgentVersion : FilterHandler<AgentVersion.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public AgentVersion()
        {
        }

        public override object Execute(DeployContext context, Filter filter, AgentVersion.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
