/*
 * Agent-context filter handler that reports location contexts by ID. In primary mode it returns
 * the ID of the zone's current context as a string; otherwise it returns a list of the IDs from
 * the zone's context list. The return type therefore differs between modes: a string or a
 * List<string>.
 */
using Galdezo.API.Server.V2.Inventory;
using Galdezo.Deploy;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent.AgentFilters
{
    using Filter = Galdezo.Deploy.Filter;
    public class Location : FilterHandler<Location.Data>
    {
        public override FilterContext Context
        {
            get
            {
                return FilterContext.Agent;
            }
        }

        public Location()
        {
        }

        public override object Execute(DeployContext context, Filter filter, Location.Data data, VariableSet variables, ExecuteContext executeContext)
        {
            bool primary = data.primary;
            if (primary)
            {
                if ((context as ZoneContext).ZoneInfo.Contexts.Value != null)
                {
                    Galdezo.Agent.BLL.Context primaryContext = (context as ZoneContext).ZoneInfo.Contexts.Value;
                    return (primaryContext != null) ? primaryContext.ID.ToString() : null;
                }
                if ((context as ZoneContext).ZoneInfo.Contexts.Value != null)
                {
                    Galdezo.Agent.BLL.Context primaryContext = (context as ZoneContext).ZoneInfo.Contexts.Value;
                    return (primaryContext != null) ? primaryContext.ID.ToString() : null;
                }
                // With no current context, primary mode yields an empty string rather than null.
                return string.Empty;
            }
            else
            {
                // The capacity of 4 is only an initial size; the list grows as needed.
                List<string> list = new List<string>(4);
                using (IEnumerator<Galdezo.Agent.BLL.Context> enumerator = (context as ZoneContext).ZoneInfo.Contexts.List(context as ZoneContext).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        list.Add(enumerator.Current.ID.ToString());
                    }
                }
                // The second pass adds an ID only when its string form is not already in the list.
                using (IEnumerator<Galdezo.Agent.BLL.Context> enumerator = (context as ZoneContext).ZoneInfo.Contexts.List(context as ZoneContext).GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        Galdezo.Agent.BLL.Context current = enumerator.Current;
                        if (!list.Contains(current.ID.ToString()))
                        {
                            list.Add(current.ID.ToString());
                        }
                    }
                }
                return list;
            }
        }

        public class Data
        {
            /// <summary>
            /// Defaults to true, so settings that omit primary receive the single current context
            /// ID.
            /// </summary>
            public bool primary = true;
        }
    }
}
