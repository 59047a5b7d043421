/*
 * Agent-context filter handler that yields the filter's value when the Production-stage package
 * identified by data.value exists, is enabled and matches the current zone. It yields an empty
 * string in every other case.
 */
using Galdezo.Agent.BLL;
using Galdezo.Deploy;
using Galdezo.Logger;
using System;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class PackageAvailable : FilterHandler<PackageAvailable.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public PackageAvailable()
        {
        }

        public override object Execute(DeployContext context, Filter filter, PackageAvailable.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            Package package = (context as ZoneContext).ZoneInfo.Packages.Get(data.value, PackageStage.Production);
            // Both lookup failures return before any depth tracking, so nothing needs undoing.
            if (package == null)
            {
                return string.Empty;
            }
            if (!package.Enabled)
            {
                return string.Empty;
            }
            // Without a caller-supplied ExecuteContext, a fresh one is used for this evaluation
            // alone.
            if (executeContext == null)
            {
                executeContext = new ExecuteContext();
            }
            // A refused depth increase for this package ID is logged as a warning with the ID and
            // treated as no match.
            if (!executeContext.IncreaseExecuteDepth(data.value))
            {
                LogManager.Write(LogLevel.Warning, StringTable.Get(57832), new object[]
                {
                    data.value
                });
                return string.Empty;
            }
            object result;
            // The try/finally pairs every successful increase with a decrease, even when Match
            // throws.
            try
            {
                result = ((package.Match(context as ZoneContext, executeContext)) ? filter.value : string.Empty);
            }
            finally
            {
                executeContext.DecreaseExecuteDepth(data.value);
            }
            return result;
        }

        public class Data
        {
            public Guid value;
        }
    }
}
