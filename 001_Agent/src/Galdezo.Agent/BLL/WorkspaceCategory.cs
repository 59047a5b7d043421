using Galdezo.API.Server.V2.Agent;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// A category for workspace items.
    /// </summary>
    public class WorkspaceCategories : EntityCollection<Guid, WorkspaceCategory>
    {
        private readonly Dictionary<Guid, WorkspaceCategory> categories = new Dictionary<Guid, WorkspaceCategory>();

        internal WorkspaceCategories(IEnumerable<RefreshCategoryResponse> categories)
        {
            if (categories == null)
                return;
            foreach (RefreshCategoryResponse category in categories)
                this.categories.Add(category.id, new WorkspaceCategory(category));
        }

        /// <summary>
        /// Get a specific <see cref="WorkspaceCategory"/>.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override WorkspaceCategory Get(ZoneContext context, Guid id)
        {
            if (!this.categories.TryGetValue(id, out WorkspaceCategory category))
                return null;
            return category;
        }

        /// <summary>
        /// Get all registered <see cref="WorkspaceCategory"/> objects.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IEnumerable<WorkspaceCategory> List(ZoneContext context)
        {
            return this.categories.Values;
        }
    }
    /// <summary>
    /// A single workspace category.
    /// </summary>
    public class WorkspaceCategory : Entity<Guid>
    {
        private readonly RefreshCategoryResponse category;

        /// <summary>
        /// The unique ID of the category.
        /// </summary>
        [RestProperty]
        public override Guid ID { get { return this.category.id; } }

        /// <summary>
        /// The icon of the category.
        /// </summary>
        [RestProperty]
        public Content Icon
        {
            get
            {
                ZoneContext context = RestRequestContext.Current?.Session as ZoneContext;
                return context.ZoneInfo.Contents.Get(context, category.icon);
            }
        }

        /// <summary>
        /// The color of the category.
        /// </summary>
        [RestProperty]
        public string Color { get { return this.category.color; } }

        /// <summary>
        /// The name of the category.
        /// </summary>
        [RestProperty]
        public string Name { get { return this.category.name; } }

        /// <summary>
        /// The description of the category.
        /// </summary>
        [RestProperty]
        public string Description { get { return this.category.description; } }

        internal WorkspaceCategory(RefreshCategoryResponse category)
        {
            this.category = category;
        }

        /// <summary>
        /// For metadata, always include annotations.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
                return new IRestAnnotation[]
                {
                    new RestBooleanAnnotation(nameof(this.category.allowRating), false),
                    new RestBooleanAnnotation(nameof(this.category.required), false),
                };
            return new IRestAnnotation[] {};
        }
    }
    /// <summary>
    /// A single workspace Tag.
    /// </summary>
    public class WorkspaceTag : Entity<Guid>
    {
        private readonly RefreshTagResponse tag;

        /// <summary>
        /// The unique ID of the tag.
        /// </summary>
        [RestProperty]
        public override Guid ID { get { return this.tag.id; } }

        /// <summary>
        /// The icon of the tag.
        /// </summary>
        [RestProperty]
        public Content Icon
        {
            get
            {
                ZoneContext context = RestRequestContext.Current?.Session as ZoneContext;
                return context.ZoneInfo.Contents.Get(context, tag.icon);
            }
        }

        /// <summary>
        /// The color of the tag.
        /// </summary>
        [RestProperty]
        public string Color { get { return this.tag.color; } }

        /// <summary>
        /// The name of the tag.
        /// </summary>
        [RestProperty]
        public string Name { get { return this.tag.name; } }

        /// <summary>
        /// The description of the tag.
        /// </summary>
        [RestProperty]
        public string Description { get { return this.tag.description; } }

        internal WorkspaceTag(RefreshTagResponse tag)
        {
            this.tag = tag;
        }

        /// <summary>
        /// For metadata, always include annotations.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
                return new IRestAnnotation[]
                {
                    new RestBooleanAnnotation(nameof(this.tag.allowRating), false),
                    new RestBooleanAnnotation(nameof(this.tag.required), false),
                };
            return new IRestAnnotation[] {};
        }
    }

    /// <summary>
    /// A collection of all tags.
    /// </summary>
    public class WorkspaceTags : EntityCollection<Guid, WorkspaceTag>
    {
        private readonly Dictionary<Guid, WorkspaceTag> tags = new Dictionary<Guid, WorkspaceTag>();

        internal WorkspaceTags(IEnumerable<RefreshTagResponse> tags)
        {
            foreach (RefreshTagResponse tag in tags)
                this.tags.Add(tag.id, new WorkspaceTag(tag));
        }

        /// <summary>
        /// Get a specific <see cref="WorkspaceTag"/>.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override WorkspaceTag Get(ZoneContext context, Guid id)
        {
            if (!this.tags.TryGetValue(id, out var tag))
                return null;
            return tag;
        }

        /// <summary>
        /// Get all registered <see cref="WorkspaceTag"/> objects.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IEnumerable<WorkspaceTag> List(ZoneContext context)
        {
            return this.tags.Values;
        }
    }
}
