/*
 * Sends every agent API call over HttpWebRequest. Send builds the URL from the normalized root,
 * the path and an escaped query, then adds the shared Headers and an optional JSON body, and
 * returns the parsed answer. Find, List and ToTask are layered on Send, and they are what the
 * entity classes call. An HTTP error answer becomes a RestException that carries the status and
 * the agent's error code and message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Galdezo.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.API.Agent.V3
{
    /// <summary>
    /// Client of the agent's REST API (the service root, e.g. http://127.0.0.1:5811/api/). Paths and JSON are the agent's:
    /// entities are JSON objects, collections {"value": [...]}, errors {"code", "message"} (thrown as <see cref="RestException"/>).
    /// </summary>
    public class ServiceRoot
    {
        private readonly Uri root;

        /// <summary>Headers sent with every request (e.g. the user session the requests run in).</summary>
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Zone Zone { get; }

        public Tasks Tasks { get; }

        public Sessions Sessions { get; }

        public ServiceRoot(Uri uri)
        {
            root = uri.AbsoluteUri.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");
            Zone = new Zone(this);
            Tasks = new Tasks(this);
            Sessions = new Sessions(this);
        }

        /// <summary>Shows or hides the launcher of the user host (POST launcher).</summary>
        public void Launcher(bool show = true, bool startup = false)
        {
            Send("POST", "launcher", new JObject { ["show"] = show, ["startup"] = startup });
        }

        internal static string Segment(string id)
        {
            return Uri.EscapeDataString(id);
        }

        /// <summary>Sends a request; returns the JSON body (null for 204). A body is sent as JSON, a query as ?name=value.</summary>
        internal JToken Send(string method, string path, JObject body = null, IDictionary<string, object> query = null)
        {
            string url = root.AbsoluteUri + path;
            if (query != null && query.Count > 0)
                url += "?" + string.Join("&", query.Select(q => Uri.EscapeDataString(q.Key) + "=" + Uri.EscapeDataString(Format(q.Value))));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Accept = "application/json";
            // Headers is read on every call, so a header added later applies to all following
            // requests.
            foreach (KeyValuePair<string, string> header in Headers)
                request.Headers[header.Key] = header.Value;
            // A JSON body sets its own type and length; a POST without a body declares a zero
            // length, while GET and DELETE send no length.
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                request.ContentType = "application/json; charset=utf-8";
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }
            else if (method != "GET" && method != "DELETE")
                request.ContentLength = 0;
            // Only WebExceptions that carry an HTTP response are turned into RestException; one
            // without a response, such as a refused connection, propagates unchanged.
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return Read(response);
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                JToken error;
                HttpStatusCode status = response.StatusCode;
                using (response)
                {
                    try
                    {
                        // An empty error body reads as null, and a non-JSON body throws
                        // JsonException, which also leaves error null.
                        error = Read(response);
                    }
                    catch (JsonException)
                    {
                        error = null;
                    }
                }
                // Without a JSON error object, the code falls back to the status name and the
                // message to the WebException's own, so an empty 404 gives code "NotFound".
                string code = (string)(error as JObject)?.GetValue("code", StringComparison.OrdinalIgnoreCase) ?? status.ToString();
                string message = (string)(error as JObject)?.GetValue("message", StringComparison.OrdinalIgnoreCase) ?? e.Message;
                throw new RestException(status, code, message, e);
            }
        }

        private static string Format(object value)
        {
            // Booleans are written in lowercase, where Convert.ToString would give "True"; other
            // values use the invariant culture, so numbers never take the machine's decimal
            // separator.
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static JToken Read(HttpWebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string text = reader.ReadToEnd();
                // A blank body, as from a 204, reads as null rather than causing a parse error.
                return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
        }

        /// <summary>GET of one entity of a collection; null when the agent answers 404 (as the agent's collections return null).</summary>
        internal JObject Find(string path)
        {
            try
            {
                // A successful answer that is not a JSON object, such as an empty body or an
                // array, also gives null.
                return Send("GET", path) as JObject;
            }
            catch (RestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        internal IEnumerable<JObject> List(string path)
        {
            // A missing answer or a missing "value" member gives an empty sequence, and elements
            // that are not objects are skipped.
            return ((Send("GET", path) as JObject)?["value"] as JArray ?? new JArray()).OfType<JObject>();
        }

        internal Task ToTask(JToken json)
        {
            // Null and non-object answers, such as a 204 or a 404 passed through Find, give a null
            // Task.
            return json is JObject task ? new Task(task) : null;
        }
    }
}
