/*
 * Launches browser popups for a URI and kills running Galdezo.Browser processes in the current
 * session. Show either hands the bare URI to the shell or passes it, quoted, with option flags to
 * the configured browser. Each call prunes the list of started processes under a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Galdezo.Agent.Config;

namespace Galdezo.UserHost {
    public static class BrowserPopups {

        private static readonly int mSessionId = Process.GetCurrentProcess().SessionId;
        private static readonly List<Process> mPopups = new List<Process>(4);
        private static readonly object mPopupsLock = new object();

        private static int SessionId {
            get { return mSessionId; }
        }

        public static void Close() {
            try {
                foreach ( Process proc in Process.GetProcessesByName("Galdezo.Browser") ) {
                    // Reading MainModule can throw for a process this one cannot inspect; the
                    // inner catch skips that process, and the using disposes every process
                    // returned.
                    using ( proc ) try {
                        if ( proc.SessionId == SessionId && proc.MainModule != null )
                            proc.Kill();
                    } catch { }
                }
            } catch { }
        }

        private static string Encode(string str) {
            // Backslash-quote pairs are replaced before lone quotes, so each becomes %5C%22 rather
            // than a backslash plus %22; for example a\"b yields "a%5C%22b" including the outer
            // quotes.
            return $"\"{str.Replace("\\\"", "%5C%22").Replace("\"", "%22")}\"";
        }

        public static bool Show(Uri uri, string target, bool hidden, int closeAfter) {
            // launchUri is used only when Configuration.Browser is set; on the shell path the
            // target, hide and timeout options are dropped.
            string launchUri = Encode(uri.ToString());
            if ( target != null )
                launchUri += ($" --target={Encode(target)}") ;
            if ( hidden )
                launchUri += $" --hide";
            if ( closeAfter != 0 )
                launchUri += $" --timeout={closeAfter}";
            var proc = Process.Start(Configuration.Browser == null ? new ProcessStartInfo(uri.ToString()) { UseShellExecute = true } : new ProcessStartInfo(Configuration.Browser) { Arguments = launchUri }); // null: the system's browser
            lock ( mPopupsLock ) {
                // Process.Start can return null for a shell launch, so null entries are removed
                // along with exited ones, and only those removed are disposed.
                mPopups.RemoveAll(p => { if ( p != null && !p.HasExited ) return false; p?.Dispose(); return true; }); // release the ended popups
                mPopups.Add(proc);
            }
            return true;
        }
    }
}
