/*
 * Exposes the agent through the REST layer: a root resource with its version, loaded plugin
 * modules, sessions, tasks and current zone, plus functions that forward file, icon and path
 * pickers and the launcher toggle to the session's user host. Content entries describe files kept
 * in the zone's content store, and reading one blocks on a background fetch whenever its Cached
 * flag is false. Fetches are shared per Content instance under a lock, and a failed fetch is
 * replaced by a new one on the next request. Icons are built on demand from the header content:
 * the image is center-cropped, scaled to 256 by 256, encoded as PNG, prefixed with a small header
 * and stored as a separate file.
 */
using System;
using System.IO;
using System.Reflection;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using Galdezo.WebServer;
using Galdezo.Deploy;
using Galdezo.Common;
using System.Security.Cryptography;
using Galdezo.API.Server.V2;
using Galdezo.Agent.Config;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using Galdezo.Json;
using Galdezo.Agent.TaskHandlers;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// Reads the version of the assembly that defines Agent once, at construction; afterwards only
    /// Major can change, through its internal setter.
    /// </summary>
    [RestResource]
    public class AgentVersion
    {
        [RestProperty]
        public int Major { get; internal set; }

        [RestProperty]
        public int Minor { get; }

        [RestProperty]
        public int Build { get; }

        [RestProperty]
        public int Revision { get; }

        [RestProperty]
        public string BuildType { get; }

        [RestProperty]
        public string Version { get; }

        internal AgentVersion()
        {
            var _version = typeof(Agent).Assembly.GetName().Version;
            BuildType = "";
            Major = _version.Major;
            Minor = _version.Minor;
            Build = _version.Build;
            Revision = _version.Revision;
            Version = _version.ToString() + (!BuildType.Equals("") ? " (" + BuildType + ")" : "");
        }
    }

    /// <summary>
    /// Root REST resource of the agent. Version, Modules, Sessions and Tasks are created once with
    /// the instance and returned on every read, while Zone is rebuilt from the calling session each
    /// time.
    /// </summary>
    public class Agent : Entity<String>
    {
        private readonly AgentVersion _version = new AgentVersion();
        private readonly AgentModules _modules = new AgentModules();
        private readonly Sessions _sessions = new Sessions();
        private readonly Tasks _tasks = new Tasks();

        [RestProperty]
        public override String ID { get { return ""; } }

        [RestProperty]
        public AgentVersion Version { get { return _version; } }

        [RestProperty]
        public AgentModules Modules { get { return _modules; } }

        [RestProperty]
        public Sessions Sessions { get { return _sessions; } }

        /// <summary>
        /// Requires the current request's session to be a ZoneContext; otherwise the as-cast yields
        /// null and reading ZoneInfo throws a NullReferenceException.
        /// </summary>
        [RestProperty]
        public Zone Zone { get { return new Zone((RestRequestContext.Current.Session as ZoneContext).ZoneInfo); } }

        [RestProperty]
        public Tasks Tasks { get { return _tasks; } }

        internal Agent()
        {
        }

        internal delegate void ReloadWebServerDecl();

        /// <summary>Reloads the offline UI of the web server (set by the service once the server runs).</summary>
        internal static ReloadWebServerDecl ReloadWebServer;

        /// <summary>Where deployments started by the agent run.</summary>
        internal static DeploymentMode DeploymentMode { get; set; } = DeploymentMode.Service;

        /// <summary>Whether the web server has an offline UI to serve.</summary>
        internal static bool IsOfflineUIAvailable { get; set; }

        /// <summary>The package state history: which action set of which package ran for whom, and where to continue.</summary>
        internal static readonly Json.Db.JsonTable<AgentPackageStateEntry> packageStates = BLL.JsonSchema.AgentDb.Table<AgentPackageStateEntry>("packageStates");

        /// <summary>
        /// Row shape of the packageStates table; continueAt is nullable, so an entry can exist
        /// without a continuation point.
        /// </summary>
        internal class AgentPackageStateEntry
        {
            public Guid packageId;
            public Guid version;
            public Guid zoneId;
            public string identity;
            public Guid? continueAt;
            public API.Server.V2.ActionSetType type;
        }

        /// <summary>
        /// The path is run through Parse on the session's variable set before the user host sees
        /// it, and a null result becomes a bad-request error rather than an empty dictionary.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public Dictionary<string, object> GetMetadata(RestRequestContext request, String path)
        {
            ZoneContext zc = request.Session as ZoneContext;
            // Each operation below needs an active user host on the session; without one the call
            // fails with a bad-request error before anything is forwarded.
            IUserHost userHost = zc.UserHost ?? throw new RestBadRequestException("No active Deploy interface");
            Dictionary<string, object> metadata = userHost.GetMetadata(zc.AgentVariables.variables, zc.AgentVariables.variables.Parse(path));
            if (metadata == null)
                throw new RestBadRequestException("File not found");
            return metadata;
        }

        /// <summary>
        /// The user host's selection is returned only after Resolve on the session's variable set
        /// has been applied to it; SelectIcon and SelectPath follow the same pattern.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Function)]
        public String SelectFile(RestRequestContext request, String title = null, String filter = null, bool followLinks = true)
        {
            ZoneContext zc = request.Session as ZoneContext;
            IUserHost userHost = zc.UserHost ?? throw new RestBadRequestException("No active Deploy interface");
            return zc.AgentVariables.variables.Resolve(userHost.SelectFile(title, filter, followLinks));
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public String SelectIcon(RestRequestContext request, String title = null, String filter = null)
        {
            ZoneContext zc = request.Session as ZoneContext;
            IUserHost userHost = zc.UserHost ?? throw new RestBadRequestException("No active Deploy interface");
            return zc.AgentVariables.variables.Resolve(userHost.SelectIcon(title, filter, null));
        }

        [RestOperation(Type = RestOperationKind.Function)]
        public String SelectPath(RestRequestContext request, String title = null, bool create = false)
        {
            ZoneContext zc = request.Session as ZoneContext;
            IUserHost userHost = zc.UserHost ?? throw new RestBadRequestException("No active Deploy interface");
            return zc.AgentVariables.variables.Resolve(userHost.SelectPath(title, create));
        }

        /// <summary>
        /// Declared as an action, so it returns no value; show and startup are forwarded unchanged
        /// to ToggleLauncher.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Action)]
        public void Launcher(RestRequestContext request, Boolean show = true, Boolean startup = false)
        {
            ZoneContext zc = request.Session as ZoneContext;
            IUserHost userHost = zc.UserHost ?? throw new RestBadRequestException("No active Deploy interface");
            userHost.ToggleLauncher(show, startup);
        }
    }

    /// <summary>
    /// Holds one loaded plugin module's name and version; a new instance is built on each lookup
    /// and never changes.
    /// </summary>
    public class AgentModule : Entity<String>
    {
        private readonly String _id;
        private readonly String _version;

        [RestProperty]
        public override String ID { get { return _id; } }

        [RestProperty]
        public String Version { get { return _version; } }

        internal AgentModule(String id, String version)
        {
            _id = id;
            _version = version;
        }

        /// <summary>
        /// The readonly and collection annotations, both false, are added only for verbose
        /// metadata; every other level gets an empty array.
        /// </summary>
        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Verbose)
                return new IRestAnnotation[] { new RestBooleanAnnotation("readonly", false), new RestBooleanAnnotation("collection", false) };
            return new IRestAnnotation[0];
        }
    }

    public class AgentModules : EntityCollection<String, AgentModule>
    {
        internal AgentModules()
        {
        }

        /// <summary>
        /// Scans the loaded modules in order, comparing assembly names case-insensitively, so a
        /// request for "abc" matches a module named "ABC". The first match wins if two modules
        /// share a name, and null is returned when none matches.
        /// </summary>
        public override AgentModule Get(ZoneContext context, String id)
        {
            foreach (var module in Galdezo.Deploy.PluginSystem.Modules)
                if (String.Equals(module.GetName().Name, id, StringComparison.OrdinalIgnoreCase))
                    return new AgentModule(module.GetName().Name, module.GetName().Version.ToString());
            return null;
        }

        /// <summary>
        /// Lazily yields a fresh AgentModule per module each time the sequence is enumerated, so a
        /// result reflects the module list at enumeration time.
        /// </summary>
        public override IEnumerable<AgentModule> List(ZoneContext context)
        {
            foreach (var module in PluginSystem.Modules)
                yield return new AgentModule(module.GetName().Name, module.GetName().Version.ToString());
        }
    }

    /// <summary>
    /// A content file in the zone's store, identified by a Guid and served as a stream. _fetcher
    /// holds the current or most recent fetch for this instance, and _cached records whether the
    /// file is taken as present; the two are tied together through the Cached setter.
    /// </summary>
    public class Content : Entity<System.Guid>, IRestStreamProvider
    {
        private bool _cached = false;
        private ContentFetch _fetcher = null;

        private readonly Guid _id;
        private readonly String _contentType;
        private readonly String _file;
        private readonly String _hash;
        private readonly DateTime _lastModified;
        private readonly long _length;
        private readonly ContentType _type;

        [RestProperty]
        public override Guid ID { get { return _id; } }

        /// <summary>
        /// Setting Cached to false also drops the stored fetcher, so the next read queues a fresh
        /// fetch even if the previous one succeeded.
        /// </summary>
        [RestProperty]
        public bool Cached { get { return _cached; } set { _cached = value; if (!value) _fetcher = null; } }

        [RestProperty]
        public String ContentType { get { return _contentType; } }

        public String FileName { get { return _file; } }

        [RestProperty]
        public String Hash { get { return _hash; } }

        [RestProperty]
        public DateTime LastModified { get { return _lastModified; } }

        [RestProperty]
        public long Length { get { return _length; } }

        internal ContentType type { get { return _type; } }

        bool IRestStreamProvider.AllowCompression => true;
        bool IRestStreamProvider.PreventCaching => false;

        /// <summary>
        /// Built from an ID alone: the file name, MIME type and hash stay null and the length is 0,
        /// so Exists accepts only a file of length 0 here.
        /// </summary>
        internal Content(Guid id)
        {
            _id = id;
            _type = Deploy.ContentType.Header;
        }

        /// <summary>
        /// The MIME type is looked up from the file name through MimeTypes, and the store slot is
        /// always Header.
        /// </summary>
        internal Content(Galdezo.API.Server.V2.Common.Content content)
        {
            _id = content.id;
            _file = content.filename;
            _contentType = MimeTypes.GetMime(content.filename).Type;
            _length = content.size;
            _hash = content.hash;
            _type = Deploy.ContentType.Header;
        }

        /// <summary>
        /// Same as above, but built from a deployment record, with the store slot chosen by the
        /// caller.
        /// </summary>
        internal Content(Deploy.Content content, ContentType type)
        {
            _id = content.contentId;
            _file = content.filename;
            _contentType = MimeTypes.GetMime(content.filename).Type;
            _length = content.size;
            _hash = content.hash;
            _type = type;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            // A session without a user counts as an administrator and gets the /admin prefix; a
            // user session gets /api/zone, giving a fetch link such as /api/zone/content/ followed
            // by the Guid.
            var isAdmin = (request.Session as ZoneContext).User == null;
            var result = new List<IRestAnnotation>(4) { new RestStringAnnotation("fetch", (isAdmin ? "/admin" : "/api/zone" ) + "/content/" + ID.ToString()) };

            if (request.Metadata == ODataMetadataLevel.Verbose)
            {
                result.Add(new RestBooleanAnnotation("readonly", false));
                result.Add(new RestBooleanAnnotation("collection", false));
            }

            return result;
        }

        public bool IsInline(RestRequestContext request)
        {
            return true;
        }

        public System.IO.Stream GetStream(RestRequestContext request)
        {
            // Uses the slot recorded at construction, so a REST read of an icon-typed Content
            // opens the icon file and may block while the file is fetched.
            return GetStream(request.Session as ZoneContext, type);
        }

        /// <summary>
        /// Checks the stored file cheapest first: presence, then size unless the expected length is
        /// -1, then a SHA-256 digest. The digest is skipped when the expected length is 0, the hash
        /// is null or Configuration.Content.Hash is off; in those cases a present file of the right
        /// size counts as valid.
        /// </summary>
        internal bool Exists(ZoneContext context)
        {
            var path = context.ZoneInfo.Contents.Resolve(this, type);
            FileInfo fi = new FileInfo(path);
            if (!fi.Exists)
                return false;
            if (Length != -1 && Length != fi.Length)
                return false;
            if (Length == 0 || Hash == null || !Configuration.Content.Hash)
                return true;
            using (var hasher = SHA256.Create())
            {                
                // BitConverter renders the digest as dash-separated uppercase hex pairs such as
                // "AB-01-…"; removing the dashes and comparing without case lets a stored hash in
                // lowercase match as well.
                using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return String.Equals(BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", ""), Hash, StringComparison.OrdinalIgnoreCase);                
            }
        }

        /// <summary>
        /// Touch runs before either mode. Write mode creates any missing directory and opens the
        /// file with FileMode.Create and no sharing, which truncates an earlier file. Read mode
        /// first waits for a fetch if Cached is false, then opens the file for shared reading.
        /// </summary>
        internal Stream GetStream(ZoneContext context, ContentType type = Deploy.ContentType.Header, bool write = false)
        {
            var path = context.ZoneInfo.Contents.Resolve(this, type);
            context.ZoneInfo.Contents.Touch(this, type);
            if (write)
            {
                var dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return File.Open(path, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            // Cached is not changed here, so each read that finds it false goes through
            // FetchContent, which reuses the existing fetcher unless that fetcher failed or Cached
            // was reset.
            if (!Cached)
            {
                // Fetch Content 
                FetchContent(context);
            }
            return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Queues a fetch without waiting. Under the instance lock a new ContentFetch is created
        /// only if none exists or the last one ended with an exception, so concurrent callers share
        /// a single fetch.
        /// </summary>
        internal void FetchAsync(ZoneContext context)
        {
            lock (this)
                if (_fetcher == null || _fetcher.Exception != null)
                {
                    _fetcher = new ContentFetch(context, this);
                    TaskManager.Enqueue(_fetcher, false, true);
                }
        }

        /// <summary>
        /// Joins or starts the same shared fetch as FetchAsync, then blocks until it finishes.
        /// </summary>
        internal void FetchContent(ZoneContext context, Deploy.Progress progress = null)
        {
            ContentFetch fetcher;
            lock (this)
            {
                if (_fetcher == null || _fetcher.Exception != null)
                {
                    _fetcher = new ContentFetch(context, this);
                    TaskManager.Enqueue(_fetcher, false, true);
                }
                fetcher = _fetcher;
            }
            // Progress is attached as a child only when the caller supplies one. The wait runs
            // outside the lock, so other threads can join the same fetcher in the meantime.
            if (progress != null)
                progress.Child(fetcher.Progress);
            fetcher.TaskWait();
            // A failed fetch is rethrown to every waiter, and because _fetcher keeps the failed
            // instance, the next call replaces it with a new attempt.
            if (fetcher.Exception != null)
                throw fetcher.Exception;
        }

        /// <summary>
        /// Scales image to the requested size, where a null dimension keeps the source's, after
        /// cropping the source to a centered region. The aspect ratio comes from destRect.Width /
        /// destRect.Height in integer arithmetic, so for a 256 by 256 target it is 1 and the crop
        /// is a centered square.
        /// </summary>
        private Bitmap ResizeImage(Bitmap image, Int32? width, Int32? height)
        {
            // Prepare
            var sourceX = 0;
            var sourceY = 0;
            var sourceWidth = image.Width;
            var sourceHeight = image.Height;
            var source = new Rectangle(sourceX, sourceY, sourceWidth, sourceHeight);
            var destination = new Bitmap(width == null ? image.Width : width.Value, height == null ? image.Height : height.Value);
            var destRect = new Rectangle(0, 0, destination.Width, destination.Height);

            // clip
            if (image.Width > image.Height)
            {
                // Landscape example: a 400 by 300 image gives source.Width = round(300 × 1) = 300,
                // which is less than 400, so the crop keeps the full height and starts at X = (400
                // − 300) / 2 = 50.
                source.Width = (Int32)Math.Round((Double)image.Height * (Double)(destRect.Width / destRect.Height));
                if (source.Width < image.Width)
                {
                    source.Height = image.Height;
                    source.X = (image.Width - source.Width) / 2;
                }
                else
                {
                    source.Height = (Int32)Math.Round(image.Height * ((Double)image.Width / (Double)source.Width));
                    source.Width = image.Width;
                    source.Y = (image.Height - source.Height) / 2;
                }
            }
            else
            {
                // Portrait example: a 300 by 400 image gives source.Height = 300, which is less
                // than 400, so the crop keeps the full width and starts at Y = 50. A 300 by 300
                // image reaches the inner else branch with width 300 and X = 0, so the whole image
                // is kept.
                source.Height = (Int32)Math.Round((Double)image.Width * (Double)(destRect.Height / destRect.Width));
                if (source.Height < image.Height)
                {
                    source.Width = image.Width;
                    source.Y = (image.Height - source.Height) / 2;
                }
                else
                {
                    source.Width = (Int32)Math.Round(image.Width * ((Double)image.Height / (Double)source.Height));
                    source.Height = image.Height;
                    source.X = (image.Width - source.Width) / 2;
                }
            }

            // Resize
            using (var graphics = Graphics.FromImage(destination))
            {
                // set parameters
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                // These settings, together with SourceCopy on the line above, select the
                // highest-quality filters and copy pixels, alpha included, instead of blending
                // them over the new bitmap.
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

                // wrap mode
                using (var wrapMode = new ImageAttributes())
                {
                    // TileFlipXY mirrors the image past its edges when the bicubic filter samples
                    // outside the source rectangle, so those samples are not empty.
                    wrapMode.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY);

                    // draw image
                    graphics.DrawImage(image, destRect, source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, wrapMode);
                }
            }

            return destination;
        }

        /// <summary>
        /// Returns the icon file's path and builds the file from the header content only when it is
        /// missing or empty. An existing non-empty file is returned without checking the header
        /// again, and null is returned when no icon data can be produced.
        /// </summary>
        public String ToIcon(ZoneContext context)
        {
            var path = context.ZoneInfo.Contents.Resolve(this, Deploy.ContentType.Icon);
            var info = new FileInfo(path);
            if (!info.Exists || info.Length == 0)
            {
                using (var stream = GetIconData(context))
                {
                    if (stream == null)
                        return null;
                    // Write mode creates the directory if needed and truncates any empty file left
                    // at the path.
                    using (var file = GetStream(context, Deploy.ContentType.Icon, true))
                        stream.CopyTo(file);
                }
            }
            return path;
        }

        /// <summary>
        /// Reads the header content, fetching it if needed, and turns it into a 256 by 256 PNG.
        /// Returns an in-memory stream holding a 22-byte header followed by that PNG, positioned at
        /// 0, or null when the PNG comes out empty.
        /// </summary>
        private Stream GetIconData(ZoneContext context)
        {
            MemoryStream result = null;
            using (var stream = GetStream(context, Deploy.ContentType.Header))
            using (var image = (Bitmap)Image.FromStream(stream))
            {
                if (image == null)
                    return null;
                using (var png = new MemoryStream(65536))
                {
                    int width = image.Width;
                    int height = image.Height;
                    // An image that is already 256 by 256 is saved as it is; any other size goes
                    // through the center crop and rescale, and width and height are then taken
                    // from the resized bitmap.
                    if (width != 256 || height != 256)
                        using (var resized = ResizeImage(image, 256, 256))
                        {
                            width = resized.Width;
                            height = resized.Height;
                            resized.Save(png, ImageFormat.Png);
                        }
                    else
                        image.Save(png, ImageFormat.Png);
                    if (png.Length == 0)
                        return null;
                    png.Position = 0;
                    // The extra capacity leaves room for the header in front of the PNG. The
                    // writer is opened with leaveOpen set to true, so disposing it does not close
                    // result.
                    result = new MemoryStream((Int32)png.Length + 64);
                    using (var writer = new BinaryWriter(result, System.Text.Encoding.ASCII, true))
                    {
                        // The fields written before the PNG total 2+2+2+1+1+1+1+2+2+4+4 = 22
                        // bytes, which is why the last field is 22: it marks the first byte after
                        // them, where the PNG starts. Casting 256 to Byte gives 0, so a 256-pixel
                        // side is stored as 0.
                        writer.Write((Int16)0);
                        writer.Write((Int16)1);
                        writer.Write((Int16)1);
                        writer.Write((Byte)width);
                        writer.Write((Byte)height);
                        writer.Write((Byte)0);
                        writer.Write((Byte)0);
                        writer.Write((Int16)0);
                        writer.Write((Int16)32);
                        writer.Write((Int32)png.Length);
                        writer.Write((Int32)22);
                        writer.Flush();
                        png.CopyTo(writer.BaseStream);
                        writer.Flush();
                    }
                    // png was rewound before the copy so the whole image follows the header, and
                    // result is rewound here so the caller reads from the header onward.
                    result.Position = 0;
                }
            }
            return result;
        }
    }
}
