/*
 * Presents refreshed settings for one user and zone as REST entities and keeps them in the agent's
 * JSON database. Update replaces the whole in-memory map at once and, when asked to store, writes
 * the same set to the workspace setting table. Load fills the map from that table only if no
 * update has run yet. Reads use whatever map was last assigned and take no lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Galdezo.Json.Db;
using Galdezo.Rest;
using Galdezo.Rest.Annotations;
using AgentDb = Galdezo.Agent.BLL.JsonSchema.AgentDb;

namespace Galdezo.Agent.BLL
{
    public class Setting : Entity<string>
    {
        private readonly Galdezo.API.Server.V2.Agent.RefreshSetting setting;

        [RestProperty] public override string ID { get { return setting.id; } }

        [RestProperty]
        public object Value { get { return setting.value; } }

        /// <summary>
        /// Every setting reports itself as forced, whatever its source.
        /// </summary>
        [RestProperty]
        public bool Forced { get { return true; } }

        internal Setting(Galdezo.API.Server.V2.Agent.RefreshSetting setting)
        {
            this.setting = setting;
        }

        protected override IEnumerable<IRestAnnotation> GetAnnotations(RestRequestContext request)
        {
            if (request.Metadata == ODataMetadataLevel.Full)
            {
                return new IRestAnnotation[]
                {
                    new RestBooleanAnnotation("#readonly", false),
                    new RestBooleanAnnotation("#important", false),
                };
            }

            return new IRestAnnotation[0];
        }
    }

    public class Settings : EntityCollection<string, Setting>
    {
        private readonly ZoneContext zoneContext;
        /// <summary>
        /// Replaced as a whole rather than edited, so a reader sees either the old map or the new
        /// one.
        /// </summary>
        private volatile Dictionary<string, Setting> settings = new Dictionary<string, Setting>();
        private bool loaded;
        internal bool Loaded
        {
            get { return loaded; }
            private set { loaded = value; }
        }

        internal Settings(ZoneContext context)
        {
            zoneContext = context;
        }

        public override Setting Get(ZoneContext context, string id)
        {
            if (settings.TryGetValue(id, out var setting))
                return setting;

            return null;
        }

        public override IEnumerable<Setting> List(ZoneContext context)
        {
            return settings.Values;
        }

        internal void Load()
        {
            // Once any Update has run, later calls do nothing, including when that update came
            // from the server.
            if (Loaded == false)
            {
                // Rows are filtered by user name and zone, and the stored entries are passed back
                // with store set to false so they are not written again.
                Update(AgentDb.WorkspaceSettingTable.Query(JsonQuery.And(JsonQuery.Equal("UserName", zoneContext.User?.UserName), JsonQuery.Equal("Zone", zoneContext.ZoneInfo.ID))), false);
            }
        }

        internal void Update(IEnumerable<RefreshSetting> items, bool store)
        {
            var dictionary = new Dictionary<string, Setting>();
            // If an id repeats, the last setting seen wins.
            foreach (var setting in items)
                dictionary[setting.id] = new Setting(setting);

            if (store)
            {
                using (var transaction = AgentDb.BeginTransaction(true))
                {
                    try
                    {
                        var username = zoneContext.User?.UserName;
                        var zone = zoneContext.ZoneInfo.ID;

                        foreach (var setting in items)
                            AgentDb.WorkspaceSettingTable.Upsert(new AgentDb.WorkspaceSettingEntry(zone, username, setting), JsonQuery.And(JsonQuery.Equal("UserName", username), JsonQuery.Equal("Identifier", setting.id), JsonQuery.Equal("Zone", zone)));

                        // Deletes this user's rows in this zone whose identifier is not in the new
                        // set, so the table ends up matching it.
                        AgentDb.WorkspaceSettingTable.Remove(JsonQuery.And(JsonQuery.Equal("UserName", username), JsonQuery.Equal("Zone", zone), JsonQuery.NotContains("Identifier", dictionary.Keys.ToList())));
                    }
                    catch (Exception)
                    {
                        // The exception is not rethrown, and the in-memory map below is replaced
                        // even when storing failed.
                        transaction.Rollback();
                    }
                }
            }

            settings = dictionary;
            Loaded = true;
        }
    }
}
