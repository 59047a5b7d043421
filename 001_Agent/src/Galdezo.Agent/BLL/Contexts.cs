/*
 * Exposes the contexts received from the server as REST entities, kept in a dictionary that
 * RefreshCache replaces as a whole. Value holds the current context given to the last refresh, and
 * HasValue is set after any refresh.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// ID and Name read straight through to the wrapped response.
    /// </summary>
    public class Context : Entity<Guid>
    {
        private readonly RefreshContextResponse m_Context;

        [RestProperty]
        public override Guid ID => m_Context.id;
        [RestProperty]
        public string Name => m_Context.name;

        internal Context(RefreshContextResponse context)
        {
            m_Context = context;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            // The annotations are sent only when full metadata is requested.
            if (request.Metadata == ODataMetadataLevel.full)
            {
                yield return new RestBooleanAnnotation("Org.OData.Core.V1.Computed", false);
                yield return new RestBooleanAnnotation("Org.OData.Core.V1.Immutable", false);
            }
            yield break;
        }
    }
    public class Contexts : EntityCollection<Guid, Context>
    {
        /// <summary>
        /// The dictionary is replaced and never changed in place, so a List result stays a complete
        /// snapshot. Volatile makes the new reference visible to other threads.
        /// </summary>
        private volatile Dictionary<Guid, Context> m_Cache = new Dictionary<Guid, Context>();
        private bool m_HasValue;
        private Context m_Value;

        internal bool HasValue
        {
            get => m_HasValue;
            private set => m_HasValue = value;
        }
        internal Context Value
        {
            get => m_Value;
            private set => m_Value = value;
        }

        internal Contexts()
        {

        }

        public override Context Get(ZoneContext context, Guid id)
        {
            // Returns null for an unknown id.
            if (m_Cache.TryGetValue(id, out var result))
                return result;

            else
                return null;
        }

        public override IEnumerable<Context> List(ZoneContext context)
        {
            return m_Cache.Values;
        }
        public bool Contains(Guid id)
        {
            return m_Cache.ContainsKey(id);
        }
        internal void RefreshCache(IEnumerable<RefreshContextResponse> contexts, RefreshContextResponse current = null)
        {
            var cache = new Dictionary<Guid, Context>();
            // Of two responses with the same id, the later one wins.
            foreach (var context in contexts)
                cache[context.id] = new Context(context);

            m_Cache = cache;
            // HasValue becomes true even when current is null, which separates "refreshed with no
            // current context" from "never refreshed".
            Value = current == null ? null : new Context(current);
            HasValue = true;
        }
    }
}
