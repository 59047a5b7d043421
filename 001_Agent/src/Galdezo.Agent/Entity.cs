/*
 * Defines REST-exposed entity types: a small immutable reference carrying an id, a type and an
 * optional name, and an abstract base whose IRestEntity members reject ID, Patch, Set and Delete
 * with NotSupportedException and return no annotations by default. The generic subclass supplies a
 * typed ID and maps the string ID to its ToString result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Galdezo.Agent
{
    using Logger;
    using Rest;

    [RestResource]
    public class EntityRef
    {
        [RestProperty]
        public Guid ID { get; }

        [RestProperty]
        public EntityType Type { get; }

        [RestProperty]
        public string Name { get; }

        /// <summary>
        /// Leaves Name null; the three-argument overload sets it.
        /// </summary>
        internal EntityRef(Guid id, EntityType type)
        {
            ID = id;
            Type = type;
        }

        internal EntityRef(Guid id, EntityType type, string name) : this(id, type)
        {
            Name = name;
        }
    }

    #region Entity

    public abstract class Entity<TID> : Entity, IRestEntity<TID>
    {
        public abstract TID ID { get; }

        /// <summary>
        /// Re-implements the interface member, so REST callers get ID.ToString() here instead of
        /// the base class's NotSupportedException.
        /// </summary>
        string IRestEntity.ID
        {
            get
            {
                return ID.ToString();
            }
        }
    }

    [RestResource]
    public abstract class Entity : IRestEntity
    {
        string IRestEntity.ID
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Override to add annotations; the default yields an empty sequence rather than null.
        /// </summary>
        protected virtual IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            yield break;
        }

        IEnumerable<IRestAnnotation> IRestEntity.GetAnnotations(RestRequestContext request)
        {
            return GetAnnotations(request);
        }

        IRestEntity IRestEntity.Patch(RestRequestContext request, RestEntry input)
        {
            throw new NotSupportedException();
        }

        void IRestEntity.Set(RestRequestContext request, string segment, IRestEntity entity)
        {
            throw new NotSupportedException();
        }

        void IRestEntity.Delete(RestRequestContext request)
        {
            throw new NotSupportedException();
        }
    }

    #endregion
}
