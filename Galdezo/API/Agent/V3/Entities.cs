/*
 * Wraps the agent's REST resources as objects. Each entity holds the shared ServiceRoot and turns
 * its operations into Send, Find or List requests on paths under zone, tasks or sessions. Zone
 * builds ZoneDeployments and Workspace when it is constructed, and Workspace builds
 * WorkspaceItems. Deployment and WorkspaceItem keep their own id and use it to build the paths of
 * their operations. Operations that start work return a Task that ServiceRoot.ToTask parses from
 * the agent's answer; that Task is null when the answer holds no JSON object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Galdezo.API.Agent.V3
{
    /// <summary>The zone (path "zone").</summary>
    public class Zone
    {
        private readonly ServiceRoot service;

        public ZoneDeployments Deployments { get; }

        public Workspace Workspace { get; }

        internal Zone(ServiceRoot service)
        {
            this.service = service;
            Deployments = new ZoneDeployments(service);
            Workspace = new Workspace(service);
        }

        /// <summary>DELETE zone/refresh: the agent's Refresh(type, event, wait, ui, immediate). A reason that is no event name
        /// is sent as "reason" (informational). Returns the refresh task, or null when a UI session took the refresh.</summary>
        public Task Refresh(string type, string reason, bool wait, bool ui, bool immediate)
        {
            Dictionary<string, object> query = new Dictionary<string, object>();
            // Enum.TryParse also accepts any numeric string, so "5" is sent unchanged while a
            // non-name such as "Notepad" is replaced.
            if (type != null)
                query["type"] = Enum.TryParse(type, true, out Galdezo.Deploy.ZoneRefreshType _) ? type : "All"; // no refresh type name (e.g. a title): a forced full refresh
            // The value goes under exactly one key per call: "event" when it parses
            // case-insensitively as an EventType name, otherwise "reason".
            if (reason != null)
                query[Enum.TryParse(reason, true, out Galdezo.Deploy.EventType _) ? "event" : "reason"] = reason;
            // These three are sent on every call, and ServiceRoot.Format writes them in lowercase,
            // giving for example ?wait=true&ui=false&immediate=true.
            query["wait"] = wait;
            query["ui"] = ui;
            query["immediate"] = immediate;
            // The DELETE carries no body, since every input is in the query string; an empty or
            // non-object answer yields null.
            return service.ToTask(service.Send("DELETE", "zone/refresh", null, query));
        }
    }

    /// <summary>The deployments of the zone (path "zone/deployments").</summary>
    public class ZoneDeployments
    {
        private readonly ServiceRoot service;

        internal ZoneDeployments(ServiceRoot service)
        {
            this.service = service;
        }

        public Deployment Get(Guid id)
        {
            // Find turns a 404 into null, so an unknown id returns null instead of throwing; other
            // HTTP errors still throw RestException.
            JObject json = service.Find("zone/deployments/" + id.ToString());
            return json == null ? null : new Deployment(service, json);
        }

        public IEnumerable<Deployment> List()
        {
            // ToList runs the GET once, when List is called, rather than again on every
            // enumeration of the result.
            return service.List("zone/deployments").Select(json => new Deployment(service, json)).ToList();
        }
    }

    public class Deployment
    {
        private readonly ServiceRoot service;

        public Guid ID { get; }

        public string Name { get; }

        public string Description { get; }

        public bool Enabled { get; }

        internal Deployment(ServiceRoot service, JObject json)
        {
            this.service = service;
            // ToObject requires the answer to carry an ID convertible to a Guid; the other members
            // may be missing.
            ID = json["ID"].ToObject<Guid>();
            Name = json.Value<string>("Name");
            Description = json.Value<string>("Description");
            // A missing or null Enabled counts as false.
            Enabled = json.Value<bool?>("Enabled") ?? false;
        }

        /// <summary>POST zone/deployments/{id}/install {"variables", "resume"}: starts the deployment.</summary>
        public Task Install(Dictionary<string, string> variables = null, bool resume = false)
        {
            // resume is always in the body and variables only when given, e.g.
            // {"resume":false,"variables":{"X":"1"}}.
            JObject body = new JObject { ["resume"] = resume };
            if (variables != null)
                body["variables"] = JObject.FromObject(variables);
            return service.ToTask(service.Send("POST", "zone/deployments/" + ID.ToString() + "/install", body));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>The workspace (path "zone/workspace").</summary>
    public class Workspace
    {
        public WorkspaceItems Items { get; }

        internal Workspace(ServiceRoot service)
        {
            Items = new WorkspaceItems(service);
        }
    }

    public class WorkspaceItems
    {
        private readonly ServiceRoot service;

        internal WorkspaceItems(ServiceRoot service)
        {
            this.service = service;
        }

        /// <summary>GET zone/workspace/items/{id}: by package id or "package/shortcut"; null when unknown.</summary>
        public WorkspaceItem Get(string id)
        {
            // Segment escapes the whole id, so "pkg/shortcut" travels as the single segment
            // "pkg%2Fshortcut" rather than as two segments.
            JObject json = service.Find("zone/workspace/items/" + ServiceRoot.Segment(id));
            // The item keeps the ID the agent answered with, and falls back to the requested id
            // when the answer has none.
            return json == null ? null : new WorkspaceItem(service, json.Value<string>("ID") ?? id);
        }
    }

    public class WorkspaceItem
    {
        private readonly ServiceRoot service;

        public string ID { get; }

        internal WorkspaceItem(ServiceRoot service, string id)
        {
            this.service = service;
            ID = id;
        }

        public Task Distribute(Dictionary<string, string> variables = null)
        {
            return Call("distribute", variables);
        }

        public Task Install(Dictionary<string, string> variables = null)
        {
            return Call("install", variables);
        }

        public Task Repair(Dictionary<string, string> variables = null)
        {
            return Call("repair", variables);
        }

        public Task Launch(Dictionary<string, string> variables = null)
        {
            return Call("launch", variables);
        }

        public Task Uninstall()
        {
            // Uninstall passes no variables, so its body is the empty object {}.
            return Call("uninstall", null);
        }

        /// <summary>POST zone/workspace/items/{id}/{operation} {"variables"}.</summary>
        private Task Call(string operation, Dictionary<string, string> variables)
        {
            // A body is always sent, even {}, so every operation is a JSON POST with a content
            // length.
            JObject body = new JObject();
            if (variables != null)
                body["variables"] = JObject.FromObject(variables);
            return service.ToTask(service.Send("POST", "zone/workspace/items/" + ServiceRoot.Segment(ID) + "/" + operation, body));
        }
    }

    /// <summary>The agent's tasks (path "tasks").</summary>
    public class Tasks
    {
        private readonly ServiceRoot service;

        internal Tasks(ServiceRoot service)
        {
            this.service = service;
        }

        public Task Get(Guid id)
        {
            // For an unknown task id, Find turns the 404 into null and ToTask passes that null
            // through, so the result is null.
            return service.ToTask(service.Find("tasks/" + id.ToString()));
        }
    }

    /// <summary>The user sessions the agent knows (path "sessions"): ID, user name, Primary = the caller's own.</summary>
    public class Sessions
    {
        private readonly ServiceRoot service;

        internal Sessions(ServiceRoot service)
        {
            this.service = service;
        }

        public IEnumerable<Session> List()
        {
            // Each object in the collection's value array becomes a Session, and ToList makes the
            // request at the call.
            return service.List("sessions").Select(json => new Session(json)).ToList();
        }
    }

    public class Session
    {
        public int ID { get; }

        public string Name { get; }

        public bool Primary { get; }

        internal Session(JObject json)
        {
            ID = json.Value<int>("ID");
            Name = json.Value<string>("Name");
            // Primary defaults to false when it is missing or null.
            Primary = json.Value<bool?>("Primary") ?? false;
        }
    }

    /// <summary>A task state; the agent's names (InProgress, Success) are the same states.</summary>
    public enum TaskState
    {
        Pending,
        Running,
        Completed,
        Failed,
        /// <summary>
        /// These aliases share the numbers of Running and Completed, so parsing "InProgress" gives
        /// the same value as parsing "Running".
        /// </summary>
        InProgress = Running,
        Success = Completed,
    }

    public class Task
    {
        public Guid ID { get; }

        public string Name { get; }

        public string Type { get; }

        public bool Hidden { get; }

        public string Title { get; }

        public string Action { get; }

        public TaskState State { get; }

        public byte Progress { get; }

        /// <summary>The result; keys are case-insensitive (the agent writes "code"/"message").</summary>
        public Dictionary<string, object> Result { get; }

        internal Task(JObject json)
        {
            ID = json["ID"].ToObject<Guid>();
            Name = json.Value<string>("Name");
            Type = json.Value<string>("Type");
            Hidden = json.Value<bool?>("Hidden") ?? false;
            Title = json.Value<string>("Title");
            Action = json.Value<string>("Action");
            // A missing or unknown state fails to parse and falls back to Pending; parsing ignores
            // case, so "running" gives Running.
            State = Enum.TryParse(json.Value<string>("State"), true, out TaskState state) ? state : TaskState.Pending;
            // Progress must fit a byte (0–255), and a missing value gives 0.
            Progress = json.Value<byte?>("Progress") ?? 0;
            // Result stays null when the answer has no Result object, so callers must check it
            // before any lookup.
            if (json["Result"] is JObject result)
            {
                Result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Scalars are unwrapped to their CLR value, so a JSON 5 becomes a long and "x" a
                // string; arrays and objects stay JTokens.
                foreach (JProperty property in result.Properties())
                    Result[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            }
        }
    }
}
