/*
 * Agent-context filter handler that returns the inventory's platform version only when the
 * optional type and platformType settings agree with the current platform.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;
using System;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class PlatformVersion : FilterHandler<PlatformVersion.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public PlatformVersion()
        {
        }

        public override object Execute(DeployContext context, Filter filter, PlatformVersion.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            Galdezo.API.Server.V2.Inventory.Inventory inventory = global::Galdezo.Agent.Inventory.Get(false);
            // type passes when it is unset, equal to a fixed string-table entry, or equal to the
            // platform ID, all ignoring case; any other value returns null.
            if (data.type != null && !string.Equals(data.type, StringTable.Get(59726), StringComparison.OrdinalIgnoreCase) && !string.Equals(data.type, inventory.Platform.ID, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // platformType becomes 1 when it equals a fixed string-table entry and 0 for any other
            // text, then is compared with Platform.Type; for example, any other text passes only
            // when Type is 0.
            if (data.platformType != null && (data.platformType.Equals(StringTable.Get(59421), StringComparison.OrdinalIgnoreCase) ? 1 : 0) != inventory.Platform.Type)
            {
                return null;
            }
            // A null or blank filter value gives an empty string, which differs from the null
            // returned on a mismatch.
            if (!string.IsNullOrWhiteSpace(filter.value))
            {
                return inventory.Platform.Version;
            }
            return string.Empty;
        }

        public class Data
        {
            public string type;
            public string platformType;
            public Data()
            {
            }
        }
    }
}
