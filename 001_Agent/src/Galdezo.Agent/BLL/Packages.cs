/*
 * Keeps an in-memory index of packages, grouped by stage and then by ID, which Update fills from
 * server package records and which Get and List read. All three take the same lock. Get falls back
 * along the stage chain toward Production when a package is missing, while List only matches each
 * workspace item's exact stage. Update can also start a distribution task for packages marked
 * offline.
 */
using System;
using System.Collections.Generic;

using Galdezo.API.Server.V2;
using Galdezo.Agent.Config;

namespace Galdezo.Agent.BLL
{
    public class Packages
    {
        /// <summary>
        /// Becomes true once Update has stored at least one record; an empty update leaves it
        /// unchanged.
        /// </summary>
        bool loaded;
        internal bool Loaded
        {
            get { return loaded; }
            private set { loaded = value; }
        }

        private readonly Dictionary<PackageStage, Dictionary<Guid, Package>> packages = new Dictionary<PackageStage, Dictionary<Guid, Package>>();
        private readonly object sync = new object();

        internal Packages()
        {
        }

        /// <summary>
        /// Maps each stage to the next one down the chain: Development to Test, Test to
        /// Acceptation, Acceptation to Production. Production and any other stage have no fallback
        /// and return false.
        /// </summary>
        private static bool TryGetFallbackStage(PackageStage stage, out PackageStage fallback)
        {
            switch (stage)
            {
                case PackageStage.Development:
                fallback = PackageStage.Test;
                return true;

                case PackageStage.Test:
                fallback = PackageStage.Acceptation;
                return true;

                case PackageStage.Acceptation:
                fallback = PackageStage.Production;
                return true;

                default:
                fallback = stage;
                return false;
            }
        }

        public Package Get(Guid id, PackageStage stage = PackageStage.Production)
        {
            lock (sync)
            {
                if (packages.TryGetValue(stage, out var dictionary) && dictionary.TryGetValue(id, out var package))
                    return package;

                // A Development lookup for an ID held only in Production tries Test and then
                // Acceptation before finding it there; the recursive call re-enters the lock
                // already held.
                if (TryGetFallbackStage(stage, out var fallbackStage))
                    return Get(id, fallbackStage);

                return null;
            }
        }

        public IEnumerable<Package> List(IEnumerable<WorkspaceItem> items)
        {
            var result = new List<Package>();
            lock (sync)
            {
                foreach (var entry in items)
                {
                    // Missing stages or IDs are skipped silently, so the result can be shorter
                    // than items.
                    if (packages.TryGetValue(entry.Snapshot.Stage, out var dictionary) &&
                        dictionary.TryGetValue(entry.Package.ID, out var package))
                        result.Add(package);
                }
            }
            return result;
        }

        internal void Update(ZoneContext context, IEnumerable<Galdezo.API.Server.V2.Common.Package3> items)
        {
            // True only when a context is given, the cache configuration is set to offline and the
            // zone reports itself online.
            bool offline = context != null && Configuration.Cache.Offline && context.ZoneInfo.IsOnline;
            lock (sync)
            {
                foreach (var p in items)
                {
                    var stage = p.stage;
                    if (!packages.TryGetValue(stage, out var dictionary))
                        packages.Add(stage, dictionary = new Dictionary<Guid, Package>(1));

                    var package = new Package(p);
                    // A later record with the same stage and ID replaces the earlier one.
                    dictionary[p.id] = package;
                    if (offline && (p.offline && !package.MatchOnDemandFile(context)))
                        new Galdezo.Agent.TaskHandlers.PackageDistribute(context, package, null).TaskRun();
                    Loaded = true;
                }
            }
        }
    }
}
