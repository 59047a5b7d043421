/*
 * Decides whether a package may go ahead by checking it against the zone. TaskExecute sets Allow
 * to the inverse of package.Match, using a new default ExecuteContext. Allow is false until
 * TaskExecute runs.
 */
using System;

using Galdezo.Logger;
using Galdezo.Json.Rpc.Data;
using Galdezo.Rest.Service;
using Galdezo.Json.Db;
using System.Security;
using Galdezo.Ini;
using Galdezo.Cache;
using System.Net.Mime;
using Galdezo.Agent.BLL;

namespace Galdezo.Agent.TaskHandlers
{
    public class PackageFilter : TaskHandler
    {
        private readonly Agent.BLL.Package package;

        internal Guid PackageID
        {
            get
            {
                return package.ID;
            }
        }


        private bool allow;
        internal bool Allow
        {
            get
            {
                return allow;
            }
            private set
            {
                allow = value;
            }
        }

        internal PackageFilter(ZoneContext context, Agent.BLL.Package package)
            : base(context, null)
        {
            this.package = package;
        }

        internal override void TaskExecute()
        {
            // A new ExecuteContext is used rather than a caller-supplied one, so the match is
            // checked with default execution settings.
            this.allow = !this.package.Match(Context, new Deploy.ExecuteContext());
        }

    }
}
