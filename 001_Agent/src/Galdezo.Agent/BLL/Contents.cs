/*
 * Keeps one Content object per content id for a zone and maps each one to a file under the
 * configured cache path, in a folder for the zone and a Content, Icon or Package subfolder. Get,
 * Find and Resolve share a dictionary guarded by a reader-writer lock, reading first and taking
 * the write lock only to add a missing entry. Resolve also asks the content to fetch its data and
 * returns the file path only when the file exists and the content reports itself cached, then
 * records the access in the agent database. CleanDatabase removes entries and files that are too
 * old or unused too long, while the static CleanCache deletes files with no database entry and
 * stale work folders. UploadIcon and UploadPath are REST operations that need a zone context with
 * a user host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.Agent.Config;
using Galdezo.Agent.TaskHandlers;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Contents can be looked up only by id, because List throws NotSupportedException.
    /// </summary>
    public class Contents : EntityCollection<Guid, Content>
    {
        /// <summary>
        /// Each lookup searches under the read lock and re-checks under the write lock before
        /// adding, so each id maps to a single Content instance.
        /// </summary>
        private readonly Dictionary<Guid, Content> m_Cache = new Dictionary<Guid, Content>();
        /// <summary>
        /// With NoRecursion a thread cannot move from the read lock to the write lock, so every
        /// method releases the read lock before it takes the write lock.
        /// </summary>
        private readonly ReaderWriterLockSlim m_CacheLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        private readonly ZoneInfo m_Zone;

        internal Contents(ZoneInfo zone)
        {
            m_Zone = zone;
        }

        /// <summary>
        /// Never returns null: an unknown id gets a new Content built from the id alone.
        /// </summary>
        public override Content Get(ZoneContext context, Guid id)
        {
            m_CacheLock.EnterReadLock();
            try
            {
                if (m_Cache.TryGetValue(id, out var result))
                    return result;
            }
            finally { m_CacheLock.ExitReadLock(); }

            // The second lookup is needed because another thread may add the id between the read
            // lock's release and this point; Dictionary.Add would throw on that duplicate key.
            m_CacheLock.EnterWriteLock();
            try
            {
                if (!m_Cache.TryGetValue(id, out var result))
                    m_Cache.Add(id, result = new Content(id));
                return result;
            }
            finally { m_CacheLock.ExitWriteLock(); }
        }

        /// <summary>
        /// Returns null for a null model, otherwise the existing entry for model.id; an existing
        /// entry is returned unchanged and is not updated from the model.
        /// </summary>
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
        /// <summary>
        /// Returns the local file of the content, or null when the model is null, the file is
        /// missing or the content is not cached; owner picks the folder and is passed to a new
        /// Content.
        /// </summary>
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

            // The fetch runs outside the cache lock, so other threads can look up contents while
            // it runs.
            content.FetchContent(context, progress);

            string path = Resolve(content, owner);
            if (!File.Exists(path))
            {
                // A missing file resets the Cached flag, so the flag matches the disk for later
                // calls.
                content.Cached = false;
                return null;
            }
            if (!content.Cached)
                return null;

            // Only a successful resolve updates accessedAt, which is what CleanDatabase's unused
            // check reads.
            Touch(content, owner);
            return path;
        }

        public override IEnumerable<Content> List(ZoneContext context)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Example: zone Z, content C of type Package gives CachePath/Z/Package/C.content, while
        /// Content and Icon use a .cache extension; any other type gives null, which CleanDatabase
        /// checks for.
        /// </summary>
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

        /// <summary>Notes in the database that a content file of this zone is cached and used.</summary>
        internal void Touch(Content content, ContentType type)
        {
            // Matching on zone, content and type lets one content have separate entries as Content
            // and as Icon.
            var query = Json.Db.JsonQuery.And(Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.zoneId), m_Zone.ID), Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.contentId), content.ID), Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.type), (int)type));
            // cachedAt is set only when the entry is created, so the expiry counts from the first
            // use while accessedAt moves on each call.
            var entry = AgentDb.ContentTable.FirstOrDefault(query) ?? new AgentDb.ContentEntry { zoneId = m_Zone.ID, contentId = content.ID, type = (int)type, cachedAt = DateTime.UtcNow };
            entry.accessedAt = DateTime.UtcNow;
            AgentDb.ContentTable.Upsert(entry, query);
        }

        /// <summary>Removes the cached content of this zone cached longer than <paramref name="expire"/> or unused for <paramref name="unused"/>.</summary>
        /// <returns>The number of entries removed.</returns>
        internal int CleanDatabase(ZoneContext context, TimeSpan expire, TimeSpan unused)
        {
            // Captured once, so every entry is compared against the same moment.
            var now = DateTime.UtcNow;
            int count = 0;
            foreach (var entry in AgentDb.ContentTable.Query(Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.zoneId), m_Zone.ID)))
            {
                // An entry stays only if both dates are recent. Example: expire 30 days, unused 7
                // days, cached 10 days ago and last accessed 8 days ago means the entry is
                // removed.
                if (entry.cachedAt >= now - expire && entry.accessedAt >= now - unused)
                    continue;
                // Get creates the in-memory Content if needed, so its Cached flag can be reset
                // below.
                var content = Get(context, entry.contentId);
                var path = Resolve(content, (ContentType)entry.type);
                if (path != null && File.Exists(path))
                    File.Delete(path);
                content.Cached = false;
                // Removes by the same three keys Touch uses to upsert.
                AgentDb.ContentTable.Remove(Json.Db.JsonQuery.And(Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.zoneId), m_Zone.ID), Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.contentId), entry.contentId), Json.Db.JsonQuery.Equal(nameof(AgentDb.ContentEntry.type), entry.type)));
                count++;
            }
            return count;
        }

        /// <summary>Removes the files of the cache folder that no zone's content entry refers to, and the work folders of
        /// package runs unused for <c>Cache.ExpireUnusedContent</c> days.</summary>
        /// <returns>The number of files and folders removed.</returns>
        internal static int CleanCache(ZoneContext context)
        {
            // Holds paths relative to the cache root, compared without regard to case.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in AgentDb.ContentTable.Query())
                known.Add(Path.Combine(entry.zoneId.ToString(), ((ContentType)entry.type == ContentType.Package ? "Package" : (ContentType)entry.type == ContentType.Icon ? "Icon" : "Content"), entry.contentId + ((ContentType)entry.type == ContentType.Package ? ".content" : ".cache")));
            var root = Path.GetFullPath(Configuration.CachePath);
            // ExpireUnusedContent is read as a number of days.
            var unused = DateTime.UtcNow.AddDays(-Configuration.Cache.ExpireUnusedContent);
            int count = 0;
            // Without a cache folder there is nothing to remove.
            if (!Directory.Exists(root))
                return 0;
            foreach (var zone in Directory.GetDirectories(root))
            {
                // An IOException ends the work on this zone folder only, and the loop goes on with
                // the next zone.
                try
                {
                    foreach (var folder in new[] { "Content", "Icon", "Package" })
                        if (Directory.Exists(Path.Combine(zone, folder)))
                            foreach (var file in Directory.GetFiles(Path.Combine(zone, folder)))
                                if (!known.Contains(Path.GetRelativePath(root, file)))
                                {
                                    File.Delete(file);
                                    count++;
                                }
                    if (Directory.Exists(Path.Combine(zone, "Work")))
                        foreach (var work in Directory.GetDirectories(Path.Combine(zone, "Work")))
                            if (Directory.GetLastWriteTimeUtc(work) < unused)
                            {
                                Directory.Delete(work, true);
                                count++;
                            }
                }
                catch (IOException)
                {
                    // a file in use: removed by a later run
                }
            }
            return count;
        }

        /// <summary>
        /// Handles the "file,number" icon resource form. Example: "tool.exe,2" gives "tool.ico",
        /// while a path with no numeric suffix after its last comma gives its plain file name.
        /// </summary>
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
                var extractor = context.UserHost;
                if (extractor != null)
                {
                    // The path is first expanded by the context's path parser before the icon is
                    // extracted.
                    string icon = context.Path.Parse(path);
                    using (var stream = new MemoryStream(extractor.ExtractIcon(icon, size)))
                        return new Content(context.ZoneInfo.UploadContent(context, size.HasValue ? Path.ChangeExtension(icon, ".png") : GetIconName(icon), stream, size));
                }
            }

            // Reached when the session is not a zone context or the context has no user host.
            throw new RestBadRequestException("Context is required.");
        }
        [RestOperation(Type = RestOperationKind.Default)]
        public Task UploadPath(RestRequestContext request, string path)
        {
            // Checks the user host before the handler is created.
            if ((request.Session as ZoneContext)?.UserHost == null) throw new RestBadRequestException("Context is required.");
            var handler = new UploadPath(request.Session as ZoneContext, path);
            // The upload runs as a queued task, and the returned Task wraps that handler for the
            // REST response.
            TaskManager.Enqueue(handler, false, false);

            return new Task(handler);
        }
    }
}
