/*
 * Builds an agent-side action from a server action definition and runs it. The constructor copies
 * the server fields, keeps filters only when they hold at least one filter set, and turns
 * attributes into a credential id and a list of content entries. Execute either asks the server to
 * run the action by id, or picks an ActionHandler, converts the action data to the handler's data
 * type, resolves a credential and runs PreExecute, Execute and PostExecute, optionally under a
 * lock shared by every Action. Credential lookup goes through the zone cache, then the system
 * cache, and may prompt the user through the user host.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galdezo.Agent
{
    using Deploy;
    using Json;
    using API.Server.V2;
    using API.Server.V2.Common;
    using Logger;
    using Rest;
    using Credential = Galdezo.Deploy.Credential;
    using VariableSet = Galdezo.Deploy.VariableSet;
    using Content = Galdezo.Deploy.Content;
    using EntityAttribute = Galdezo.API.Server.V2.Common.EntityAttribute;

    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class Action : Deploy.Action
    {
        /// <summary>
        /// Lock objects keyed by concurrency key and shared by every Action instance; an entry is
        /// created on first use and then kept, so later actions with the same key get the same
        /// object and run one at a time.
        /// </summary>
        private static readonly Dictionary<string, object> exclusives = new Dictionary<string, object>();

        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        private Filters filters;

        /// <summary>
        /// Set from a matching Credential attribute in the constructor; when it stays null,
        /// GetCredential returns null and the handler gets no credential.
        /// </summary>
        private Guid? credentialId;      

        internal BLL.PackageStage Stage
        {
            get
            {
                return this.stage;
            }
        }

        [JsonProperty(Ignore = IgnoreCondition.IfDefault)]
        private BLL.PackageStage stage = BLL.PackageStage.Stage;

        internal Action()
        {
            // Empty
        }

        internal Action(API.Server.V2.Common.Action action, BLL.PackageStage stage)
        {
            this.stage = BLL.PackageStage.Stage;

            this.actionId = action.actionId;
            this.type = action.type;
            this.context = action.context;
            this.name = action.name;
            this.data = action.data;
            // Filters are kept only when at least one filter set exists, so an empty filter list
            // behaves exactly like no filters in Filter.
            this.filters = action.filters != null && action.filters.filterSets.Count != 0 ? new Filters(action.filters) : null;
            this.content = new List<Content>();
            this.ignoreError = action.ignoreError;
            this.stage = stage;

            if (action.attributes != null)
            {
                foreach (EntityAttribute attribute in action.attributes)
                {
                    if (attribute.type == EntityAttributeType.Credential)
                    {
                        // Only credential attributes whose name matches MSG.CREDENTIAL, ignoring
                        // case, count; if several match, the last one wins.
                        if (attribute.name.Equals(MSG.CREDENTIAL, StringComparison.OrdinalIgnoreCase))
                        {
                            this.credentialId = attribute.link;
                        }
                    }
                    else if (attribute.type == EntityAttributeType.File)
                    {
                        // File attributes without a link or without an entity are skipped, so no
                        // Content entry is produced for them.
                        if (attribute.link.HasValue && attribute.entity != null)
                        {
                            Content content = new Content()
                            {
                                contentId = attribute.link.Value,
                                name = attribute.name
                            };

                            object obj;

                            // The filename from the attribute data takes precedence, the entity's
                            // filename is the fallback, and with neither the filename stays unset.
                            if (attribute.data != null && attribute.data.TryGetValue("filename", out obj) && obj != null)
                            {
                                content.filename = obj.ToString();
                            }
                            else if(attribute.entity.TryGetValue("filename", out obj) && obj != null)
                            {
                                content.filename = obj.ToString();
                            }

                            // Hash and size are read only from the entity, while onDemand is read
                            // only from the attribute data.
                            if (attribute.entity.TryGetValue("hash", out obj) && obj != null)
                            {
                                content.hash = obj.ToString();
                            }

                            if (attribute.entity.TryGetValue("size", out obj) && obj != null)
                            {
                                content.size = Convert.ToInt64(obj);
                            }

                            if (attribute.data != null && attribute.data.TryGetValue("onDemand", out obj) && obj != null)
                            {
                                content.onDemand = Convert.ToBoolean(obj);
                            }

                            this.content.Add(content);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the lock this action must hold while running, or null when the handler reports
        /// no restriction. The key is the user's session ID only for Session concurrency with a
        /// user present, otherwise "*", plus ":" and the handler's id when given; e.g. Session
        /// concurrency, session 7 and id "msi" give "7:msi", while with no user the same call gives
        /// "*:msi", serializing across all sessions.
        /// </summary>
        internal object Concurrency(ZoneContext context, ActionHandler handler)
        {
            string id = null;

            ActionConcurrency concurrency = handler.Concurrency(context, this, out id);

            if (concurrency == ActionConcurrency.None)
                return null;

            string exclusiveKey = ((concurrency != ActionConcurrency.Session || context.User == null) ? "*" : context.User.SessionID.ToString()) + (id != null ? ":" + id : "");
            object result = null;

            // The dictionary is reached from many threads, so lookup and insert run under its lock
            // to make two callers with the same key receive one object.
            lock (exclusives)
            {
                if (!exclusives.TryGetValue(exclusiveKey, out result))
                {
                    exclusives[exclusiveKey] = result = new object();
                }
            }

            return result;
        }

        /// <summary>
        /// True means skip the action: filters exist and do not match. With no filters the action
        /// is never skipped.
        /// </summary>
        internal bool Filter(ZoneContext context, VariableSet variables, ExecuteContext executeContext)
        {
            if (this.filters == null) return false;

            return !this.filters.Match(context, variables, executeContext);
        }

        /// <summary>
        /// Resolves a credential by id; name is used only in log messages. Returns null when the
        /// credential is unknown, the prompt is refused or fails, or the type is not one of the
        /// convertible ones below.
        /// </summary>
        internal static Credential GetCredential(ZoneContext context, Guid id, string name)
        {
            BLL.Credential serverCredential = context.Cache.GetCredential(id);

            // Falls back to the system context's cache only when the zone uses a different cache,
            // avoiding a second lookup in the same one.
            if (serverCredential == null && context.Cache != context.ZoneInfo.SystemContext.Cache)
            {
                serverCredential = context.ZoneInfo.SystemContext.Cache.GetCredential(id);
            }

            try
            {
                // A Prompt credential is asked for only when both a user and a session exist;
                // otherwise it falls through to the type check below and yields null.
                if (serverCredential != null && serverCredential.Type == CredentialType.Prompt && context.User != null && context.Session != null)
                {
                    Credential credential = null;

                    Deploy.IUserHost userHost = context.UserHost;

                    if (userHost != null)
                    {
                        credential = userHost.PromptCredential(serverCredential.ToDeployCredential(context));

                        if (credential == null)
                        {
                            LogManager.Write(LogLevel.Warning, MSG.PROMPT_REFUSED, name);
                            return null;
                        }
                    }
                    else
                    {
                        LogManager.Write(LogLevel.Warning, MSG.NO_PROMPT_HOST, name);
                        return null;
                    }

                    // The entered password is encrypted with the zone's device key, the result
                    // replaces the cached credential so later lookups in this zone find the
                    // entered value, and the zone's packages are then refreshed.
                    serverCredential = new BLL.Credential(credential, Encryption.Encrypt(context.ZoneInfo.DeviceKeyId, context.ZoneInfo.DeviceKey, credential.Password));

                    context.Cache.SetCredential(serverCredential);

                    context.RefreshZone(ZoneRefreshType.Packages, unchecked((EventType)(-1)), true, false);
                }
            }
            catch (Exception e)
            {
                // Any failure while prompting, encrypting, caching or refreshing is logged and
                // turned into null instead of propagating to the action.
                LogManager.Write(LogLevel.Error, e.ToString());

                return null;
            }

            // Only Generic, EntraId and EncryptedTrueType credentials are converted for the
            // handler; every other type gives null.
            if (serverCredential != null && (serverCredential.Type == CredentialType.Generic || serverCredential.Type == CredentialType.EntraId || serverCredential.Type == CredentialType.EncryptedTrueType))
            {
                return serverCredential.ToDeployCredential(context);
            }

            return null;
        }

        internal Credential GetCredential(ZoneContext context)
        {
            if (!this.credentialId.HasValue) return null;

            return Action.GetCredential(context, this.credentialId.Value, this.name);
        }


        internal void Execute(ZoneContext context, Progress progress, VariableSet variables, bool force, ExecuteContext executeContext)
        {
            LogManager.Write(LogLevel.Depth, MSG.ACTION_BEGIN, this.name, this.type, this.context);

            // ContextManager actions are not run locally; the server executes the action by id,
            // with the session id passed when a session exists.
            if (this.context == ActionContext.ContextManager)
            {
                Galdezo.API.Server.V2.Agent.Action.Execute(context, new Galdezo.API.Server.V2.Agent.Action.ExecuteRequest()
                {
                    actionId = this.actionId,
                    sessionId = context.Session?.ID
                });
            }
            else
            {
                ActionHandler handler = ActionHandlers.Get(this);
                object data = BLL.Package.ToObject(handler.DataType, this.data);
                Credential credential = this.GetCredential(context);
                // Handlers whose context type is abstract get null here instead of a fresh
                // per-execution context object.
                object actionContext = (handler.ContextType.IsAbstract ? null : Activator.CreateInstance(handler.ContextType));
                object exclusive = this.Concurrency(context, handler);

                // The lock is taken before PreExecute and released in the outer finally, so the
                // PreExecute, Execute and PostExecute calls of actions sharing a key never
                // overlap.
                if (exclusive != null)
                    Monitor.Enter(exclusive);

                try
                {
                    handler.PreExecute(context, this, data, actionContext, credential, variables);

                    try
                    {
                        ActionContext contextType;

                        // Session and User actions fall back to LocalSystem when no user is logged
                        // on; in every case the handler may map the requested context to another
                        // one.
                        if (this.context == ActionContext.Session || this.context == ActionContext.User)
                        {
                            if (context.User == null)
                            {
                                contextType = handler.Context(ActionContext.LocalSystem);
                            }
                            else
                            {
                                contextType = handler.Context(this.context);
                            }
                        }
                        else
                        {
                            contextType = handler.Context(this.context);
                        }

                        // Runs through the user host only when the resolved context needs a user
                        // and one exists; a missing user host then throws. Web actions returned by
                        // the user host are copied into the execute context.
                        if ((contextType == ActionContext.Session || contextType == ActionContext.User) && context.User != null)
                        {
                            ExecuteActionResult result = (context.UserHost ?? throw new InvalidOperationException(string.Format(MSG.NO_USER_HOST, this.name))).ExecuteAction(context, this, data, actionContext, credential, progress, force, variables, executeContext);
                            if (result?.WebActions != null && executeContext != null) executeContext.WebActions = result.WebActions;
                        }
                        else
                        {
                            handler.Execute(context, this, data, actionContext, credential, progress, force, variables, executeContext);
                        }
                    }
                    finally
                    {
                        // PostExecute runs even when execution throws, and always before the lock
                        // is released.
                        handler.PostExecute(context, this, data, actionContext, credential, variables);
                    }
                }
                finally
                {
                    if (exclusive != null)
                        Monitor.Exit(exclusive);
                }
            }

            LogManager.Write(LogLevel.Depth, MSG.ACTION_END, this.name, this.type, this.context);
        }
    }
}
