/*
 * Describes the build's version and label, and hosts the agent's web UI over HTTP.
 * UiHostService.RegisterHandlers registers the main UI, the offline UI, a status handler and any
 * plugin handlers that can be built by reflection. The main and offline UIs are served from a
 * directory when it exists, and otherwise from a zip file. Every content handler shares one
 * security-header delegate, ApplySecurityHeaders. Each request attaches an EnvironmentScope to a
 * ZoneContext session in BeginRequest and disposes it in EndRequestAsync.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Agent.Shared;
using Galdezo.Common;
using Galdezo.Logger;
using Galdezo.WebServer;
using Galdezo.WebServer.RequestSecurity;
using Context = Galdezo.WebServer.RequestSecurity.Context;
using Galdezo.Agent;
using PluginSystem = Galdezo.Deploy.PluginSystem;
using Task = System.Threading.Tasks.Task;

/// <summary>
/// Version numbers and a display label, all fixed when the static constructor runs.
/// </summary>
internal static class BuildInfo
{
    #region Constructor

    static BuildInfo()
    {
        MajorVersion = 4;
        MinorVersion = 2;
        BuildNumber = 3735;
        Revision = 5913;
        RawLabel = "";
        Label = StringLookup.GetString("", 58800);
        // RawLabel is a blank string here, so the first test always holds and Label keeps the
        // default lookup string. A label that is non-blank, matches neither of the two lookup
        // strings and lacks the lookup prefix would be used as is.
        if (string.IsNullOrWhiteSpace(RawLabel) ||
            RawLabel.Equals(StringLookup.GetString("", 63309), StringComparison.OrdinalIgnoreCase) ||
            RawLabel.Equals(StringLookup.GetString("", 63606), StringComparison.OrdinalIgnoreCase) ||
            RawLabel.StartsWith(StringLookup.GetString("", 58130), StringComparison.OrdinalIgnoreCase))
        {
            Label = StringLookup.GetString("", 58800);
        }
        else
        {
            Label = RawLabel;
        }
    }

    #endregion Constructor
    
    #region internal members
    
    internal static int MajorVersion;
    internal static int MinorVersion;
    internal static int BuildNumber;
    internal static int Revision;
    internal static string RawLabel;
    internal static string Label;

    /// <summary>
    /// Joins MajorVersion, MinorVersion, BuildNumber and Revision (4, 2, 3735 and 5913) with the
    /// same separator between each pair. The label, wrapped in two lookup strings, is appended only
    /// when it differs from one particular lookup value.
    /// </summary>
    static internal string Describe()
    {
        return MajorVersion.ToString() + StringLookup.GetString("", 61676) + MinorVersion.ToString() + StringLookup.GetString("", 61676) + BuildNumber.ToString() + StringLookup.GetString("", 61676) + Revision.ToString() + (Label.Equals(StringLookup.GetString("", 58669))? "" : StringLookup.GetString("", 58918) + Label + StringLookup.GetString("", 63051));
    }
    #endregion

}

internal sealed class UiHostService : Galdezo.WebServer.Service
{
    #region member

    /// <summary>
    /// Kept so ReloadOfflineUi can reach it after registration. It is also the server's default
    /// handler.
    /// </summary>
    private RequestHandlerAsync offlineUIHandler;

    #endregion

    #region delegate

    private static class SharedState
    {
        /// <summary>
        /// Created on first use by the ??= in RegisterHandlers and then reused, so every content
        /// handler, across all instances, gets the same delegate.
        /// </summary>
        public static Handler SecurityHandler;
    }

    #endregion

    #region constructor

    internal UiHostService()
    {
    }

    [UnconditionalSuppressMessage("AssemblyLoadTrimming",
        "IL2075:DynamicallyAccessedMemberTypes.PublicParameterlessConstructor",
        Justification = "Agent plugins are not trimmed")]
    internal void RegisterHandlers()
    {
        // A null configured path gives a null base path, which sends that UI to the zip-file
        // fallback below.
        var uiBasePath = Configuration.UIPath != null
            ? System.IO.Path.Combine(Configuration.UIPath, StringLookup.GetString("", 58340))
            : null;
        var offlineUIBasePath = Configuration.OfflineUIPath != null
            ? System.IO.Path.Combine(Configuration.OfflineUIPath, StringLookup.GetString("", 58340))
            : null;

        if (uiBasePath != null && Directory.Exists(uiBasePath))
        {
            LogManager.Write(LogLevel.Information, StringLookup.GetString("", 58193) + uiBasePath);

            // A UI directory on disk takes precedence over the zip in ResourcesPath.
            RegisterHandler(new RequestContentHandler(StringLookup.GetString("", 61700), uiBasePath, SharedState.SecurityHandler ??= new Handler(ApplySecurityHeaders)));
        }
        else
        {
            var uiBasePathFromResources = Path.Combine(Configuration.ResourcesPath, StringLookup.GetString("", 57843));
            if (!File.Exists(uiBasePathFromResources))
            {
                LogManager.Write(LogLevel.Error, StringLookup.GetString("", 57438) + uiBasePathFromResources);
            }
            else
            {
                LogManager.Write(LogLevel.Information, StringLookup.GetString("", 58193) + uiBasePathFromResources);
            }

            // The zip handler is registered even when the file is missing. That case is only
            // logged as an error.
            RegisterHandler(new RequestZipContentHandler(StringLookup.GetString("", 61700), uiBasePathFromResources, SharedState.SecurityHandler ??= new Handler(ApplySecurityHeaders)));
        }

        if (offlineUIBasePath != null && Directory.Exists(offlineUIBasePath))
        {
            LogManager.Write(LogLevel.Information, StringLookup.GetString("", 57902) + offlineUIBasePath);

            // Serving the offline UI from a directory always marks it available.
            offlineUIHandler = new RequestContentHandler(StringLookup.GetString("", 57944), offlineUIBasePath, SharedState.SecurityHandler ??= new Handler(ApplySecurityHeaders));
            SetDefaultHandler(offlineUIHandler);
            Agent.IsOfflineUIAvailable = true;
        }
        else
        {
            var cachePath = Path.Combine(Configuration.CachePath, StringLookup.GetString("", 62623));
            if (!File.Exists(cachePath))
            {
                LogManager.Write(LogLevel.Warning, StringLookup.GetString("", 61602) + cachePath);
            }
            else
            {
                LogManager.Write(LogLevel.Information, StringLookup.GetString("", 57902) + cachePath);
            }

            // The fallback zip comes from CachePath. A missing file logs only a warning, and
            // availability is then taken from the handler's own Available flag.
            offlineUIHandler = new RequestZipContentHandler(StringLookup.GetString("", 57944), cachePath,
                SharedState.SecurityHandler ??= new Handler(ApplySecurityHeaders));
            SetDefaultHandler(offlineUIHandler);
            Agent.IsOfflineUIAvailable = ((RequestZipContentHandler)offlineUIHandler).Available;
        }

        RegisterHandler(new StatusHandler(StringLookup.GetString("", 61186)));

        // Only classes with a public parameterless instance constructor are created. An exception
        // from a constructor is logged with the class name, and the other classes still load.
        var classes = PluginSystem.GetClasses(typeof(RequestHandlerAsync));
        foreach (var @class in classes)
        {
            var constructor = @class.GetConstructor(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance,
                null, new Type[] { }, null);
            if (constructor != null)
            {
                try
                {
                    RegisterHandler(constructor.Invoke(new object[] { }) as RequestHandlerAsync);
                }
                catch(Exception e)
                {
                    LogManager.Write(LogLevel.Error, StringLookup.GetString("", 62186), @class.FullName, e.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Only the zip-based offline UI can reload. With the directory variant this does nothing and
    /// availability stays as set in RegisterHandlers.
    /// </summary>
    internal void ReloadOfflineUi()
    {
        if (offlineUIHandler is RequestZipContentHandler handler)
        {
            handler.Reload();
            Agent.IsOfflineUIAvailable = handler.Available;
        }
    }

    #endregion

    #region overrides of HttpServer

    protected override void BeginRequest(Galdezo.WebServer.HttpContext context)
    {
        base.BeginRequest(context);
		
		// The session is read after base.BeginRequest runs. A scope is attached only when that
		// session is a ZoneContext, and EndRequestAsync disposes it.
		if (context.Session is ZoneContext token)
        {
            token.Scope = new EnvironmentScope(token);
        }

        // These two fixed headers are added to every response.
        context.Response.AddHeader(StringLookup.GetString("", 60423), StringLookup.GetString("", 59698));
        context.Response.AddHeader(StringLookup.GetString("", 58699), StringLookup.GetString("", 61106));
    }

    protected override Task EndRequestAsync(Galdezo.WebServer.HttpContext context)
    {
        if (context.Session is ZoneContext token)
        {
            // Nulling Scope after disposing it means a repeated end-of-request call skips the
            // dispose instead of disposing the same scope again.
            if (token.Scope != null)
            {
                token.Scope.Dispose();
                token.Scope = null;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Requests whose method matches one lookup value get a null session without any lookup.
    /// </summary>
    public override Task<object> GetSessionAsync(Galdezo.WebServer.HttpContext context, RequestHandlerAsync handler)
    {
        ZoneContext result = null;

        if (context.Request.Method.Equals(StringLookup.GetString("", 59877), StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<object>(result);
        }

        try
        {
            result = ZoneContext.Get(context.Request);
        }
        catch (Exception e) when (e is GaldezoException || e is Galdezo.Rest.RestException)
        {
            // Known Galdezo and REST exceptions are returned as the session object itself, not
            // thrown. Any other exception is logged and yields a null session.
            return Task.FromResult<object>(e);
        }
        catch (Exception e)
        {
            LogManager.Write(LogLevel.Error, StringLookup.GetString("", 60260), e);
        }

        return Task.FromResult<object>(result);
    }

    /// <summary>
    /// Always sets code to OK and returns true, so headers are added but no request is refused
    /// here. When a request header matches a given value, that value is echoed in a response
    /// header.
    /// </summary>
    private static bool ApplySecurityHeaders(Galdezo.WebServer.HttpContext context, MimeType type, Context delegated,
        out HttpStatusCode code)
    {
        code = HttpStatusCode.OK;
        if (string.Equals(context.Request.Headers[StringLookup.GetString("", 57844)], StringLookup.GetString("", 59320), StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Headers[StringLookup.GetString("", 63494)] = StringLookup.GetString("", 59320);
        }

        // Only responses of one MIME type go on to get the extra headers below. Every other type
        // stops after the echo step.
        if (!type.Type.Equals(StringLookup.GetString("", 58674)))
        {
            return true;
        }

        context.Response.AddHeader(StringLookup.GetString("", 62046), StringLookup.GetString("", 59811));
        StringBuilder sb = new StringBuilder();

        // The policy header is built from fixed lookup pieces in a fixed order. An opening piece
        // is added on secure connections only, then a shared segment, then optional script
        // sources, then a second shared segment, a piece chosen by connection security, and a
        // closing piece.
        if (context.Request.IsSecureConnection)
        {
            sb.Append(StringLookup.GetString("", 59871));
        }

        sb.Append(StringLookup.GetString("", 57755));

        // Script sources are added only for an HtmlContext whose CspScriptSources is not blank.
        // They are inserted right after their lookup prefix.
        if (delegated is HtmlContext htmlContext && !string.IsNullOrWhiteSpace(htmlContext.CspScriptSources))
        {
            sb.Append(StringLookup.GetString("", 60555));
            sb.Append(htmlContext.CspScriptSources);
        }

        sb.Append(StringLookup.GetString("", 59686));

        if (context.Request.IsSecureConnection)
        {
            sb.Append(StringLookup.GetString("", 63292));
        }
        else
        {
            sb.Append(StringLookup.GetString("", 61565));
        }

        sb.Append(StringLookup.GetString("", 63184));

        // The assembled policy string goes out as one header, followed by one more fixed header.
        context.Response.AddHeader(StringLookup.GetString("", 58285), sb.ToString());
            
        context.Response.AddHeader(StringLookup.GetString("", 57926), StringLookup.GetString("", 62053));
        return true;
    }

    #endregion

}
