/*
 * Turns one server package description into the agent's install steps, then runs its distribute,
 * install, on-demand unpack, launch and uninstall phases for a zone. The constructor reads the
 * action sets once. From them it sets the capability flags and the on-demand mode, which every
 * later call relies on. Run history is kept in Agent.packageStates, one record per zone, identity
 * and package, where the identity is null for the device or a user name for a user. The Match
 * methods read these records, and AddPackageHistory and SetPackageStateUser write them. Each
 * Perform call runs the earlier phases first: launch runs install, install runs distribute, and
 * distribute first finishes any uninstall still marked as pending.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Galdezo.API.Server.V2.Common;
using Galdezo.Json;
using Galdezo.Json.Db;
using Galdezo.Deploy;
using Galdezo.Logger;
using Galdezo.Agent.Config;
using APIActionSet = Galdezo.API.Server.V2.Common.ActionSet;
using ActionSetType = Galdezo.API.Server.V2.ActionSetType;
using ActionSetFrequency = Galdezo.API.Server.V2.ActionSetFrequency;
using Duration = Galdezo.API.Server.V2.Duration;
using FaultException = Galdezo.API.Server.V2.FaultException;
using FaultCode = Galdezo.API.Server.V2.FaultCode;
using VariableSet = Galdezo.Deploy.VariableSet;

namespace Galdezo.Agent.BLL {
	/// <summary>
	/// The entity ID is the wrapped package's id. All capability fields below are fixed once the
	/// constructor finishes.
	/// </summary>
	public class Package : Entity<Guid> {
		private readonly Package3 package3;
		/// <summary>
		/// Lock objects are keyed by string and compared ignoring case, so "Bob" and "bob" share
		/// one lock. Entries are added on demand and never removed. The dictionary itself is the
		/// monitor that guards it.
		/// </summary>
		private readonly Dictionary<string, object> executionLocks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private readonly Filters filters;
		private readonly List<ActionSet> actionSets = new List<ActionSet>();
		private readonly VariableSet variablesSet;
		/// <summary>
		/// Set when the package has any filters. Match then decides whether the package applies.
		/// </summary>
		private readonly bool filterable;
		private readonly bool distributable;
		private readonly bool installable;
		private readonly bool launchable;
		private readonly bool uninstallable;
		/// <summary>
		/// Starts as MIXED. Any ON_DEMAND_FILE set that has actions makes it ENABLED. Only empty
		/// ones make it DISABLED. A package that ends the constructor still MIXED and can neither
		/// distribute nor install becomes DISABLED.
		/// </summary>
		private ON_DEMAND onDemand = ON_DEMAND.MIXED;
		public override Guid ID { get { return package3.id; } }
		public PackageStage Stage { get { return package3.stage; } }
		public string Name { get { return package3.name; } }
		public Guid Version { get { return package3.version.id; } }
		public bool Enabled { get { return package3.enabled; } }
		public int VersionIndex { get { return package3.version.version; } }
		public bool Filterable { get { return filterable; } }
		public bool Distributable { get { return distributable; } }
		public bool Installable { get { return installable; } }
		public bool Launchable { get { return launchable; } }
		public bool Uninstallable { get { return uninstallable; } }
		internal ON_DEMAND OnDemand { get { return onDemand; } }
		/// <summary>
		/// A single shared contract for turning action-set argument strings into objects. It
		/// serializes fields rather than properties, reads dictionaries as string-keyed objects,
		/// and builds instances through their first constructor.
		/// </summary>
		private static readonly JsonObjectContract actionSetArgumentContract = new JsonObjectContract() { DictionaryFormat = DictionaryFormat.StringObject, MemberSerialization = MemberSerialization.Fields, CallConstructor = CallConstructor.FirstConstructor };


		/// <summary>
		/// Each action set is classified by type and then wrapped with the package stage, keeping
		/// the server's order. That order matters later, because ExecuteActionSet walks the sets in
		/// this sequence.
		/// </summary>
		internal Package(Package3 package) {
			package3 = package;
			filters = new Filters(package.filters);
			filterable = !filters.Empty;
			variablesSet = new VariableSet(package.variables);

			foreach (APIActionSet actionSet in package.actionSets) {
				if (actionSet.type == ActionSetType.EXECUTE) {
					distributable = true;
				} else if (actionSet.type == ActionSetType.INSTALL) {
					installable = true;
				} else if (actionSet.type == ActionSetType.LAUNCH) {
					launchable = true;
				} else if (actionSet.type == ActionSetType.UNINSTALL) {
					uninstallable = true;
				} else if (actionSet.type == ActionSetType.ON_DEMAND_FILE) {
					// An empty set may only move MIXED to DISABLED, so a non-empty set wins in any
					// order. For example, [empty, non-empty] goes DISABLED then ENABLED, and
					// [non-empty, empty] stays ENABLED.
					if (actionSet.actions.Count == 0) {
						if (onDemand == ON_DEMAND.MIXED) {
							onDemand = ON_DEMAND.DISABLED;
						}
					} else {
						onDemand = ON_DEMAND.ENABLED;
					}
				}

				ActionSet actions = new ActionSet(actionSet, package.stage);

				// A package with no EXECUTE set still counts as distributable once any of its sets
				// reports content. PerformDistribute then runs its download path.
				if (!Distributable) {
					if (actions.Content()) {
						distributable = true;
					}
				}

				actionSets.Add(actions);
			}

			// For example, a package with only a LAUNCH set and no ON_DEMAND_FILE set stays MIXED
			// through the loop and ends up DISABLED here.
			if (onDemand == ON_DEMAND.MIXED && !Distributable && !Installable) {
				onDemand = ON_DEMAND.DISABLED;
			}
		}

		/// <summary>
		/// Returns null when the target type is plain object or the argument is null or empty.
		/// Otherwise the argument is deserialized with the shared field-based contract.
		/// </summary>
		internal static object ToObject(Type type, String argument) {
			if (type == typeof(object) || argument == null || argument.Length == 0) return null;

			return JsonSerializer.FromString(type, argument, actionSetArgumentContract);
		}


		/// <summary>
		/// Returns the inverse of the filter result, evaluated against the zone, the agent
		/// variables and the execute context.
		/// </summary>
		internal bool Match(ZoneContext context, ExecuteContext executeContext) {
			return !filters.Match(context, context.AgentVariables.variables, executeContext);
		}

		/// <summary>
		/// Gives back the same monitor object on every call with the same key, creating it lazily
		/// while the dictionary is locked. Callers can therefore serialize work across threads by
		/// name.
		/// </summary>
		private object GetExecutionLock(string collection) {
			lock (executionLocks) {
				object executionLock;
				if (!executionLocks.TryGetValue(collection, out executionLock)) {
					executionLocks.Add(collection, executionLock = new object());
				}

				return executionLock;
			}
		}

		/// <summary>
		/// Picks the strictest frequency among this type's sets: ONCE beats ONCE_PER_USER, which
		/// beats ALWAYS. ALWAYS gives no lock at all. ONCE gives the shared "" lock. ONCE_PER_USER
		/// gives a lock per user name, or "" when there is no user. For example, INSTALL sets
		/// [ALWAYS, ONCE_PER_USER] with user "bob" lock on "bob".
		/// </summary>
		private object GetConcurrencyLock(ZoneContext context, ActionSetType type) {
			ActionSetFrequency lockMode = ActionSetFrequency.ALWAYS;
			foreach (ActionSet action in actionSets) {
				if (action.Type == type) {
					if (action.Frequency == ActionSetFrequency.ONCE) {
						lockMode = ActionSetFrequency.ONCE;
					}
					else if (lockMode == ActionSetFrequency.ALWAYS && action.Frequency == ActionSetFrequency.ONCE_PER_USER) {
						lockMode = ActionSetFrequency.ONCE_PER_USER;
					}
				}
			}

			string key = context.User != null && lockMode == ActionSetFrequency.ONCE_PER_USER ? context.User.UserName : "";

			if (lockMode == ActionSetFrequency.ALWAYS) return null;

			return GetExecutionLock(key);
		}


		/// <summary>
		/// Looks up this version's record for one identity and decides whether the phase should run
		/// again. It runs when there is no record, when forced, or when the same phase stopped with
		/// a continuation. Otherwise it runs when the record shows an earlier phase that finished:
		/// INSTALL needs EXECUTE, LAUNCH needs EXECUTE or INSTALL, and UNINSTALL needs any of the
		/// three. For example, an INSTALL request against a finished INSTALL record does not match.
		/// </summary>
		private ExecutionFlags GetPackageHistory(ZoneContext context, ActionSetType type, string username, bool force, out Guid? continueAtGuid) {
			Agent.AgentPackageStateEntry state = Agent.packageStates.FirstOrDefault(JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", username),
				JsonQuery.Equal("packageId", package3.id),
				JsonQuery.Equal("version", package3.version.id)
			));


			bool match = false;
			// MATCH_ALWAYS is always present. A match adds MATCH_DEVICE for the null identity or
			// MATCH_USER for a named user.
			ExecutionFlags flags = ExecutionFlags.MATCH_ALWAYS;
			continueAtGuid = null;

			if (state == null || force) {
				match = true;
			} else if (state.type == type && state.continueAt.HasValue) {
				continueAtGuid = state.continueAt.Value;
				match = true;
			} else if (type == ActionSetType.INSTALL) {
				if (state.type == ActionSetType.EXECUTE && !state.continueAt.HasValue) {
					match = true;
				}
			} else if (type == ActionSetType.LAUNCH) {
				if ((state.type == ActionSetType.EXECUTE || state.type == ActionSetType.INSTALL) && !state.continueAt.HasValue) {
					match = true;
				}
			} else if (type == ActionSetType.UNINSTALL) {
				if (state.type == ActionSetType.EXECUTE || state.type == ActionSetType.INSTALL || state.type == ActionSetType.LAUNCH) {
					match = true;
				}
			}

			if (match) {
				flags |= username == null ? ExecutionFlags.MATCH_DEVICE : ExecutionFlags.MATCH_USER;
			}

			return flags;
		}

		/// <summary>
		/// Checks the device record first and then, when a user is present, that user's record,
		/// combining both sets of flags. A device continuation takes precedence over a user
		/// continuation.
		/// </summary>
		private ExecutionFlags GetPackageHistory(ZoneContext context, ActionSetType type, bool force, out Guid? continueAt) {
			ExecutionFlags flags = GetPackageHistory(context, type, null, force, out continueAt);

			if (context.User != null) {
				Guid? continueAtUser;
				flags |= GetPackageHistory(context, type, context.User.UserName, force, out continueAtUser);
				if (continueAt == null) {
					continueAt = continueAtUser;
				}
			}
			return flags;
		}


		/// <summary>
		/// True when there is nothing to install, or when the current identity's record already
		/// shows INSTALL, LAUNCH or ON_DEMAND_FILE. In a user session only that user's record is
		/// checked, not the device record.
		/// </summary>
		internal bool MatchInstall(ZoneContext context) {
			if (!Installable) {
				return true;
			}

			Agent.AgentPackageStateEntry state = Agent.packageStates.FirstOrDefault(JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", context.User?.UserName),
				JsonQuery.Equal("packageId", package3.id),
				JsonQuery.Equal("version", package3.version.id)
			));
			if (state != null && (state.type == ActionSetType.INSTALL || state.type == ActionSetType.LAUNCH || state.type == ActionSetType.ON_DEMAND_FILE)) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// True when there is nothing to distribute, or when the device-level record shows any
		/// phase other than UNINSTALL. PerformDistribute uses this to skip a second distribution.
		/// </summary>
		internal bool MatchOnDemandFile(ZoneContext context) {
			ICollection<Deploy.Content> contentSet = GetContent();

			if (!Distributable && contentSet.Count == 0) {
				return true;
			}

			Agent.AgentPackageStateEntry state = Agent.packageStates.FirstOrDefault(JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", null),
				JsonQuery.Equal("packageId", package3.id),
				JsonQuery.Equal("version", package3.version.id)
			));
			if (state != null && (state.type == ActionSetType.EXECUTE || state.type == ActionSetType.INSTALL || state.type == ActionSetType.LAUNCH || state.type == ActionSetType.ON_DEMAND_FILE)) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Only a device-level record left in the UNINSTALL state counts as pending cleanup.
		/// </summary>
		internal bool MatchUninstall(ZoneContext context) {
			Agent.AgentPackageStateEntry state = Agent.packageStates.FirstOrDefault(JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", null),
				JsonQuery.Equal("packageId", package3.id),
				JsonQuery.Equal("version", package3.version.id)
			));
			if (state != null && state.type == ActionSetType.UNINSTALL) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// A DISABLED on-demand mode rules out launch whatever the history says.
		/// </summary>
		internal bool MatchLaunch(ZoneContext context) {
			if (onDemand == ON_DEMAND.DISABLED) {
				return false;
			}

			Agent.AgentPackageStateEntry state = Agent.packageStates.FirstOrDefault(JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", context.User?.UserName),
				JsonQuery.Equal("packageId", package3.id),
				JsonQuery.Equal("version", package3.version.id)
			));
			if (state != null && (state.type == ActionSetType.EXECUTE || state.type == ActionSetType.INSTALL || state.type == ActionSetType.LAUNCH || state.type == ActionSetType.ON_DEMAND_FILE)) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Repair needs on-demand to be enabled or mixed, and the package to be distributed
		/// already.
		/// </summary>
		internal bool IsRepairable(ZoneContext context) {
			return onDemand != ON_DEMAND.DISABLED && MatchOnDemandFile(context);
		}

		/// <summary>
		/// Runs every action set of the given type whose collection equals the given one (null
		/// matches only null), in constructor order. Each set is gated by its frequency against the
		/// history flags. The continuation is passed by reference, so each set can resume from it
		/// or move it forward. Returns how many sets ran.
		/// </summary>
		private int ExecuteActionSet(ZoneContext context, ActionSetType type, Progress progress, VariableSet systemVariables, bool force, string collection, ExecuteContext executionContext) {
			PackageStage stage = Stage;
			// Packages in the EXECUTION stage always re-run, ignoring history.
			if (stage == PackageStage.EXECUTION) {
				LogManager.Write(LogLevel.DETAIL, "Package.ExecuteActionSet - PackageStage = PackageStage.EXECUTION. Setting force = true for package {0}", ID);
				force = true;
			}


			ExecutionFlags flags = GetPackageHistory(context, type, force, out var continueAt);
			int count = 0;
			bool addActions = false;
			bool skipAction = false;
			foreach (ActionSet actionSet in actionSets) {
				if (actionSet.Type == type) {
					if (collection == null && actionSet.Collection != null || !string.Equals(actionSet.Collection, collection)) {
						// Looking for legacy collection but action belongs to a new collection or looking for new collection but action belongs to legacy or different collection		
					}
					else {
						// After an ABORT, later sets are only logged, until a later CONTINUE
						// clears the flag. Because the flag is set inside the else branch, a
						// CONTINUE can only come from a set that started before the ABORT.
						if (addActions) {
							LogManager.Write(LogLevel.DEBUG, "Addition of Actions for {0} is supressed due to missing success state", type);
						}
						else if (actionSet.Frequency == ActionSetFrequency.ONCE && !flags.HasFlag(ExecutionFlags.MATCH_DEVICE)) {
							LogManager.Write(LogLevel.DEBUG, "One-Time Actions for {0} has already been matched", type);
						}
						else if (actionSet.Frequency == ActionSetFrequency.ONCE_PER_USER && !flags.HasFlag(ExecutionFlags.MATCH_USER)) {
							LogManager.Write(LogLevel.DEBUG, "One-Time Actions per User for {0} has already been matched", type);
						}
						else if (actionSet.Frequency == ActionSetFrequency.ALWAYS && !flags.HasFlag(ExecutionFlags.MATCH_ALWAYS)) {
							LogManager.Write(LogLevel.DEBUG, "Always execute Actions for {0} has been matched", type);
						}
						else {
							LogManager.Write(LogLevel.DEBUG, "Executing Actions for {0}", actionSet.Type);
							try {
								actionSet.Execute(this, context, progress, systemVariables, force, executionContext, ref continueAt, skipAction);
							}
							catch (DeployException ex) {
								// ABORT, CONTINUE and IGNORE are absorbed, and the set still
								// counts as run. An IGNORE is handed on to later sets through
								// skipAction. Any other resume action leaves at once, without
								// writing history.
								if (ex.ResumeAction == ResumeAction.ABORT) {
									addActions = true;
								}
								else if (ex.ResumeAction == ResumeAction.CONTINUE) {
									addActions = false;
								}
								else if (ex.ResumeAction == ResumeAction.IGNORE) {
									skipAction = true;
								}
								else {
									throw;
								}
							}

							LogManager.Write(LogLevel.DEBUG, "Actions for {0} successfully executed", actionSet.Type);
							count++;
						}
					}
				}
			}
			// History is written only when at least one set ran. A call that filters out every set
			// leaves the records unchanged.
			if (count > 0) {
				AddPackageHistory(context, type);
			}

			// The IGNORE is raised again only after history has been saved, so callers see the
			// skip, but the state still records the phase.
			if (skipAction) {
				LogManager.Write(LogLevel.DEBUG, "Skipped additional actions using Continuation State");
				throw new DeployException("Skipped") { ResumeAction = ResumeAction.IGNORE };
			}

			return count;
		}

		/// <summary>
		/// Runs its body once. For a device-level INSTALL, the record is reset to EXECUTE with no
		/// continuation, which marks the package as distributed but not installed. For a user, or a
		/// device-level EXECUTE, the record is deleted. Device-level LAUNCH, UNINSTALL and
		/// ON_DEMAND_FILE change nothing. perUser needs context.User to be set.
		/// </summary>
		internal void SetPackageStateUser(ZoneContext context, bool perUser, ActionSetType type) {
			do {
				string identity = null;
				if (perUser) {
					identity = context.User.UserName;
				}

				if (type == ActionSetType.INSTALL && identity == null) {
					Agent.packageStates.Update(new Agent.AgentPackageStateEntry {
						packageId = package3.id,
						version = package3.version.id,
						zoneId = context.ZoneInfo.ID,
						identity = identity,
						continueAt = null,
						type = ActionSetType.EXECUTE
					}, JsonQuery.And(
						JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
						JsonQuery.Equal("identity", identity),
						JsonQuery.Equal("packageId", package3.id)
					));
					return;
				}

				if (identity != null || type == ActionSetType.EXECUTE) {
					Agent.packageStates.Remove(JsonQuery.And(
						JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
						JsonQuery.Equal("packageId", package3.id),
						JsonQuery.Equal("identity", identity)
					));
				}

			} while (false);
		}

		/// <summary>
		/// Writes the user's record first when a user is present and the phase is not EXECUTE, and
		/// then always writes the device record.
		/// </summary>
		internal void AddPackageHistory(ZoneContext context, ActionSetType type) {
			UserContext user = context.User;
			if (user != null && type != ActionSetType.EXECUTE) {
				AddPackageHistory(context, true, type, null);
			}
			AddPackageHistory(context, false, type, null);
		}

		/// <summary>
		/// Stores or clears one history record for the device or the current user. perUser needs
		/// context.User to be set.
		/// </summary>
		internal void AddPackageHistory(ZoneContext context, bool perUser, ActionSetType type, Guid? continueAt) {
			string identity = null;
			if (perUser) {
				identity = context.User.UserName;
			}


			// An UNINSTALL with no continuation deletes the records instead of storing one,
			// leaving the package with no history in this zone.
			if (type == ActionSetType.UNINSTALL && !continueAt.HasValue) {
				Agent.packageStates.Remove(JsonQuery.And(
					JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
					JsonQuery.Equal("packageId", package3.id),
					JsonQuery.Contains("identity", identity, null)
				));
				return;
			}

			// Distribution is tracked only per device, so an EXECUTE record always uses the null
			// identity.
			if (type == ActionSetType.EXECUTE) {
				identity = null;
			}

			// The match does not check the version, so there is one record per zone, identity and
			// package. Writing for a new version replaces the old version's record.
			Agent.packageStates.Upsert(new Agent.AgentPackageStateEntry {
				packageId = package3.id,
				version = package3.version.id,
				zoneId = context.ZoneInfo.ID,
				identity = identity,
				continueAt = continueAt,
				type = type
			},
				JsonQuery.And(
				JsonQuery.Contains("zoneId", context.ZoneInfo.ID, null),
				JsonQuery.Equal("identity", identity),
				JsonQuery.Equal("packageId", package3.id)
			));
		}

		/// <summary>
		/// Collects content from all action sets into a dictionary keyed by Guid. Content shared by
		/// several sets appears only once.
		/// </summary>
		private ICollection<Deploy.Content> GetContent() {
			Dictionary<Guid, Deploy.Content> contentSet = new Dictionary<Guid, Deploy.Content>(32);

			foreach (ActionSet action in actionSets) {
				action.Content(contentSet);
			}

			return contentSet.Values;
		}


		/// <summary>
		/// Everything up to the history write runs under the package's "cleanup" lock, so two
		/// distributions of the same package cannot overlap.
		/// </summary>
		internal void PerformDistribute(ZoneContext context, Progress steps, VariableSet systemVariables, bool force, bool onDemandDownload, ExecuteContext executionContext) {
			int actionCounted = 0;
			ICollection<Deploy.Content> content;
			lock (GetExecutionLock("cleanup")) {
				// Clean up any package that should be uninstalled first
				if (MatchUninstall(context)) {
					LogManager.Write(LogLevel.DEBUG, "Cleaning up package {0} ({1} Version {2})", Name, ID, Version);
					try {
						PerformUninstall(context, steps, systemVariables, executionContext);
					}
					catch {
					}

					// Package isn't installed at this point
					AddPackageHistory(context, ActionSetType.UNINSTALL);
				}

				content = GetContent();
				bool alreadyDistributed = MatchOnDemandFile(context);

				// Both early returns leave before any event is raised, and no history is written.
				if (!Distributable && content.Count == 0) {
					LogManager.Write(LogLevel.DEBUG, "Cancel execute for package {0} ({1} Version {2}) - no content", Name, ID, Version);
					return;
				}

				if (alreadyDistributed) {
					LogManager.Write(LogLevel.DEBUG, "Cancel execute for package {0} ({1} Version {2}) - already executed", Name, ID, Version);
					return;
				}

				LogManager.Write(LogLevel.DEBUG, "Begin execute for package {0} ({1} Version {2})", Name, ID, Version);

				if (steps != null) {
					steps.Name = "Package: " + Name;
					steps.Hide = false;
				}

				// Variables layer agent variables, package variables and, when given, system
				// variables.
				VariableSet transactionVariables = systemVariables != null ? new VariableSet(context.AgentVariables.variables, variablesSet, systemVariables) : new VariableSet(context.AgentVariables.variables, variablesSet);

				context.instanceStatistic.Increment(this);
				try {
					if (content.Count > 0) {
						// When there is both content and execute work, progress is split into two
						// steps: caching, then execution.
						if (Distributable) {
							steps = new Progress(2, steps);
						}

						Progress downloadProgress = new Progress(content.Count, steps) { Name = "Caching: " + Name };

						foreach (Deploy.Content cache in content) {
							// On-demand content is skipped unless the caller asked for it. The
							// progress still advances, so the step count stays equal to
							// content.Count.
							if (cache.onDemand && !onDemandDownload) {
								LogManager.Write(LogLevel.DEBUG, "Skipped downloading of on-demand file {0}", cache.contentId);
							} else {
								context.ZoneInfo.Contents.Resolve(context, cache, ContentType.FILE, downloadProgress);
							}
							downloadProgress.Increment();
						}

						if (Distributable) {
							steps.Increment();
						}
					}

					if (Distributable) {
						actionCounted = ExecuteActionSet(context, ActionSetType.EXECUTE, steps, transactionVariables, force, null, executionContext);
					}
				}
				catch (Exception ex) {
					// Deploy errors pass through unchanged and are reported unless the resume
					// action is CANCEL. Any other error is reported and rethrown as a distribution
					// FaultException.
					if (ex is DeployException dex) {
						if (dex.ResumeAction != ResumeAction.CANCEL)
							context.eventHandler.Failure(EventMessageType.PackageDistributeFailed, ex, ID, Version);

						throw;
					}

					context.eventHandler.Failure(EventMessageType.PackageDistributeFailed, ex, ID, Version);

					throw new FaultException(FaultCode.PACKAGE_DISTRIBUTE_FAULT, ex.Message);
				}
				finally {
					context.instanceStatistic.Decrement(this);
				}

				// When no execute set ran, for example a package that only has content, an EXECUTE
				// record is still written. MatchOnDemandFile then sees the package as distributed
				// next time.
				if (actionCounted == 0 && !alreadyDistributed) {
					AddPackageHistory(context, ActionSetType.EXECUTE);
				}
			}

			// Success is reported outside the lock, and only when actions ran or content was
			// cached.
			if (actionCounted > 0 || content.Count > 0) {
				context.eventHandler.Success(EventMessageType.PackageDistributeSuccess, ID, Version);
			}

			LogManager.Write(LogLevel.DEBUG, "Execute for package {0} ({1} Version {2}) process successfully", Name, ID, Version);
		}

		internal void PerformInstall(ZoneContext context, Progress steps, VariableSet systemVariables, bool force, ExecuteContext executionContext) {
			// A forced install of an on-demand package that is already installed goes straight to
			// the unpack phase. That phase does not call back here, because it returns to
			// PerformInstall only for MIXED packages.
			if (force && onDemand == ON_DEMAND.ENABLED && MatchInstall(context)) {
				PerformOnDemandFile(context, steps, systemVariables, null, executionContext);
				return;
			}

			// Distribution always comes first. Its force flag is passed through, and it never
			// downloads on-demand content.
			PerformDistribute(context, steps, systemVariables, force, false, executionContext);

			steps.Increment();


			if (Installable == false) {
				LogManager.Write(LogLevel.DEBUG, "Skip install operations for package {0} ({1} Version {2}) as none is defined", Name, ID, Version);
				return;
			}

			LogManager.Write(LogLevel.DEBUG, "Begin install of package {0} ({1} Version {2})", Name, ID, Version);

			if (steps != null) {
				steps.Name = "Package: " + Name;
				steps.Hide = false;
			}

			object innerLock = GetConcurrencyLock(context, ActionSetType.INSTALL);
			if (innerLock != null) {
				Monitor.Enter(innerLock);
			}
			int count = 0;
			context.instanceStatistic.Increment(this);
			try {

				VariableSet transactionVariables = systemVariables != null ? new VariableSet(context.AgentVariables.variables, variablesSet, systemVariables) : new VariableSet(context.AgentVariables.variables, variablesSet);

				try {
					count = ExecuteActionSet(context, ActionSetType.INSTALL, steps, transactionVariables, force, null, executionContext);
				}
				catch (Exception ex) {
					if (ex is DeployException dex) {
						// IGNORE means later actions were skipped on purpose, so success is
						// reported before the exception is rethrown.
						if (dex.ResumeAction == ResumeAction.IGNORE) {
							context.eventHandler.Success(EventMessageType.PackageInstallSuccess, ID, Version);
						} else if (dex.ResumeAction != ResumeAction.CANCEL && dex.ResumeAction != ResumeAction.IGNORE) {
							context.eventHandler.Failure(EventMessageType.PackageInstallFailed, ex, ID, Version);
						}

						throw;
					}

					context.eventHandler.Failure(EventMessageType.PackageInstallFailed, ex, ID, Version);

					throw new FaultException(FaultCode.PACKAGE_INSTALLER_FAULT, ex.Message);
				}
			}
			finally {
				if (innerLock != null) {
					Monitor.Exit(innerLock);
				}
				context.instanceStatistic.Decrement(this);
			}

			if (count > 0) {
				context.eventHandler.Success(EventMessageType.PackageInstallSuccess, ID, Version);
			}

			LogManager.Write(LogLevel.DEBUG, "Install of package {0} ({1} Version {2}) process successfully", Name, ID, Version);
		}
		/// <summary>
		/// A MIXED package is unpacked through a forced install instead. Otherwise the package is
		/// force-distributed and its ON_DEMAND_FILE sets are forced to run. zoneName, when given,
		/// is attached to every event.
		/// </summary>
		internal void PerformOnDemandFile(ZoneContext context, Progress steps, VariableSet systemVariables, string zoneName, ExecuteContext executionContext) {
			if (onDemand == ON_DEMAND.MIXED) {
				PerformInstall(context, steps, systemVariables, true, executionContext);
				return;
			}

			PerformDistribute(context, steps, systemVariables, true, false, executionContext);

			steps.Increment();


			if (onDemand == ON_DEMAND.DISABLED) {
				LogManager.Write(LogLevel.DEBUG, "Skip unpack operations for package {0} ({1} Version {2}) as none is defined", Name, ID, Version);
				return;
			}

			LogManager.Write(LogLevel.DEBUG, "Begin unpack of package {0} ({1} Version {2})", Name, ID, Version);

			if (steps != null) {
				steps.Name = "Package: " + Name;
				steps.Hide = false;
			}

			// The lock is chosen from the INSTALL sets' frequencies, so unpacking and installing
			// use the same lock key.
			object innerLock = GetConcurrencyLock(context, ActionSetType.INSTALL);
			if (innerLock != null) {
				Monitor.Enter(innerLock);
			}
			int count = 0;
			context.instanceStatistic.Increment(this);
			try {

				VariableSet transactionVariables = systemVariables != null ? new VariableSet(context.AgentVariables.variables, variablesSet, systemVariables) : new VariableSet(context.AgentVariables.variables, variablesSet);

				try {
					count = ExecuteActionSet(context, ActionSetType.ON_DEMAND_FILE, steps, transactionVariables, true, null, executionContext);
				}
				catch (Exception ex) {
					if (ex is DeployException dex) {
						if (dex.ResumeAction != ResumeAction.CANCEL) {
							context.eventHandler.Failure(EventMessageType.PackageUnpackFailed, ex, zoneName == null ? null : new Dictionary<string, object> {
								{ "zoneName", zoneName }
							}, ID, Version);
						}

						throw;
					}

					context.eventHandler.Failure(EventMessageType.PackageUnpackFailed, ex, zoneName == null ? null : new Dictionary<string, object> {
						{ "zoneName", zoneName }
					}, ID, Version);

					throw new FaultException(FaultCode.PACKAGE_UNPACK_FAULT, ex.Message);
				}
			}
			finally {
				if (innerLock != null) {
					Monitor.Exit(innerLock);
				}
				context.instanceStatistic.Decrement(this);
			}

			if (count > 0) {
				context.eventHandler.Success(EventMessageType.PackageUnpackSuccess, zoneName == null ? null : new Dictionary<string, object> {
					{ "zoneName", zoneName }
				}, ID, Version);
			}

			LogManager.Write(LogLevel.DEBUG, "Unpack of package {0} ({1} Version {2}) process successfully", Name, ID, Version);
		}

		/// <summary>
		/// Installation, including distribution, runs first. The token then selects which LAUNCH
		/// sets run, because only sets whose collection equals the token qualify, and it is also
		/// sent as "data" in the events.
		/// </summary>
		internal void PerformLaunch(ZoneContext context, Progress steps, VariableSet systemVariables, bool force, string token, ExecuteContext executionContext) {
			PerformInstall(context, steps, systemVariables, force, executionContext);

			steps.Increment();

			if (!Launchable) {
				LogManager.Write(LogLevel.DEBUG, "Skip launch operations for package {0} ({1} Version {2}) token {3} as none is defined", Name, ID, Version, token);
				return;
			}

			LogManager.Write(LogLevel.DEBUG, "Begin launch of package {0} ({1} Version {2}) token {3}", Name, ID, Version, token);

			if (steps != null) {
				steps.Name = "Package: " + Name;
				// Unlike the other phases, the launch progress is hidden.
				steps.Hide = true;
			}

			object innerLock = GetConcurrencyLock(context, ActionSetType.LAUNCH);
			if (innerLock != null) {
				Monitor.Enter(innerLock);
			}

			int count = 0;
			context.instanceStatistic.Increment(this);
			try {

				VariableSet transactionVariables = systemVariables != null ? new VariableSet(context.AgentVariables.variables, variablesSet, systemVariables) : new VariableSet(context.AgentVariables.variables, variablesSet);

				try {
					count = ExecuteActionSet(context, ActionSetType.LAUNCH, steps, transactionVariables, force, token, executionContext);
				}
				catch (Exception ex) {
					if (ex is DeployException dex) {
						if (dex.ResumeAction != ResumeAction.CANCEL) {
							context.eventHandler.Failure(EventMessageType.PackageExecuteFailed, ex, token == null ? null : new Dictionary<string, object> {
								{ "data", token }
							}, ID, Version);
						}

						throw;
					}

					context.eventHandler.Failure(EventMessageType.PackageExecuteFailed, ex, token == null ? null : new Dictionary<string, object> {
						{ "data", token }
					}, ID, Version);

					throw new FaultException(FaultCode.PACKAGE_EXECUTE_FAULT, ex.Message);
				}
			}
			finally {
				if (innerLock != null) {
					Monitor.Exit(innerLock);
				}
				context.instanceStatistic.Decrement(this);
			}

			if (count > 0) {
				context.eventHandler.Success(EventMessageType.PackageExecuteSuccess, token == null ? null : new Dictionary<string, object> {
					{ "data", token }
				}, ID, Version);
			}

			LogManager.Write(LogLevel.DEBUG, "Launch of package {0} ({1} Version {2}) - {3} process successfully", Name, ID, Version, token);
		}

		/// <summary>
		/// Runs only the UNINSTALL sets, without distributing first. The force flag defaults to
		/// false, which is how PerformDistribute calls it during cleanup, so it depends on history.
		/// </summary>
		internal void PerformUninstall(ZoneContext context, Progress steps, VariableSet systemVariables, ExecuteContext executionContext, bool force = false) {
			if (!Uninstallable) {
				LogManager.Write(LogLevel.DEBUG, "Skip uninstall of package {0} ({1} Version {2}) without prior install", Name, ID, Version);
				return;
			}


			LogManager.Write(LogLevel.DEBUG, "Begin uninstall of package {0} ({1} Version {2})", Name, ID, Version);

			if (steps != null) {
				steps.Name = "Package: " + Name;
				steps.Hide = false;
			}

			object innerLock = GetConcurrencyLock(context, ActionSetType.UNINSTALL);
			if (innerLock != null) {
				Monitor.Enter(innerLock);
			}

			int count = 0;
			context.instanceStatistic.Increment(this);
			try {

				VariableSet transactionVariables = systemVariables != null ? new VariableSet(context.AgentVariables.variables, variablesSet, systemVariables) : new VariableSet(context.AgentVariables.variables, variablesSet);

				try {
					// When sets run, ExecuteActionSet writes UNINSTALL history with no
					// continuation, which removes the package's records.
					count = ExecuteActionSet(context, ActionSetType.UNINSTALL, steps, transactionVariables, force, null, executionContext);
				}
				catch (Exception ex) {
					if (ex is DeployException dex) {
						if (dex.ResumeAction != ResumeAction.CANCEL) {
							context.eventHandler.Failure(EventMessageType.PackageUninstallFailed, ex, ID, Version);
						}

						throw;
					}

					context.eventHandler.Failure(EventMessageType.PackageUninstallFailed, ex, ID, Version);

					throw new FaultException(FaultCode.PACKAGE_UNINSTALL_FAULT, ex.Message);
				}
			}
			finally {
				if (innerLock != null) {
					Monitor.Exit(innerLock);
				}
				context.instanceStatistic.Decrement(this);
			}

			if (count > 0) {
				context.eventHandler.Success(EventMessageType.PackageUninstallSuccess, ID, Version);
			}

			LogManager.Write(LogLevel.DEBUG, "Uninstall of package {0} ({1} Version {2}) process successfully", Name, ID, Version);
		}
	}
}
