/*
 * Agent-context filter handler that checks the Production-stage package from data.value with
 * MatchInstall and returns a string whose form depends on the filter's value.
 */
using Galdezo.Agent.BLL;
using Galdezo.Deploy;
using System;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class PackageInstalled : FilterHandler<PackageInstalled.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public PackageInstalled()
        {
        }

        public override object Execute(DeployContext context, Filter filter, PackageInstalled.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            Package package = (context as ZoneContext).ZoneInfo.Packages.Get(data.value, PackageStage.Production);
            // If filter.value equals a fixed string-table entry, ignoring case, an installed match
            // returns filter.value; any other filter value returns the package's VersionIndex.
            if (filter.value != null && filter.value.Equals(StringTable.Get(62257), StringComparison.OrdinalIgnoreCase))
            {
                // A null package turns the bool? into null, which is not equal to true, so the
                // empty string is returned.
                return ((package != null) ? new bool?(package.MatchInstall(context as ZoneContext)) : null) == true
                    ? filter.value
                    : "";
            }
            return ((package != null) ? new bool?(package.MatchInstall(context as ZoneContext)) : null) == true
                ? package.VersionIndex.ToString()
                : "";
        }

        public class Data
        {
            public Guid value;
        }
    }
}
