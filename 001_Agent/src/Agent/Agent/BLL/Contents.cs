using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Galdezo.Agent.Config;
using Galdezo.Agent.TaskHandlers;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    public class Contents : EntityCollection<Guid, Content>
    {
        private readonly Dictionary<Guid, Content> m_Cache = new Dictionary<Guid, Content>();
        private readonly ReaderWriterLockSlim m_CacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        private readonly Zone m_Zone;

        internal Contents(Zone zone)
        {
            m_Zone = zone;
        }

        public override Content Get(ZoneContext context, Guid id)
        {
            m_CacheLock.EnterReadLock();
            try
            {
                if (m_Cache.TryGetValue(id, out var result))
                    return result;
            }
            finally { m_CacheLock.ExitReadLock(); }

            return null;
        }

        internal Content Find(ZoneContext context, API.Server.V2.Common.Content model)
        {
            if (model == null)
                return null;

            m_CacheLock.EnterReadLock();
            Content result;
            try { m_Cache.TryGetValue(model.id, out result); }
            finally { m_CacheLock.ExitReadLock(); }

            if (result == null)
            {
                m_CacheLock.EnterWriteLock();
                try
                {
                    if (!m_Cache.TryGetValue(model.id, out result))
                        m_Cache.Add(model.id, result = new Content(model));
                }
                finally { m_CacheLock.ExitWriteLock(); }
            }

            return result;
        }
        internal string Resolve(ZoneContext context, Deploy.Content model, ContentType owner, Progress progress = null)
        {
            if (model == null)
                return null;

            m_CacheLock.EnterReadLock();
            Content content;
            try { m_Cache.TryGetValue(model.contentId, out content); }
            finally { m_CacheLock.ExitReadLock(); }

            if (content == null)
            {
                m_CacheLock.EnterWriteLock();
                try
                {
                    if (!m_Cache.TryGetValue(model.contentId, out content))
                        m_Cache.Add(model.contentId, content = new Content(model, owner));
                }
                finally { m_CacheLock.ExitWriteLock(); }
            }

            content.RemoteUpdate(context, progress);

            string path = Resolve(content, owner);
            if (!File.Exists(path))
            {
                content.Cached = false;
                return null;
            }
            if (!content.Cached)
                return null;

            return path;
        }

        public override IEnumerable<Content> List(ZoneContext context)
        {
            throw new NotSupportedException();
        }
        internal string Resolve(Content content, ContentType type = ContentType.Content)
        {
            switch (type)
            {
                case ContentType.Content:
                    return Path.GetFullPath(Path.Combine(Configuration.CachePath, m_Zone.ID.ToString(), "Content", content.ID + ".cache"));
                case ContentType.Icon:
                    return Path.GetFullPath(Path.Combine(Configuration.CachePath, m_Zone.ID.ToString(), "Icon", content.ID + ".cache"));
                case ContentType.Package:
                    return Path.GetFullPath(Path.Combine(Configuration.CachePath, m_Zone.ID.ToString(), "Package", content.ID + ".content"));
                default: return null;
            }
        }

        private string GetIconName(string path)
        {
            int index = path.LastIndexOf(',');
            if (index != -1 && int.TryParse(path.Substring(index + 1), out int _))
                return Path.GetFileNameWithoutExtension(Path.GetFileName(path.Substring(0, index))) + ".ico";

            return Path.GetFileName(path);
        }
        [RestOperation(Type = RestOperationKind.Default)]
        public Content UploadIcon(RestRequestContext request, string path, int? size = 128)
        {
            if (request.Session is ZoneContext context)
            {
                var extractor = context.IconExtractor;
                if (extractor != null)
                {
                    string icon = context.IconLocator.Parse(path);
                    using (var stream = new MemoryStream(extractor.ExtractIcon(icon, size)))
                        return new Content(context.Zone.UploadContent(context, size.HasValue ? Path.ChangeExtension(icon, ".png") : GetIconName(icon), stream, size));
                }
            }

            throw new RestBadRequestException("Context is required.");
        }
        [RestOperation(Type = RestOperationKind.Default)]
        public Task UploadPath(RestRequestContext request, string path)
        {
            var handler = new UploadPath(request.Session as ZoneContext, path);
            TaskManager.Enqueue(handler, false, false);

            return new Task(handler);
        }
    }
}
