/*
 * Agent-context filter handler that reports whether the zone is offline, as the string form of the
 * negated ZoneInfo.IsOnline flag.
 */
using Galdezo.Agent.Config;
using Galdezo.Deploy;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class AgentOffline : FilterHandler<AgentOffline.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public AgentOffline()
        {
        }

        public override object Execute(DeployContext context, Filter filter, AgentOffline.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            // The context is cast with as, so a DeployContext that is not a ZoneContext becomes
            // null and the property access throws instead of returning a value.
            return (!(context as ZoneContext).ZoneInfo.IsOnline).ToString();
        }

        public class Data
        {
            public Data()
            {
            }
        }
    }
}
