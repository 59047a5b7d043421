/*
 * Connects the agent to a zone server and mirrors the server's data locally. Authenticate, under a
 * lock on the zone entry, signs in with the stored device id and secret or registers with a token,
 * then stores and saves the returned credentials. Synchronize makes sure of a token, sends a
 * refresh request, retries once after re-authenticating, and marks the zone offline when the
 * server is unavailable. It then applies each part the server sent to the zone or the context, and
 * stores contexts and credentials in a refresh cache row. Reload restores from the database what
 * Synchronize stored, reading that same row through CacheQuery.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Galdezo.Agent.BLL;
using Galdezo.Agent.BLL.JsonSchema;
using Galdezo.Agent.Config;
using Galdezo.API.Server.V2;
using Galdezo.API.Server.V2.Agent;
using Galdezo.API.Server.V2.Common.Requests;
using Galdezo.Json.Db;
using Galdezo.Logger;

namespace Galdezo.Agent
{
	public partial class ZoneInfo
	{
		/// <summary>
		/// Makes sure the agent holds a token of the zone: authenticates a registered device, or registers it as
		/// Configuration.Agent.Registration says. Returns false when it is not registered and may not register.
		/// </summary>
		internal bool Authenticate(bool renew)
		{
			// The lock serializes concurrent callers, so two threads cannot authenticate or
			// register at the same time.
			lock (entry)
			{
				// Without renew, an existing token is kept and no request is made; renew forces a
				// new exchange.
				if (!renew && AgentAuthenticated)
					return true;

				RegisterResponse response = null;
				// Signing in is tried only when both the device id and the secret are stored;
				// otherwise the registration path below runs.
				if (entry.DeviceId != Guid.Empty && entry.DeviceSecret != null)
				{
					try
					{
						response = Server.Authenticate(new AuthenticateRequest { deviceId = entry.DeviceId, deviceSecret = entry.DeviceSecret });
					}
					catch (FaultException e) when (e.Code == FaultCode.AUTHENTICATION_FAULT && Configuration.Agent.Registration.Type == RegistrationType.Token)
					{
						// The authentication fault is swallowed only when token registration is
						// configured, so that the device registers again; otherwise it propagates.
						LogManager.Write(LogLevel.Warning, "Zone \"" + Uri + "\" no longer knows this device: " + e.Message);
					}
				}
				if (response == null)
				{
					// If the device is not registered and may not register, Authenticate returns
					// false; Synchronize turns this into an AgentException.
					if (Configuration.Agent.Registration.Type != RegistrationType.Token)
						return false;
					LogManager.Write(LogLevel.Information, "Registering the device at zone \"" + Uri + "\"...");
					// Registration sends the cached inventory (Get(false)), so it does not read
					// the OS again.
					response = Server.Register(new RegisterRequest { type = Configuration.Agent.Registration.Type.ToString(), token = Configuration.RegistrationToken, inventory = Inventory.Get(false) });
				}

				// The id, secret, key and token are replaced from the response and saved, whether
				// it came from Authenticate or from Register.
				entry.DeviceId = response.deviceId;
				entry.DeviceSecret = response.deviceSecret;
				entry.DeviceKeyId = response.deviceKeyId.ToString();
				entry.DeviceKey = response.deviceKey;
				entry.Token = response.token;
				Save();
				return true;
			}
		}

		/// <summary>
		/// Refreshes a context from the zone server: asks for the parts in <paramref name="flags"/> and stores
		/// them (zone-wide parts in the zone, session parts in the context). Throws when the server cannot be reached.
		/// </summary>
		internal void Synchronize(ZoneContext context, RefreshFlags flags, int delay, bool initial)
		{
			// delay is in milliseconds and is spent before any server contact.
			if (delay > 0)
				Thread.Sleep(delay);

			RefreshResponse response;
			try
			{
				if (!Authenticate(false))
					throw new AgentException("The agent is not registered at zone \"" + Uri + "\" and has no registration set.");

				RefreshRequest request = new RefreshRequest
				{
					flags = flags,
					user = context.User?.UserName,
					sessionId = context.Session?.ID,
					inventory = (flags & RefreshFlags.DEVICE) != 0 ? Inventory.Get(!initial) : null
				};
				try
				{
					response = Server.Refresh(request);
				}
				catch (FaultException e) when (e.Code == FaultCode.AUTHENTICATION_FAULT)
				{
					// On an authentication fault the token is renewed once and the same request is
					// resent; a second fault propagates to the caller.
					if (!Authenticate(true))
						throw;
					response = Server.Refresh(request);
				}
			}
			catch (FaultException e) when (e.Code == FaultCode.SERVER_UNAVAILABLE)
			{
				IsOnline = false;
				if (initial)
					LogManager.Write(LogLevel.Warning, "The zone server \"" + Uri + "\" did not answer; the zone is offline: " + e.Message);
				throw new AgentException("The zone server \"" + Uri + "\" did not answer: " + e.Message, e);
			}

			// Success marks the zone online and stores the contact time in memory and in the
			// entry, saved before the response is applied.
			IsOnline = true;
			ContactedAt = entry.ContactedAt = DateTime.UtcNow;
			Save();

			OnRefreshed(response);
			// Each part is applied only when the server sent it; a null part leaves the local data
			// unchanged.
			if (response.packages != null)
				Packages.Update(context, response.packages);
			if (response.deployments != null)
				Deployments.Update(response.deployments);
			if (response.contexts != null)
				Contexts.RefreshCache(response.contexts, response.contexts.Find(c => c.id == response.context));
			if (response.settings != null)
				context.Settings.Update(response.settings, true);
			if (response.variables != null)
				context.AgentVariables.SaveLocal(response.variables, true);
			if (response.credentials != null)
				foreach (RefreshCredentialResponse credential in response.credentials)
					context.Cache.SetCredential(new BLL.Credential(credential));
			// Contexts and credentials are also stored in the refresh cache row so that Reload can
			// restore them when the server cannot be reached.
			if (response.contexts != null || response.credentials != null)
				AgentDb.RefreshCacheTable.Upsert(new AgentDb.RefreshCacheEntry { zoneId = ID, username = context.User?.UserName, contexts = response.contexts, context = response.context, credentials = response.credentials }, CacheQuery(context));
			if (response.teams != null)
				context.Teams.Refresh(response.teams, true);
			if (response.workspaceItems != null)
				context.WorkspaceItems.Refresh(response.workspaceItems, true, (flags & RefreshFlags.ICONS) != 0);

			// Queued events are flushed only with the EVENTS flag, after the refreshed data is in
			// place.
			if ((flags & RefreshFlags.EVENTS) != 0)
				context.eventHandler.Flush();
		}

		/// <summary>
		/// Loads what the database holds for a context (the zone server is not asked): its workspace items, teams,
		/// settings and variables. Used after a restart and when the zone server does not answer.
		/// </summary>
		internal void Reload(ZoneContext context, RefreshFlags flags)
		{
			// Without RELOAD_STATUS nothing is loaded.
			if ((flags & RefreshFlags.RELOAD_STATUS) == 0)
				return;

			context.Settings.Load();
			context.AgentVariables.LoadLocal();
			context.Teams.Load();
			context.WorkspaceItems.Load();
			AgentDb.RefreshCacheEntry cache = AgentDb.RefreshCacheTable.FirstOrDefault(CacheQuery(context));
			// Cached contexts are applied only when none are set yet, so newer data from the
			// server is not overwritten by the cache.
			if (cache?.contexts != null && !Contexts.HasValue)
				Contexts.RefreshCache(cache.contexts, cache.contexts.Find(c => c.id == cache.context));
			// When there is no cache row, an empty list is used and no credentials are set.
			foreach (RefreshCredentialResponse credential in cache?.credentials ?? new List<RefreshCredentialResponse>())
				context.Cache.SetCredential(new BLL.Credential(credential));
		}

		private JsonQuery CacheQuery(ZoneContext context)
		{
			// This is the same key as the upsert in Synchronize, so Reload reads back the row that
			// Synchronize wrote.
			return JsonQuery.And(JsonQuery.Equal(nameof(AgentDb.RefreshCacheEntry.zoneId), ID), JsonQuery.Equal(nameof(AgentDb.RefreshCacheEntry.username), context.User?.UserName));
		}
	}
}
