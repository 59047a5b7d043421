/*
 * Serves REST requests below /api/ by walking the URL's path segments through the entity graph
 * from one shared root object, and answers with JSON, a raw stream or an empty 204.
 * HandleRequestAsync checks the session and builds a RestRequestContext holding the session and
 * the OData metadata level. It installs that context as RestRequestContext.Current for the whole
 * request, reads the body and passes segments, query and body to Dispatch. Dispatch either calls a
 * [RestOperation] found at the last segment through Invoke, or applies GET, HEAD, PATCH or DELETE
 * to the object it reached. Failures from any of these steps are turned into a status and error
 * code in one catch block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Agent;
using Galdezo.API.Server.V2;
using Galdezo.Logger;
using Galdezo.Rest.Internal;
using Galdezo.WebServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galdezo.Rest.Service
{
    /// <summary>
    /// The agent's REST API under /api/: maps the path onto the entity graph rooted at <see cref="Galdezo.Agent.BLL.Agent"/>.
    /// A [RestProperty] is a segment, a collection segment takes an id, a [RestOperation] as last segment is called
    /// (Function: GET, query parameters; Action/Default: POST, JSON body; Delete: DELETE, query or body).
    /// Errors are sent as {"code", "message"} with the matching HTTP status.
    /// </summary>
    public sealed class RestRequestHandler : RequestHandlerAsync
    {
        internal const string BasePath = "/api/";
        internal const string NotFoundCode = "NotFound";
        internal const string SessionCode = "SessionNotFoundOrExpired";
        internal const string ErrorCode = "GENERAL_EXCEPTION";

        /// <summary>
        /// Static, so every request and thread starts its path walk from this one instance.
        /// </summary>
        private static readonly Galdezo.Agent.BLL.Agent root = new Galdezo.Agent.BLL.Agent();

        public RestRequestHandler() : base(BasePath)
        {
        }

        protected override async Task HandleRequestAsync(HttpContext context)
        {
            HttpResponse response = context.Response;
            // Kept so the finally block can put back whatever context was current before this
            // request, not just clear it.
            RestRequestContext previous = RestRequestContext.Current;
            byte[] body;
            Stream stream = null;
            try
            {
                string method = context.Request.Method.ToUpperInvariant();
                // OPTIONS is answered before the session check, so it needs no session.
                if (method == "OPTIONS")
                {
                    response.StatusCode = HttpStatusCode.NoContent;
                    return;
                }
                // A missing or foreign session type gives 401 with SessionCode, the code that
                // RestRecovery on the client side reacts to.
                ZoneContext session = context.Session as ZoneContext
                    ?? throw new RestException(HttpStatusCode.Unauthorized, SessionCode, "The request has no valid session.");

                Uri url = context.Request.Url;
                // Keys are matched case-insensitively, so "$Metadata" finds "$metadata". Repeated
                // keys keep all their values, and values without a name (null key) are dropped.
                Dictionary<string, List<string>> query = context.Request.QueryString.AllKeys.Where(k => k != null)
                    .ToDictionary(k => k, k => context.Request.QueryString.GetValues(k).ToList(), StringComparer.OrdinalIgnoreCase);
                RestRequestContext request = new RestRequestContext(session, ParseMetadata(context.Request.Headers["Accept"], query));
                RestRequestContext.Current = request;

                string path = url.AbsolutePath;
                // Example: "/x/api/apps/42" gives the remainder "apps/42" and the segments
                // ["apps", "42"]. Empty parts from "//" are removed, and each segment is unescaped
                // only after splitting, so "%2F" stays inside one segment. Without "/api/" the
                // list is empty and the root itself is the result.
                int start = path.IndexOf(BasePath, StringComparison.OrdinalIgnoreCase);
                string[] segments = (start < 0 ? "" : path.Substring(start + BasePath.Length))
                    .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

                string input;
                // The body is read for every method, including GET; Dispatch decides whether it is
                // used.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    input = await reader.ReadToEndAsync();

                object result = Dispatch(request, method, segments, query, input, out bool noContent);
                // The stream branch runs only when Dispatch flagged a stream request; a stream
                // provider reached any other way is written as JSON.
                if (result is IRestStreamProvider provider && noContent)
                {
                    stream = provider.GetStream(request);
                    response.StatusCode = HttpStatusCode.OK;
                    response.ContentType = "application/octet-stream";
                    response.AddHeader("Content-Disposition", provider.IsInline(request) ? "inline" : "attachment");
                    if (provider.PreventCaching)
                        response.AddHeader("Cache-Control", "no-cache, no-store");
                    // Compression needs the provider's consent and "gzip" anywhere in
                    // Accept-Encoding; this is a substring test, not a parse of the header.
                    bool gzip = provider.AllowCompression && (context.Request.Headers["Accept-Encoding"] ?? "").IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (gzip)
                        response.AddHeader("Content-Encoding", "gzip");
                    using (stream)
                    using (Stream output = gzip ? new GZipStream(response.OutputStream, CompressionLevel.Fastest, true) : response.OutputStream)
                        await stream.CopyToAsync(output);
                    // Returning here skips the JSON write at the end; the finally block still
                    // restores the previous context.
                    return;
                }
                if (noContent || result == null)
                {
                    response.StatusCode = HttpStatusCode.NoContent;
                    return;
                }
                // The request is passed so the writer can use its metadata level.
                body = RestWriter.ToJson(request, result);
                response.StatusCode = HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                // Releases a stream opened by GetStream when the failure came after it.
                stream?.Dispose();
                // Reflection calls such as PropertyInfo.GetValue wrap thrown exceptions, so one
                // level is unwrapped to map the real exception type below.
                if (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                HttpStatusCode status;
                string code;
                // A RestException carries its own status and code; a FaultException gives 500 with
                // the fault's code; NotSupportedException gives 405. Only the last, unexpected
                // case is logged.
                if (e is RestException rest)
                {
                    status = rest.StatusCode;
                    code = rest.Code;
                }
                else if (e is FaultException fault)
                {
                    status = HttpStatusCode.InternalServerError;
                    code = fault.Code.ToString();
                }
                else if (e is NotSupportedException)
                {
                    status = HttpStatusCode.MethodNotAllowed;
                    code = "MethodNotAllowed";
                }
                else
                {
                    status = HttpStatusCode.InternalServerError;
                    code = ErrorCode;
                    LogManager.Write(LogLevel.Error, "REST request {0} {1} failed: {2}", context.Request.Method, context.Request.Url, e);
                }
                response.StatusCode = status;
                // The exception's message is what the client sees as "message".
                body = RestWriter.ToError(code, e.Message);
            }
            finally
            {
                RestRequestContext.Current = previous;
            }
            // Reached by a normal JSON result and by every error; the OPTIONS, stream and 204
            // paths returned earlier.
            response.ContentType = "application/json; charset=utf-8";
            // The length is the UTF-8 byte count, not the character count.
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body, 0, body.Length);
        }

        /// <summary>Walks the segments from the root entity and applies the HTTP method to the last one.
        /// <paramref name="noContent"/> is set for an operation without result or a deletion, or (with a stream provider as result) for a stream.</summary>
        internal static object Dispatch(RestRequestContext request, string method, string[] segments, IDictionary<string, List<string>> query, string input, out bool noContent)
        {
            // May be null when the request's session is not a ZoneContext; it is only passed on to
            // collection lookups.
            ZoneContext session = request.Session as ZoneContext;
            object current = root;
            bool stream = false;
            noContent = false;
            for (int i = 0; i < segments.Length; i++)
            {
                string segment = segments[i];
                Type type = current.GetType();
                // An operation is looked for only at the last segment, so an operation name
                // earlier in the path is tried as a property or id.
                MethodInfo operation = i == segments.Length - 1 ? RestWriter.FindOperation(type, segment) : null;
                if (operation != null)
                    return Invoke(request, current, operation, method, query, input, out noContent);

                // Example: "content/7" finds no property "content", then finds "contents". If that
                // is a collection, the stream flag is set, current becomes the collection, and "7"
                // is looked up as its id. The plural is never tried on a collection, so ids are
                // not pluralized.
                PropertyInfo property = RestWriter.FindProperty(type, segment);
                // "content/{id}" (the content's "fetch" link) is the stream of "contents/{id}".
                if (property == null && !(current is IEntityCollection) && (property = RestWriter.FindProperty(type, segment + "s")) != null)
                    stream = typeof(IEntityCollection).IsAssignableFrom(property.PropertyType);
                // Order of precedence: property, then id in a collection, then "$value" as the
                // last segment of a stream provider (which keeps current), else not found.
                if (property != null)
                    current = property.GetValue(current);
                else if (current is IEntityCollection collection)
                    current = collection.Get(session, segment);
                else if (segment == "$value" && current is IRestStreamProvider && i == segments.Length - 1)
                    stream = true;
                else
                    current = null;
                // Example: for ["apps", "42", "files"] failing at "42", the message is "'apps/42'
                // was not found."
                if (current == null)
                    throw new RestException(HttpStatusCode.NotFound, NotFoundCode, string.Format("'{0}' was not found.", string.Join("/", segments, 0, i + 1)));
            }

            // With no segments, current is still the root, so the method applies to it.
            switch (method)
            {
                case "GET":
                case "HEAD":
                    // A stream is returned only when "$value" or the plural form asked for one and
                    // the object really is a stream provider; otherwise the object goes out as
                    // JSON.
                    noContent = stream && current is IRestStreamProvider;
                    return current;
                case "PATCH":
                    // An empty body becomes an empty patch; a body that is not a JSON object is
                    // rejected by ParseBody with 400.
                    RestEntry entry = new RestEntry(ParseBody(input)?.ToObject<Dictionary<string, object>>(RestWriter.Serializer) ?? new Dictionary<string, object>());
                    return AsEntity(current).Patch(request, entry);
                case "DELETE":
                    AsEntity(current).Delete(request);
                    noContent = true;
                    return null;
                default:
                    // POST reaches here only when the last segment is not an operation, and so
                    // gets 405.
                    throw new RestException(HttpStatusCode.MethodNotAllowed, "MethodNotAllowed", string.Format("{0} is not allowed here.", method));
            }
        }

        /// <summary>
        /// Only objects that implement IRestEntity can be patched or deleted; anything else gives
        /// 405.
        /// </summary>
        private static IRestEntity AsEntity(object current)
        {
            return current as IRestEntity ?? throw new RestException(HttpStatusCode.MethodNotAllowed, "MethodNotAllowed", "Only an entity can be changed.");
        }

        private static object Invoke(RestRequestContext request, object target, MethodInfo operation, string method, IDictionary<string, List<string>> query, string input, out bool noContent)
        {
            RestOperationKind kind = operation.GetCustomAttribute<RestOperationAttribute>(true).Type;
            // Function needs GET, Delete needs DELETE, and Action, Default and any other kind need
            // POST.
            string expected = kind == RestOperationKind.Function ? "GET" : kind == RestOperationKind.Delete ? "DELETE" : "POST";
            if (method != expected)
                throw new RestException(HttpStatusCode.MethodNotAllowed, "MethodNotAllowed", string.Format("The operation {0} is called with {1}.", operation.Name, expected));
            // A Function gets no body even if one was sent.
            JObject body = kind == RestOperationKind.Function ? null : ParseBody(input);
            // Action and Default bind from the body alone; Function and Delete also get the query
            // values.
            object[] args = RestWriter.Bind(operation, request, body, kind == RestOperationKind.Action || kind == RestOperationKind.Default ? null : query);
            object result;
            try
            {
                result = operation.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Rethrows the operation's own exception with its original stack trace, so
                // HandleRequestAsync maps its real type.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            // A void or null result makes the handler answer 204; any other result is written as
            // JSON.
            noContent = operation.ReturnType == typeof(void) || result == null;
            return result;
        }

        private static JObject ParseBody(string input)
        {
            // A blank body counts as no body, and callers treat the null as such.
            if (string.IsNullOrWhiteSpace(input))
                return null;
            try
            {
                // Only a JSON object is accepted; an array, a scalar or bad JSON gives 400 with
                // the parser's message.
                return JObject.Parse(input);
            }
            catch (JsonException e)
            {
                throw new RestBadRequestException("The request body is not a JSON object: " + e.Message);
            }
        }

        /// <summary>The metadata level from "$metadata=" in the query or "odata.metadata=" in the Accept header; minimal by default.</summary>
        private static ODataMetadataLevel ParseMetadata(string accept, IDictionary<string, List<string>> query)
        {
            // The query value wins over the Accept header, and only the first "$metadata" value is
            // used.
            string value = query.TryGetValue("$metadata", out List<string> values) ? values[0] : null;
            if (value == null && accept != null)
                foreach (string part in accept.Split(';', ','))
                {
                    string[] pair = part.Split('=');
                    if (pair.Length == 2 && pair[0].Trim().Equals("odata.metadata", StringComparison.OrdinalIgnoreCase))
                        value = pair[1].Trim();
                }
            // Parsed case-insensitively; a missing or unknown value falls back to Minimal.
            return Enum.TryParse(value, true, out ODataMetadataLevel level) ? level : ODataMetadataLevel.Minimal;
        }
    }
}
