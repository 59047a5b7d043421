/*
 * Fetches one piece of content, identified by a Guid, for a zone by trying that zone's content
 * servers in turn and falling back to the zone's API server when none of them has it.
 * ContentServers keeps one server list and one authorization string per zone URL, filled through
 * Set and SetAuthString. GetContent walks the servers in sorted order and calls DoRequest on each
 * until one answers Found. The sort puts available servers first, then lower priority numbers,
 * then a random tie value. ContentServer.Create picks the HTTP or file-share subclass from the URI
 * scheme. Each subclass clears its Available flag after a failure and then answers Unavailable for
 * one hour from its last try, and the sort reads that flag.
 */
using Galdezo.API.Server.V2;
using Galdezo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text.RegularExpressions;
using SharedStrings = Galdezo.Deploy.SharedStrings;

namespace Galdezo.Agent
{
    /// <summary>
    /// Represents a content server.
    /// </summary>
    public abstract class ContentServer
    {
        /// <summary>
        /// Template address of the server; DoRequest substitutes the content Guid into it and
        /// expands agent variables before every request.
        /// </summary>
        internal Uri Location { get; private set; }

        /// <summary>
        /// In the shown code only ContentToken changes behaviour: the HTTP server then adds the
        /// zone's auth string to the query.
        /// </summary>
        internal ContentServerAuthMethod AuthMethod { get; private set; }

        /// <summary>
        /// Gets the priority of the content server.
        /// </summary>
        protected internal int Priority { get; protected set; }

        /// <summary>
        /// Gets or sets whether the content server is available.
        /// </summary>
        protected internal bool Available { get; protected set; }

        /// <summary>
        /// Gets when the content server was last successfully contacted.
        /// </summary>
        protected internal DateTime? LastContact { get; protected set; }

        /// <summary>
        /// Gets when the last attempt to contact the content server was made.
        /// </summary>
        protected internal DateTime LastTry { get; protected set; }

        /// <summary>
        /// Gets whether the content server may be an API server.
        /// </summary>
        protected internal bool ApiServer { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentServer"/> class.
        /// </summary>
        protected ContentServer(Uri location, ContentServerAuthMethod authMethod, int priority)
        {
            Location = location;
            AuthMethod = authMethod;
            Priority = priority;
            // A new server starts available with LastTry set to now, so the one-hour back-off in
            // DoRequest only applies once a failure has set Available to false.
            Available = true;
            LastContact = null;
            LastTry = DateTime.UtcNow;
        }

        private static readonly Regex AuthorizePatternRegex = new Regex(@"^([$][^$;\r\n]*[$][;])*?" + Regex.Escape(Galdezo.Deploy.SharedStrings.Authorize) + @"(?:(?:=(?:[^$]*))?[;])?", RegexOptions.Compiled);

        /// <summary>
        /// Creates a new <see cref="ContentServer"/>.
        /// </summary>
        /// <param name="location">The location of the content server.</param>
        /// <param name="priority">The priority of the content server.</param>
        public static ContentServer Create(Uri location, ContentServerAuthMethod authMethod, int priority)
        {
            switch (location.Scheme.ToString())
            {
                case "http":
                case "https":
                    return new ContentServerHttp(location, authMethod, priority);
                case "file":
                    return new ContentServerSmb(location, authMethod, priority);
                default:
                    throw new Exception("Unknown content server protocol: " + location.Scheme.ToString() + " Supported protocols are: http, https, file");
            }
        }

        /// <summary>
        /// Implementations return Unavailable while backing off, Found with an open OutputStream
        /// that the caller must dispose, or a failure result; they also update Available, LastTry
        /// and LastContact, which the ordering in ContentServers reads.
        /// </summary>
        internal abstract DownloadResponse DoRequest(ZoneContext context, ContentServers servers, Guid content);

        /// <inheritdoc />
        public override string ToString()
        {
            return Location.ToString() + " (" + Priority.ToString() + ") " + Available.ToString();
        }
    }

    /// <summary>
    /// Represents a HTTP content server.
    /// </summary>
    public class ContentServerHttp : ContentServer
    {
        /// <summary>
        /// Captures a quoted filename in group 2 or an unquoted one up to the next semicolon in
        /// group 3; only one group captures, so "$2$3" yields the name, e.g. 'attachment;
        /// filename="a b.msi"' gives 'a b.msi'.
        /// </summary>
        private static readonly Regex FileNameRegex = new Regex(@"(^|;)\s*filename=(?:""([^""]*)""|([^;]*))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal bool AllowApi { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContentServerHttp"/> class.
        /// </summary>
        public ContentServerHttp(Uri location, ContentServerAuthMethod authMethod, int priority) : base(location, authMethod, priority)
        {
        }

        internal override DownloadResponse DoRequest(ZoneContext context, ContentServers servers, Guid content)
        {
            // Back-off: after a failure the server is skipped until an hour has passed since its
            // last attempt, and is then tried again.
            if (!Available && (DateTime.UtcNow - LastTry).TotalHours < 1.0)
            {
                return new DownloadResponse(RequestResult.Unavailable);
            }

            // Stamped before the request, so the hour counts from this attempt whatever its
            // outcome.
            LastTry = DateTime.UtcNow;

            // Redirects are followed only for servers that allow the API, and only over https when
            // server validation is on.
            bool checkRedirect = AllowApi && (!Config.Configuration.ServerValidation || Location.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase));

            // The delivery-id placeholder becomes the content Guid, then agent variables in the
            // address are expanded.
            string url = context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.DELIVERY_ID, content.ToString()), true);

            if (!ApiServer)
                checkRedirect = false;

            if (checkRedirect)
                url += (url.IndexOf('?') == -1 ? '?' : '&').ToString() + SharedStrings.OPTION_NO_REDIRECT_301 + "=true";

            if (AuthMethod == ContentServerAuthMethod.ContentToken)
            {
                // A null auth string adds no authorize option to the URL.
                var method = servers.AuthString;

                if (method != null)
                    url += (url.IndexOf('?') == -1 ? '?' : '&').ToString() + SharedStrings.OPTION_AUTHORIZE + "=" + method;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "text/plain";
            request.KeepAlive = true;
            request.AutomaticDecompression = DecompressionMethods.GZip;
            // With auto-redirect off, a 3xx answer other than 304 is returned to the status switch
            // below and ends as Fail.
            request.AllowAutoRedirect = checkRedirect;
            // The certificate problem is logged at Warning when validation is enforced and at Info
            // otherwise; combined flags, such as chain errors plus a name mismatch, fall to the
            // default branch, which logs the flag value.
            request.ServerCertificateValidationCallback += (a, b, c, policyErrors) =>
            {
                LogLevel level = Config.Configuration.ServerValidation ? LogLevel.Warning : LogLevel.Info;
                switch (policyErrors)
                {
                    case SslPolicyErrors.RemoteCertificateChainErrors:
                        LogManager.Write(level, LogMessages.CertificateChainErrors);
                        break;
                    case SslPolicyErrors.RemoteCertificateNameMismatch:
                        LogManager.Write(level, LogMessages.CertificateNameMismatch);
                        break;
                    case SslPolicyErrors.RemoteCertificateNotAvailable:
                        LogManager.Write(level, LogMessages.CertificateNotAvailable);
                        break;
                    case SslPolicyErrors.None:
                        break;
                    default:
                        LogManager.Write(level, LogMessages.CertificatePolicyErrors, policyErrors);
                        break;
                }
                // With ServerValidation on only an error-free certificate is accepted; with it off
                // every certificate is accepted.
                return Config.Configuration.ServerValidation ? policyErrors == SslPolicyErrors.None : true;
            };

            try
            {
                // HttpWebRequest throws WebException for statuses of 400 and up and also for 304,
                // so those are handled in the catch below.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                switch (response.StatusCode)
                {
                    case HttpStatusCode.NoContent:
                    case HttpStatusCode.NotModified:
                        // Both statuses mean the content exists but no body follows, so the
                        // response is disposed and an empty stream is returned.
                        using (response)
                            return new DownloadResponse(RequestResult.Found)
                            {
                                Length = response.ContentLength,
                                LastModified = response.LastModified,
                                OutputStream = Stream.Null
                            };

                    case HttpStatusCode.OK:
                        // The response is not disposed on this path because its stream goes to the
                        // caller in OutputStream; ContentLength is -1 when the server sent no
                        // length.
                        String disposition = response.Headers.Get("Content-Disposition");
                        Match filenameMatch = !String.IsNullOrEmpty(disposition) ? FileNameRegex.Match(disposition) : null;
                        DownloadResponse found = new DownloadResponse(RequestResult.Found)
                        {
                            Filename = filenameMatch?.Success == true ? filenameMatch.Result("$2$3") : null,
                            Length = response.ContentLength,
                            LastModified = response.LastModified,
                            OutputStream = response.GetResponseStream(),
                        };
                        // Apart from the constructor, only this path and the SMB success path set
                        // the server available again and stamp LastContact.
                        Available = true;
                        LastContact = DateTime.UtcNow;
                        return found;

                    // Other non-error statuses count as Fail without changing Available.
                    default:
                        using (response)
                            return new DownloadResponse(RequestResult.Fail);
                }
            }
            catch (WebException wex)
            {
                using HttpWebResponse response = wex.Response as HttpWebResponse;

                // A 304 arrives as an exception and is treated as Found with no body, like the
                // NoContent case.
                if (response != null && response.StatusCode == HttpStatusCode.NotModified)
                {
                    return new DownloadResponse(RequestResult.Found)
                    {
                        Length = response.ContentLength,
                        LastModified = response.LastModified,
                        OutputStream = Stream.Null
                    };
                }

                // Logged only at Debug, since GetContent goes on to the next server after this
                // result.
                LogManager.Write(LogLevel.Debug, LogMessages.HttpRequestFailed, context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.DELIVERY_ID, content.ToString()), false), wex.ToString());

                // Any other web error starts the one-hour back-off for this server.
                Available = false;

                // 401 is reported as AuthorizeFailure; every other failure, including one with no
                // response at all, is Fail.
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new DownloadResponse(RequestResult.AuthorizeFailure);
                }
                else
                {
                    return new DownloadResponse(RequestResult.Fail);
                }
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Debug, LogMessages.HttpRequestFailed, context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.DELIVERY_ID, content.ToString()), false), ex.ToString());

                // Exceptions that are not web errors also start the back-off and are reported as
                // Exception.
                Available = false;

                return new DownloadResponse(RequestResult.Exception);
            }
        }
    }

    /// <summary>
    /// Represents a collection of content servers.
    /// </summary>
    public class ContentServers : IEnumerable<ContentServer>
    {
        /// <summary>
        /// Shared by all collections and used only to draw the tie-break values in GetEnumerator.
        /// </summary>
        private static readonly Random GlobalRandom = new Random(Environment.TickCount * 31 + System.Threading.Thread.CurrentThread.ManagedThreadId);

        /// <summary>
        /// One collection per zone URL, created by Get on first lookup.
        /// </summary>
        private static readonly Dictionary<String, ContentServers> Instances = new Dictionary<String, ContentServers>(1);

        private volatile String authString;

        internal String AuthString
        {
            get { return authString; }
        }

        /// <summary>
        /// Set replaces this reference with a whole new list instead of editing the current one.
        /// </summary>
        private volatile List<ContentServer> servers = new List<ContentServer>(0);

        private ContentServers()
        {
        }

        /// <inheritdoc />
        public IEnumerator<ContentServer> GetEnumerator()
        {
            // Each enumeration sorts its own copy and draws a random tie value from 0 to 15 per
            // server, so servers of equal priority come in a fresh random order each time.
            List<ContentServer> sorted = new List<ContentServer>(servers.Count);
            Dictionary<ContentServer, int> ties = new Dictionary<ContentServer, int>(servers.Count);

            foreach (ContentServer server in servers)
            {
                sorted.Add(server);
                ties[server] = GlobalRandom.Next(16);
            }

            // Sort so that request are sent to available servers (always, if we traverse the entire
            // list, then the few unavailable servers in it will be tried again in case they now come
            // back online). Sorting is also, in some cases, based on priority.
            sorted.Sort(new Comparison<ContentServer>((ContentServer a, ContentServer b) =>
                {
                    bool availableB = b.Available, availableA = a.Available;
                    // Comparing b with a puts true before false, so available servers come first.
                    int answer = availableB.CompareTo(availableA);
                    if (answer != 0) return answer;

                    // Lower Priority numbers sort first. Example: X (available, priority 2), Y
                    // (available, priority 1, tie 9), Z (available, priority 1, tie 3) and W
                    // (unavailable, priority 0) sort as Z, Y, X, W.
                    int priorityA = a.Priority, priorityB = b.Priority;
                    answer = priorityA.CompareTo(priorityB);

                    if (answer == 0)
                    {
                        priorityA = ties[a];
                        priorityB = ties[b];
                    }

                    // When the tie values also match, the comparer returns 0 and List.Sort, which
                    // is not stable, may put those two in either order.
                    return priorityA.CompareTo(priorityB);
                }));

            return sorted.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// A URL seen for the first time gets an empty collection, so GetContent for that zone
        /// finds no servers and goes straight to the API fallback.
        /// </summary>
        private static ContentServers Get(String url)
        {
            ContentServers answer;
            if (Instances.TryGetValue(url, out answer)) return answer;
            Instances[url] = answer = new ContentServers();
            return answer;
        }

        /// <summary>
        /// The list passed in is kept as is, not copied.
        /// </summary>
        internal static void Set(String url, List<ContentServer> servers)
        {
            Get(url).servers = servers;
        }

        /// <summary>
        /// HTTP servers using ContentToken read this value from the collection while building each
        /// request URL.
        /// </summary>
        internal static void SetAuthString(String url, String authString)
        {
            Get(url).authString = authString;
        }

        internal static DownloadResponse GetContent(ZoneContext context, Guid content)
        {
            ContentServers servers = Get(context.ZoneURI);
            // The foreach uses the sorted enumerator, so available servers are tried first and
            // backed-off ones return Unavailable without a request.
            foreach (ContentServer server in servers)
            {
                // Preset to Fail so that the finally block has a result to log if DoRequest
                // throws; the exception then leaves GetContent.
                DownloadResponse answer = new DownloadResponse(RequestResult.Fail);
                LogManager.Write(LogLevel.Debug, LogMessages.RequestingContentServer, server.Location);
                try
                {
                    answer = server.DoRequest(context, servers, content);
                }
                finally
                {
                    LogManager.Write(LogLevel.Debug, LogMessages.ContentServerResult, server.Location, answer.Result);
                }

                // Any result other than Found moves on to the next server.
                if (answer.Result == RequestResult.Found)
                {
                    return answer;
                }
            }

            // No content server had the content, so it is requested from the zone's API server.
            return Galdezo.API.Server.V2.Content.Get(context, content);
        }
    }

    /// <summary>
    /// Log texts of the content servers.
    /// </summary>
    internal static class LogMessages
    {
        /// <summary>
        /// Format strings for LogManager.Write; the call sites fill {0} and {1}, e.g.
        /// HttpRequestFailed gets the expanded server URL and the exception text.
        /// </summary>
        internal const string CertificateChainErrors = "Content server certificate chain has errors.";
        internal const string CertificateNameMismatch = "Content server certificate name does not match the server.";
        internal const string CertificateNotAvailable = "Content server presented no certificate.";
        internal const string CertificatePolicyErrors = "Content server certificate policy errors: {0}";
        internal const string HttpRequestFailed = "Content request to {0} failed: {1}";
        internal const string RequestingContentServer = "Requesting content from content server {0}...";
        internal const string ContentServerResult = "Content server {0} answered: {1}";
        internal const string SmbRequestFailed = "Content file request to {0} failed: {1}";
    }

    /// <summary>
    /// Represents an SMB content server.
    /// </summary>
    public class ContentServerSmb : ContentServer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContentServerSmb"/> class.
        /// </summary>
        public ContentServerSmb(Uri location, ContentServerAuthMethod authMethod, int priority) : base(location, authMethod, priority)
        {
        }

        internal override DownloadResponse DoRequest(ZoneContext context, ContentServers servers, Guid content)
        {
            if (!Available && (DateTime.UtcNow - LastTry).TotalHours < 1.0)
            {
                return new DownloadResponse(RequestResult.Unavailable);
            }

            LastTry = DateTime.UtcNow;

            // Here the task-id placeholder takes the content Guid, and the expanded text is parsed
            // as a file URI; Uri.EscapeDataString is passed to the variable expansion.
            Uri uri = new Uri(context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.TASK_ID, content.ToString()), true, u => Uri.EscapeDataString(u)));

            System.Net.NetworkCredential cred;
            // User info such as "CORP%5Cuser1:pw" is unescaped and split into domain CORP, user
            // user1 and password pw.
            if (uri.UserInfo?.Length > 0)
            {
                int split = uri.UserInfo.IndexOf(':');
                string user = Uri.UnescapeDataString(split >= 0 ? uri.UserInfo.Substring(0, split) : uri.UserInfo);
                string domain;
                int userSplit = user.IndexOf('\\');
                // The test is greater than zero: a leading backslash leaves the domain null and
                // keeps the backslash in the user name.
                if (userSplit > 0)
                {
                    domain = user.Substring(0, userSplit);
                    user = user.Substring(userSplit + 1);
                }
                else
                {
                    domain = null;
                }
                // User info without a colon yields an empty password.
                string pass = split >= 0 ? Uri.UnescapeDataString(uri.UserInfo.Substring(split + 1)) : String.Empty;

                if (domain != null)
                {
                    cred = new System.Net.NetworkCredential(user, pass, domain);
                }
                else
                {
                    cred = new System.Net.NetworkCredential(user, pass);
                }
            }
            else
            {
                // Without user info the Impersonator receives null credentials.
                cred = null;
            }

            try
            {
                // Failures while entering or leaving impersonation reach the outer catch and are
                // reported as AuthorizeFailure; failures inside it reach the inner catch and are
                // reported as Fail.
                using (new Galdezo.Common.Impersonator(cred))
                {
                    try
                    {
                        FileInfo file = new FileInfo(@"\\" + uri.DnsSafeHost + Uri.UnescapeDataString(uri.AbsolutePath).Replace('/', '\\'));

                        // A missing file returns Exception without logging and without changing
                        // Available.
                        if (file == null || !file.Exists)
                        {
                            return new DownloadResponse(RequestResult.Exception);
                        }

                        // The file is opened inside the impersonation scope with the given
                        // credentials, read-only and shared for reading; the caller owns the
                        // stream.
                        DownloadResponse found = new DownloadResponse(RequestResult.Found)
                        {
                            Filename = null,
                            Length = file.Length,
                            LastModified = file.LastWriteTime,
                            OutputStream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read),
                        };
                        Available = true;
                        LastContact = DateTime.UtcNow;
                        return found;
                    }
                    catch (Exception ex)
                    {
                        LogManager.Write(LogLevel.Debug, LogMessages.SmbRequestFailed, context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.TASK_ID, content.ToString()), false, u => Uri.EscapeDataString(u)), ex.ToString());

                        // As with HTTP, a failure starts the one-hour back-off for this server.
                        Available = false;
                        return new DownloadResponse(RequestResult.Fail);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Write(LogLevel.Debug, LogMessages.SmbRequestFailed, context.AgentVariables.variables.Parse(Location.ToString().Replace(SharedStrings.TASK_ID, content.ToString()), false, u => Uri.EscapeDataString(u)), ex.ToString());

                Available = false;
                return new DownloadResponse(RequestResult.AuthorizeFailure);
            }
        }
    }
}
