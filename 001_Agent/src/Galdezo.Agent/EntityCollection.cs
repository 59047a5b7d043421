/*
 * Lets callers that hold only a string id use typed collections. The explicit interface members
 * convert the id and forward to the abstract Get and List.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

namespace Galdezo.Agent
{
    using Rest;

    /// <summary>A collection segment of the REST API: takes an id (GET .../{id}) or lists (GET ...).</summary>
    internal interface IEntityCollection
    {
        IRestEntity Get(ZoneContext context, string id);

        IEnumerable List(ZoneContext context);
    }

    [RestResource]
    public abstract class EntityCollection<TID, TEntity> : IEntityCollection where TEntity : class
    {
        public abstract TEntity Get(ZoneContext context, TID id);

        public abstract IEnumerable<TEntity> List(ZoneContext context);

        IRestEntity IEntityCollection.Get(ZoneContext context, string id)
        {
            TID key;
            try
            {
                // The id is converted with the type's converter in the invariant culture. Any
                // conversion failure, such as "abc" for a Guid, returns null just like an unknown
                // id.
                key = (TID)TypeDescriptor.GetConverter(typeof(TID)).ConvertFromInvariantString(id);
            }
            catch (Exception)
            {
                return null;
            }
            // An entity that does not implement IRestEntity also gives null.
            return Get(context, key) as IRestEntity;
        }

        IEnumerable IEntityCollection.List(ZoneContext context)
        {
            return List(context);
        }
    }
}
