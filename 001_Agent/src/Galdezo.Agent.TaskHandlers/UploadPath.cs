/*
 * Task handler that turns a path into an archive, uploads the archive through the zone and keeps
 * the returned ID. The context parses the path first, and the temporary archive is removed
 * afterwards whether or not the upload succeeded.
 */
using Galdezo.Agent.Config;
using System;
using System.IO;

namespace Galdezo.Agent.TaskHandlers
{
    public class UploadPath : TaskHandler
    {
        private string m_path;
        private Guid m_id;

        internal string Path
        {
            get => this.m_path;
            private set => this.m_path = value;
        }

        /// <summary>
        /// Holds the ID returned by UploadContent; it keeps its default value until an upload
        /// finishes.
        /// </summary>
        internal Guid ID
        {
            get => this.m_id;
            private set => this.m_id = value;
        }

        internal UploadPath(ZoneContext context, string path) : base(context, null)
        {
            this.Path = path;
        }

        internal override void TaskExecute()
        {
            string archivePath = null;
            try
            {
                string parsedPath = this.Context.Path.Parse(this.Path);
                archivePath = this.Context.UserHost.ArchiveDirectory(parsedPath);
                using (FileStream fileStream = File.OpenRead(archivePath))
                {
                    this.ID = this.Context.ZoneInfo.UploadContent(this.Context, StringTable.Get(63198), fileStream, null);
                }
            }
            finally
            {
                // archivePath is still null if parsing or archiving threw, so in that case there
                // is nothing to delete.
                if (archivePath != null && File.Exists(archivePath))
                {
                    File.Delete(archivePath);
                }
            }
        }
    }
}
