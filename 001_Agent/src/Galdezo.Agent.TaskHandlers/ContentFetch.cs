/*
 * Makes sure a content item is present locally. When the item is missing, it streams it from the
 * server (machine content from the V2 API, other types from the content servers) into the
 * content's local stream, may check its SHA-256, and sets Cached to show the outcome. TaskExecute
 * drives the download, and Copy moves the bytes while advancing progress, which it completes at
 * the end of the stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Galdezo.API.Server.V2;
using Galdezo.Agent.BLL;
using Galdezo.Agent.Config;
using Galdezo.Deploy;
using Galdezo.Logger;

namespace Galdezo.Agent.TaskHandlers
{
    public class ContentFetch : TaskHandler
    {
        /// <summary>
        /// This is the item being checked and fetched, and its Cached flag is the task's result.
        /// </summary>
        private readonly BLL.Content content;

        internal ContentFetch(ZoneContext zoneContext, BLL.Content content)
            : base(zoneContext, null)
        {
            this.content = content;
        }

        internal override void TaskExecute()
        {
            progress.Name = $"Checking content {content.ID}";

            // Content that already exists is only marked cached, with no download and no hash
            // check.
            if (!content.Exists(Context))
            {
                progress.Name = $"Downloading content {content.ID}";

                var download = content.type == ContentType.Machine ? Galdezo.API.Server.V2.Content.Get(Context, content.ID) : ContentServers.GetContent(Context, content.ID);
                var inputStream = download.OutputStream;
                try
                {
                    LogManager.Write(LogLevel.Debug, "Downloading {0}: len:{1}, hash:{2}", content.ID,
                        content.Length, content.Hash);

                    // A Length of -1 means the size is unknown, so the download's own length sets
                    // the progress total.
                    progress.Total = content.Length != -1 ? content.Length : download.Length;
                    using (var outputStream = content.GetStream(Context, content.type, true))
                    {
                        // Hashing happens only when a recorded hash exists and hashing is turned
                        // on in configuration; otherwise the bytes are copied straight to the
                        // output.
                        if (content.Hash != null && Configuration.Content.Hash)
                        {
                            using (var sha256 = SHA256.Create())
                            {
                                // The CryptoStream hashes the bytes as they pass into the output
                                // stream, so the data is hashed in the same single pass that
                                // writes it.
                                using (var hashStream = new CryptoStream(outputStream, sha256, CryptoStreamMode.Write))
                                {
                                    Copy(inputStream, hashStream).GetAwaiter().GetResult();
                                    // FlushFinalBlock finishes the digest, and sha256.Hash is read
                                    // only after this call.
                                    hashStream.FlushFinalBlock();
                                }
                                // The digest is turned into hex without dashes: bytes 0A 1B give
                                // "0A-1B", which becomes "0A1B". The comparison that follows
                                // ignores case.
                                var hash = BitConverter.ToString(sha256.Hash).Replace("-", "");

                                if (!String.Equals(hash, content.Hash, StringComparison.OrdinalIgnoreCase))
                                {
                                    // On a mismatch, Cached is cleared and the exception leaves
                                    // through the using blocks, so the output stream is disposed
                                    // as it propagates.
                                    content.Cached = false;
                                    throw new InvalidDataException($"The file the server returned {content.ID} sha256 '{hash}' doesn't match recorded sha256 '{content.Hash}'");
                                }
                            }
                        }
                        else
                        {
                            Copy(inputStream, outputStream).GetAwaiter().GetResult();
                        }
                    }

                    content.Cached = true;
                    LogManager.Write(LogLevel.Debug, "Done Downloading {0}, len:{1}, hash:{2}", content.ID,
                        content.Length, content.Hash);
                }
                finally
                {
                    // The download stream is disposed whether the copy succeeds or throws.
                    if (inputStream != null)
                        inputStream.Dispose();
                }
            }
            else
            {
                content.Cached = true;
            }
        }

        /// <summary>
        /// Copies in 81,920-byte chunks and reports each written chunk to progress. A read that
        /// returns zero bytes ends the loop and completes progress.
        /// </summary>
        private async System.Threading.Tasks.Task Copy(Stream inputStream, Stream outputStream)
        {
            byte[] buffer = new byte[81920];
            int readBytes = 0;
            while (true)
            {
                // readBytes starts at 0, so the first pass only reads, and each later pass writes
                // what the previous read returned.
                if (readBytes != 0)
                {
                    await outputStream.WriteAsync(buffer, 0, readBytes).ConfigureAwait(false);
                    progress.Increase(readBytes);
                }
                readBytes = await inputStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);

                if (readBytes == 0)
                {
                    progress.Complete();
                    break;
                }
            }
        }
    }
}
