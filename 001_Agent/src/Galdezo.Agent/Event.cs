/*
 * Queues agent events about package distribution, installation, unpacking, execution and
 * uninstallation, then posts them in batches to the zone server. Each Success or Failure call adds
 * one message to a shared list and then calls Flush. Flush serializes the whole list as JSON and
 * sends it through ZoneInfo.Server.Events. A send that throws keeps the messages queued and flags
 * them pending, so the next Flush sends them again along with newer ones.
 */
using Galdezo.API.Server.V2;
using Galdezo.Json;
using Galdezo.Logger;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent
{
    /// <summary>
    /// Opt-in serialization: data, identity, entities and details are ignored, so the JSON sent
    /// carries id, zoneId, type, created and pending.
    /// </summary>
    [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
    internal class EventMessage
    {
        public EventMessage()
        {
        }

        [JsonProperty(Required = true)]
        internal Guid id;

        [JsonProperty(Required = true)]
        internal Guid zoneId;

        [JsonProperty(Required = true)]
        internal string type;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        internal string data;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        internal string identity;

        [JsonProperty(Required = true)]
        internal DateTime created;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        internal List<Guid> entities;

        [JsonProperty(Ignore = IgnoreCondition.Always)]
        internal Dictionary<string, object> details;

        [JsonProperty]
        internal bool pending;
    }

    internal enum EventMessageType
    {
        PackageDistributeSuccess,
        PackageDistributeFailed,
        PackageInstallSuccess,
        PackageInstallFailed,
        PackageUnpackSuccess,
        PackageUnpackFailed,
        PackageExecuteSuccess,
        PackageExecuteFailed,
        PackageUninstallSuccess,
        PackageUninstallFailed
    }

    /// <summary>
    /// Sends the agent's events to its zone (ZoneContext.eventHandler); events the zone could not take stay
    /// pending and go with the next event or refresh.
    /// </summary>
    internal class EventMessageHandler
    {
        private readonly ZoneContext context;
        /// <summary>
        /// Queue and lock object in one; every read or change of it happens under lock (pending).
        /// </summary>
        private readonly List<EventMessage> pending = new List<EventMessage>();

        internal EventMessageHandler(ZoneContext context)
        {
            this.context = context;
        }

        internal void Success(EventMessageType type, Guid id, Guid version)
        {
            // In each of these four methods the entities list is the pair of id and version.
            Send(type, null, new List<Guid> { id, version }, null);
        }

        internal void Failure(EventMessageType type, Exception ex, Guid id, Guid version)
        {
            Send(type, ex, new List<Guid> { id, version }, null);
        }

        internal void Success(EventMessageType type, Dictionary<string, object> details, Guid id, Guid version)
        {
            Send(type, null, new List<Guid> { id, version }, details);
        }

        internal void Failure(EventMessageType type, Exception ex, Dictionary<string, object> details, Guid id, Guid version)
        {
            Send(type, ex, new List<Guid> { id, version }, details);
        }

        private void Send(EventMessageType type, Exception ex, List<Guid> entities, Dictionary<string, object> details)
        {
            lock (pending)
                pending.Add(new EventMessage
                {
                    id = Guid.NewGuid(),
                    zoneId = context.ZoneInfo?.ID ?? Guid.Empty,
                    type = type.ToString(),
                    data = ex?.Message,
                    identity = context.User?.UserName,
                    created = DateTime.UtcNow,
                    entities = entities,
                    details = details,
                });
            // Flush runs after the lock is released and takes it again, so messages added in
            // between go out in the same batch.
            Flush();
        }

        /// <summary>Posts the pending events; keeps them when the zone does not answer.</summary>
        internal void Flush()
        {
            lock (pending)
            {
                // With nothing queued or no zone information yet, messages stay queued for a later
                // Flush.
                if (pending.Count == 0 || context.ZoneInfo == null) return;
                try
                {
                    context.ZoneInfo.Server.Events(JsonSerializer.ToString(pending));
                    // Cleared only after Events returns, so a send that throws loses no message.
                    pending.Clear();
                }
                catch (Exception e)
                {
                    // The flag is serialized with each message on the next attempt.
                    foreach (EventMessage message in pending)
                        message.pending = true;
                    LogManager.Write(LogLevel.Debug, "Events not sent to the zone ({0} pending): {1}", pending.Count, e.Message);
                }
            }
        }
    }
}
