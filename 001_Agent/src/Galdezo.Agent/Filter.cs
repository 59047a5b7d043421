using Galdezo.Json;

using System;
using System.Collections.Generic;

using APIFilter = Galdezo.API.Server.V2.Common.Filter;
using APIFilters = Galdezo.API.Server.V2.Common.Filters;
using APIFilterSet = Galdezo.API.Server.V2.Common.FilterSet;
using EntityAttribute = Galdezo.API.Server.V2.Common.EntityAttribute;
using Galdezo.Logger;
using Galdezo.Agent.BLL;

using Galdezo.API.Server.V2;
using Galdezo.Deploy;

namespace Galdezo.Agent {

    // Members are marked private but are internally visible because we're using them with the REST
    // serializer, using reflection. Members are serialized by attribute instead of member
    // visibility to be consistent with the web API, which serializes by attribute.

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class Filter : Deploy.Filter {

        internal Filter() {
        }

        /// <summary>
        /// Copies the scalar fields and builds content from link attributes only. Attributes of
        /// other types, or without a link or an entity, are skipped. content is never null after
        /// this; it is empty when nothing qualifies.
        /// </summary>
        internal Filter(APIFilter filter) {
            type = filter.type;
            @operator = filter.@operator;
            data = filter.data;
            value = filter.value;

            content = new List<Deploy.Content>();

            if (filter.attributes != null) {
                foreach (EntityAttribute attribute in filter.attributes) {
                    if (attribute.type == EntityAttributeType.Link && attribute.link.HasValue && attribute.entity != null) {
                        var item = new Deploy.Content {
                            contentId = attribute.link.Value,
                            name = attribute.name
                        };

                        object value;

                        // A file name in the attribute's own data wins over the one on the linked
                        // entity.
                        if (attribute.data != null && attribute.data.TryGetValue("file-name", out value) && value != null) {
                            item.filename = value.ToString();
                        }
                        else if (attribute.entity.TryGetValue("file-name", out value) && value != null) {
                            item.filename = value.ToString();
                        }

                        if (attribute.entity.TryGetValue("content-hash", out value) && value != null) {
                            item.hash = value.ToString();
                        }
                        if (attribute.entity.TryGetValue("file-size", out value) && value != null) {
                            // Convert.ToInt64 throws on a non-numeric value, and that exception
                            // escapes the constructor.
                            item.size = Convert.ToInt64(value);
                        }
                        // on-demand is read only from the attribute data, never from the entity.
                        // When it is absent, the default is left as it is.
                        if (attribute.data != null && attribute.data.TryGetValue("on-demand", out value) && value != null) {
                            item.onDemand = Convert.ToBoolean(value);
                        }

                        content.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Any exception is logged and counts as no match, including a handler lookup failure or
        /// data that cannot be converted. A broken filter never throws to the caller.
        /// </summary>
        internal bool Match(ZoneContext context, VariableSet variables, ExecuteContext executeContext) {

            LogManager.Write(LogLevel.Trace, TraceEvents.DEPLOY_FILTER, new object[] { type, data, @operator, value });

            try {
                FilterHandler filterHandler = FilterHandlers.Get(this);

                bool result = false;

                // convert the filter json data to a usable .net type
                object dataValue = Package.ToObject(filterHandler.DataType, data);

                // User-context filters run in the user host only while a user is present. Without
                // a user they fall back to the internal handler.
                if (filterHandler.Context == FilterContext.User && context.User != null) {
                    // execute user filter
                    result = context.UserHost.ExecuteFilter(context, this, dataValue, variables, executeContext);
                }
                else {
                    // execute internal filter
                    result = filterHandler.Match(context, this, dataValue, variables, executeContext);
                }

                LogManager.Write(LogLevel.Trace, TraceEvents.FILTER_COMPLETE, new object[] { type, data, @operator, value, result.ToString() });

                return result;
            } catch(Exception ex) {
                LogManager.Write(LogLevel.Error, TraceEvents.DEPLOY_FILTER_EXCEPTION, new object[] { type, data, @operator, value, ex.ToString() });
                return false;
            }
        }
    }

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class Filters {

        [JsonProperty(Required = true)]
        private List<FilterSet> filterSets;

        [JsonProperty(Ignore = IgnoreCondition.Default)]
        private FilterSetOperator @operator;

        /// <summary>
        /// An empty instance matches everything in Match.
        /// </summary>
        internal bool Empty { get { return this.filterSets.Count == 0; } }

        internal Filters() {
        }

        /// <summary>
        /// A null source gives an empty list, which matches. Sets whose filter list is null or
        /// empty are dropped, so FilterSet never gets a null list from here.
        /// </summary>
        internal Filters(APIFilters filters) {
            if (filters == null) {
                this.filterSets = new List<FilterSet>();
                return;
            }

            this.@operator = filters.@operator;
            this.filterSets = new List<FilterSet>(filters.filterSets.Count);
            foreach (APIFilterSet filterSet in filters.filterSets) {
                if (filterSet.filters != null && filterSet.filters.Count > 0) {
                    this.filterSets.Add(new FilterSet(filterSet));
                }
            }
        }

        internal bool Match(ZoneContext context, VariableSet variables, ExecuteContext executeContext) {
            // isolate operator
            FilterSetOperator innerOperator = this.@operator == FilterSetOperator.Or ? FilterSetOperator.And : FilterSetOperator.Or;

            if (filterSets.Count == 0) {
                return true;
            }

            // Evaluation short-circuits. With Or the first matching set decides, with And the
            // first failing set does; later sets and their filters are not run.
            foreach (FilterSet filterSet in filterSets) {
                // examine if filters match
                bool setMatched = filterSet.Match(context, innerOperator, variables, executeContext);

                // if items should match against one another, and one item matches, return true.
                // if items should not match against one another, and an item fails, return false.
                if (this.@operator == FilterSetOperator.Or) {
                    if (setMatched) {
                        return true;
                    }
                } else if (!setMatched) {
                    return false;
                }
            }

            // return true if mode is And (all items matched), false otherwise (none of the items matched)
            return this.@operator == FilterSetOperator.And;
        }
    }

    // FilterSets define the logical condition between filters.

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class FilterSet {

        // match-any filter if not filter result is needed
        [JsonProperty(Required = true)]
        private List<Filter> filters;

        internal FilterSet() {
        }

        internal FilterSet(APIFilterSet filterSet) {
            // filterSet.filters must not be null; Filters(APIFilters) only passes sets that have
            // filters.
            this.filters = new List<Filter>(filterSet.filters.Count);
            foreach (APIFilter filter in filterSet.filters) {
                this.filters.Add(new Filter(filter));
            }
        }

        internal bool Match(ZoneContext context, FilterSetOperator filterSetOperator, VariableSet variables, ExecuteContext executeContext) {
            if (this.filters.Count == 0) {
                // match everything
                return true;
            }

            // Filters run in list order and stop at the first decisive result, so later filters
            // are neither run nor logged.
            foreach (Filter filter in this.filters) {
                // examine if filters match
                bool result = filter.Match(context, variables, executeContext);

                if (filterSetOperator == FilterSetOperator.Or) {
                    // an item matched; return true
                    if (result) {
                        return true;
                    }
                } else if (!result) {
                    // an item didn't match; return false
                    return false;
                }
            }

            // return true if mode is And (all items matched), false otherwise (none of the items matched)
            return filterSetOperator == FilterSetOperator.And;
        }
    }
}
