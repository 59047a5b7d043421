using Galdezo.API.Server.V2;
using Galdezo.Json;
using System;
using System.Collections.Generic;

namespace Galdezo.Agent
{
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
}
