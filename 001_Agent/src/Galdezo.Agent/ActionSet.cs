/*
 * Holds an ordered list of actions with set-level filters and options and runs them in order for a
 * package. Execute can resume at a given action id, records package history per action depending
 * on frequency, skips actions excluded by the set or action filter, and handles failures by their
 * resume action and the ignoreError flags. A shutdown raised by one action stops the set: the next
 * action records history and throws a terminating exception, or, if none follows, the set throws a
 * shutdown exception at the end.
 */
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Common;
using Galdezo.Deploy;
using Galdezo.Json;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using EntityAttribute = Galdezo.API.Server.V2.Common.EntityAttribute;
using VariableSet = Galdezo.Deploy.VariableSet;
using Content = Galdezo.Deploy.Content;

namespace Galdezo.Agent
{
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    class ActionSet
    {
        [JsonProperty(Ignore = IgnoreCondition.IfNull)]
        private Filters filters;

        [JsonProperty(Required = true)]
        private List<Action> actions;

        [JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
        private string name;

        [JsonProperty(Ignore = IgnoreCondition.IfNullOrEmpty)]
        private string collection;

        [JsonProperty(Ignore = IgnoreCondition.IfDefault)]
        private bool ignoreError;

        /// <summary>
        /// When set, Execute returns right after the first action that actually runs without being
        /// filtered.
        /// </summary>
        [JsonProperty(Ignore = IgnoreCondition.IfDefault)]
        private bool singleAction;

        [JsonProperty(Ignore = IgnoreCondition.IfDefault)]
        private ActionSetFrequency frequency;


        [JsonProperty(Ignore = IgnoreCondition.IfDefault)]
        private ActionSetType type;



        internal ActionSetType Type
        {
            get
            {
                return type;
            }
        }

        internal string Collection
        {
            get
            {
                return collection;
            }
        }

        internal ActionSetFrequency Frequency
        {
            get
            {
                return frequency;
            }
        }

        /// <summary>
        /// True when any action carries at least one content entry; actions whose content is null
        /// are skipped.
        /// </summary>
        internal bool Content()
        {
            foreach (Agent.Action action in actions)
            {
                if (action.content == null) continue;

                if (action.content.Count > 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Merges every action's content into result keyed by content id; a later entry with the
        /// same id replaces an earlier one, and entries already in result with other ids stay.
        /// </summary>
        internal void Content(Dictionary<Guid, Content> result)
        {
            foreach (Agent.Action action in actions)
            {
                if (action.content == null) continue;

                foreach (Content content in action.content)
                {
                    result[content.contentId] = content;
                }
            }
        }

        internal ActionSet()
        {
            // Empty
        }

        internal ActionSet(Galdezo.API.Server.V2.Common.ActionSet actionSet, BLL.PackageStage stage)
        {
            this.name = actionSet.name;
            this.type = actionSet.type;
            this.collection = actionSet.collection;
            this.frequency = actionSet.frequency;
            this.ignoreError = actionSet.ignoreError;
            this.singleAction = actionSet.singleAction;
            // Same rule as for actions: an empty filter-set list is stored as null so the set is
            // never filtered.
            this.filters = actionSet.filters != null && actionSet.filters.filterSets.Count != 0 ? new Filters(actionSet.filters) : null;

            this.actions = new List<Action>(actionSet.actions.Count);

            foreach (Galdezo.API.Server.V2.Common.Action serverAction in actionSet.actions)
            {
                this.actions.Add(new Action(serverAction, stage));
            }
        }

        /// <summary>
        /// True means skip the whole set; with no filters it is never skipped.
        /// </summary>
        internal bool Filter(ZoneContext context, VariableSet variables, ExecuteContext executeContext)
        {
            if (this.filters == null) return false;

            return !this.filters.Match(context, variables, executeContext);
        }

        /// <summary>
        /// continueAt is cleared once its action is reached, so it comes back null after a resume;
        /// if the id is never found, every action is skipped and it stays set. The local
        /// shutdownRequested can also be raised by an action during the loop.
        /// </summary>
        internal void Execute(BLL.Package package, ZoneContext context, Progress progress, VariableSet variables, bool force, ExecuteContext executeContext, ref Guid? continueAt, bool shutdownRequested)
        {
            Progress actionSetProgress = new Progress(this.actions.Count, progress);

            // A filtered set still walks every action so history is recorded, but runs none of
            // them and does not advance progress.
            bool filtered = this.Filter(context, variables, executeContext);

            if (filtered)
            {
                LogManager.Write(LogLevel.Depth, MSG.FILTERED_SET, this.name ?? this.type.ToString());
            }

            foreach (Action action in this.actions)
            {
                // Actions before the resume point are skipped but still counted in progress.
                if (continueAt.HasValue)
                {
                    if (continueAt != action.actionId)
                    {
                        actionSetProgress.Increment();
                        continue;
                    }

                    continueAt = null;
                }

                // History is written before each action unless the set runs once; after a shutdown
                // request it is written regardless and the set stops with Terminate, e.g. if
                // action 2 asked for shutdown, action 3 records history and then throws.
                if (this.frequency != ActionSetFrequency.Once || shutdownRequested)
                {
                    package.AddPackageHistory(context, this.frequency == ActionSetFrequency.PersistDeferred && context.User != null, this.type, action.actionId);

                    if (shutdownRequested)
                    {
                        throw new DeployException(MSG.SHUTDOWN_STOPPED) { ResumeAction = ResumeAction.Terminate };
                    }
                }

                if (!filtered)
                {
                    actionSetProgress.Name = action.name;

                    try
                    {
                        if (action.Filter(context, variables, executeContext))
                        {
                            LogManager.Write(LogLevel.Depth, MSG.FILTERED_ACTION, action.context, action.type, action.name);
                        }
                        else
                        {
                            action.Execute(context, actionSetProgress, variables, force, executeContext);

                            // Returning here skips the progress increment and the shutdown check
                            // at the end.
                            if (this.singleAction)
                                return;
                        }
                    }
                    catch (Exception e)
                    {
                        // Continue swallows the error, Shutdown swallows it and flags shutdown,
                        // Terminate records history and rethrows, Retry falls through to the
                        // ordinary error handling below, and any other value is logged and
                        // rethrown.
                        bool doThrow = true;

                        if (e is DeployException deployException)
                        {
                            if (deployException.ResumeAction == ResumeAction.Continue)
                            {
                                doThrow = false;
                            }
                            else if (deployException.ResumeAction == ResumeAction.Terminate)
                            {
                                LogManager.Write(LogLevel.Depth, MSG.STOPPED_BY_ACTION);

                                package.AddPackageHistory(context, this.frequency == ActionSetFrequency.PersistDeferred && context.User != null, this.type, action.actionId);

                                throw;
                            }
                            else if (deployException.ResumeAction == ResumeAction.Shutdown)
                            {
                                LogManager.Write(LogLevel.Depth, MSG.STOPPED_BY_ACTION);

                                doThrow = false;
                                shutdownRequested = true;
                            }
                            else if (deployException.ResumeAction != ResumeAction.Retry)
                            {
                                LogManager.Write(LogLevel.Warning, MSG.UNKNOWN_RESUME_ACTION, action.name, deployException.ResumeAction, deployException.ToString());

                                throw;
                            }
                        }

                        if (doThrow)
                        {
                            // Unless the set or the action ignores errors, the package state is
                            // updated, the full exception is logged and a new exception carrying
                            // only the message is thrown; otherwise only a warning is logged and
                            // the loop continues.
                            if (!this.ignoreError && !action.ignoreError)
                            {
                                package.SetPackageStateUser(context, this.frequency == ActionSetFrequency.PersistDeferred && context.User != null, this.type);

                                LogManager.Write(LogLevel.Error, MSG.EXEC_ERROR, action.name, action.type, action.context, e.ToString());

                                throw new Exception(string.Format(MSG.EXEC_ERROR, action.name, action.type, action.context, e.Message));
                            }

                            LogManager.Write(LogLevel.Warning, MSG.EXEC_ERROR, action.name, action.type, action.context, e.ToString());
                        }
                    }

                    actionSetProgress.Increment();
                }
            }

            // Reached when the final action asked for shutdown, or when shutdown was already
            // requested but no action got past the resume check.
            if (shutdownRequested)
            {
                LogManager.Write(LogLevel.Depth, MSG.REQUESTED_EXIT);

                throw new DeployException(MSG.ACTION_SET_ERROR) { ResumeAction = ResumeAction.Shutdown };
            }
        }
    }
}
