/*
 * Keeps the variables of one workspace context as an in-memory VariableSet built from the
 * agent-wide environment, the context's user variables and stored workspace entries, and stores
 * those entries in the agent's JSON database. Initialize fills the shared Global set from the
 * process environment, and each instance starts from Global plus the user variables. LoadLocal
 * reads the stored rows for the current user and workspace and passes them to SaveLocal, which may
 * rewrite the table in a transaction and then swaps in a new combined set and marks the collection
 * loaded. Get, List and Resolve read the set held by the context's AgentVariables, not by this
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.API.Server.V2.Common.Requests;
using Galdezo.Common;
using Galdezo.Deploy;
using Galdezo.Json.Db;
using Galdezo.Rest;
using static Galdezo.Json.Db.JsonQuery;
using AgentDb = Galdezo.Agent.BLL.JsonSchema.AgentDb;

namespace Galdezo.Agent.BLL
{
    /// <summary>
    /// A collection of <see cref="Variable"/>s that belong to a <see cref="User"/>.
    /// </summary>
    public class Variables : EntityCollection<String, Variable>
    {
        /// <summary>
        /// The context of the workspace that these variables belong to.
        /// </summary>
        private readonly ZoneContext context;
        private bool _loaded;
        internal bool loaded
        {
            get { return this._loaded; }
            private set { this._loaded = value; }
        }

        internal VariableSet variables { get { return this.variableSet; } }

        /// <summary>
        /// Marked volatile because SaveLocal replaces the whole set by assigning a new reference,
        /// so readers get either the old set or the new one, never one still being built.
        /// </summary>
        private volatile VariableSet variableSet = new VariableSet();

        /// <summary>
        /// Create a new <see cref="Variables"/> for the provided <paramref name="context"/>.
        /// </summary>
        /// <param name="context"></param>
        internal Variables(ZoneContext context)
        {
            this.context = context;
            this.variableSet = new VariableSet(Global, context.UserVariables);
        }

        /// <summary>
        /// The device wide variables every context starts from: the agent's environment.
        /// </summary>
        internal static VariableSet Global { get; } = new VariableSet();

        /// <summary>
        /// Fills the device wide variables from the environment of the agent.
        /// </summary>
        internal static void Initialize()
        {
            // Keys and values of the process environment are cast to string; Global is shared
            // static state, so calling this again overwrites entries with the same name.
            foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
                Global.Set((string)variable.Key, (string)variable.Value);
        }

        /// <summary>
        /// Get a specific <see cref="Variable"/>.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public override Variable Get(ZoneContext context, string id)
        {
            // The body runs at most once because of the break, so the loop works as a null check
            // on the context's set; a null set, or an id not in it, gives null.
            for (VariableSet set = context.AgentVariables.variables; set != null; set = context.AgentVariables.variables)
            {
                if (context.AgentVariables.variables.List().TryGetValue(id, out string value))
                    return new Variable(id, value);
                break;
            }

            return null;
        }

        /// <summary>
        /// List all configured <see cref="Variable"/> objects.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public override IEnumerable<Variable> List(ZoneContext context)
        {
            // Same single-pass pattern as Get: a null set gives an empty sequence, otherwise each
            // pair from List() becomes a Variable, built lazily as the caller enumerates.
            for (VariableSet set = context.AgentVariables.variables; set != null; set = context.AgentVariables.variables)
            {
                foreach (var kvp in set.List())
                    yield return new Variable(kvp.Key, kvp.Value);
                break;
            }
        }

        /// <summary>
        /// Resolve a <paramref name="path"/>.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        [RestOperation(Type = RestOperationKind.Action)]
        public string Resolve(RestRequestContext request, string path)
        {
            // Gives null when the context has no set; the request's session must be a ZoneContext.
            return (request.Session as ZoneContext).AgentVariables.variables?.Resolve(path);
        }

        /// <summary>
        /// Passes false to SaveLocal, which skips the database write, since the rows came from it,
        /// and only rebuilds the in-memory set.
        /// </summary>
        internal void LoadLocal()
        {
            // Once SaveLocal has set loaded, further calls do nothing.
            if (!this.loaded)
            {
                // load the entries from disk.
                Galdezo.API.Server.V2.Common.VariableSet set = new API.Server.V2.Common.VariableSet();
                // Rows are matched on both user name and workspace ID, so the same key can exist
                // separately for each user and workspace.
                foreach (AgentDb.VariableEntry entry in AgentDb.VariableTable.Query(And(
                    Equal(nameof(AgentDb.VariableEntry.user), this.context.User?.UserName),
                    Equal(nameof(AgentDb.VariableEntry.workspace), this.context.ZoneInfo.ID)
                )))
                    set.variables.Add(new API.Server.V2.Common.Variable()
                    {
                        Key = entry.id,
                        Value = entry.value,
                        sensitive = entry.sensitive,
                        path = entry.path,
                        link = entry.link,
                    });
                // write the set of variables.
                this.SaveLocal(set, false);
            }
        }

        internal void SaveLocal(API.Server.V2.Common.VariableSet set, bool usage)
        {
            // The flag starts as usage: with false the body never runs and nothing is written;
            // with true it runs once, ending at the break after success or after a rollback,
            // because the loop update clears the flag.
            for (bool retry = usage; retry; retry = false)
            {
                using (JsonTransaction transaction = AgentDb.BeginTransaction(true))
                    try
                    {
                        string user = this.context.User?.UserName;
                        Guid workspace = context.ZoneInfo.ID;
                        // Collects every key written so the purge below keeps exactly these; a key
                        // that appears twice in the set is upserted twice but recorded once.
                        HashSet<string> storedKeys = new HashSet<string>();
                        if (set != null && set.variables != null)
                            foreach (API.Server.V2.Common.Variable variable in set.variables)
                            {
                                AgentDb.VariableTable.Upsert(new AgentDb.VariableEntry(
                                        workspace,
                                        user,
                                        variable.Key,
                                        variable.Value,
                                        variable.sensitive,
                                        variable.path,
                                        variable.link
                                    ),
                                    And(
                                        Equal(nameof(AgentDb.VariableEntry.user), user),
                                        Equal(nameof(AgentDb.VariableEntry.id), variable.Key),
                                        Equal(nameof(AgentDb.VariableEntry.workspace), workspace)
                                    )
                                );
                                // The purge then deletes this user's and workspace's rows whose id
                                // is not in storedKeys; with a null or empty set, every such row's
                                // id is absent.
                                storedKeys.Add(variable.Key);
                            }
                        // purge the variables that are not contained in the set.
                        AgentDb.VariableTable.Remove(And(
                            Equal(nameof(AgentDb.VariableEntry.user), user),
                            Equal(nameof(AgentDb.VariableEntry.workspace), workspace),
                            NotContains(nameof(AgentDb.VariableEntry.id), storedKeys)
                        ));

                        break;
                    }
                    catch
                    {
                        // A failure rolls back the upserts and the purge together and is not
                        // rethrown; the in-memory set is still replaced below.
                        transaction.Rollback();
                    }
            }

            // Runs whether or not the write happened or succeeded, combining Global, the user
            // variables and the given set into a new object.
            this.variableSet = new VariableSet(Global, context.UserVariables, new VariableSet(set));
            this.loaded = true;
        }
    }
}
