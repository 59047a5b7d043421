/*
 * Agent-context filter handler that evaluates another package's conditions: it looks up the
 * Production-stage package named by data.value and matches it against the current zone. A match
 * returns the filter's own value, and anything else returns an empty string.
 */
using Galdezo.Deploy;
using Galdezo.Logger;
using System;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class ConditionSet : FilterHandler<ConditionSet.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public ConditionSet()
        {
        }

        public override object Execute(DeployContext context, Filter filter, ConditionSet.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            Galdezo.Agent.BLL.Package package = (context as ZoneContext).ZoneInfo.Packages.Get(data.value, Galdezo.Agent.BLL.PackageStage.Production);
            // A missing or disabled package gives an empty string without touching the execute
            // depth.
            if (package == null)
            {
                return string.Empty;
            }
            if (!package.Enabled)
            {
                return string.Empty;
            }
            // A new ExecuteContext is created when none is passed, so the depth calls below always
            // have an object.
            if (executeContext == null)
            {
                executeContext = new ExecuteContext();
            }
            // When the depth increase for this ID is refused, a warning naming the ID is logged
            // and Match is never called.
            if (!executeContext.IncreaseExecuteDepth(data.value))
            {
                LogManager.Write(LogLevel.Warning, StringTable.Get(63195), new object[]
                {
                    data.value
                });
                return string.Empty;
            }
            object result;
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
