/*
 * Resolves the string passed at each call site by its numeric id. It first looks in an in-memory
 * table and returns the text found there. If the id is missing, it uses a resource-backed decoder.
 * The decoder's 16-byte key is read once, from an embedded resource whose name GetResourceName
 * builds. This happens the first time a lookup misses the table.
 */
using System.IO;
using System.Reflection;

internal sealed class StringLookup
{
    private delegate string StringProvider();

    public static string GetString(string str, int id)
    {
        // A table hit returns at once. Only a miss touches ResourceTable, which is what first runs
        // its static constructor and loads the key.
        return Table.TryGetValue(id, out string text) ? text : ResourceTable.Instance.Decode(str, id);
    }

    // The texts, keyed by the ids of their call sites (Agent.cs, StatusHandler.cs, AgentService.cs).
    private static readonly System.Collections.Generic.Dictionary<int, string> Table = new()
    {
        { 58800, "payload" }, { 58669, "payload" }, { 63309, "${assembly-suppl}" }, { 63606, "$(assembly-suppl)" },
        { 58130, "-Placeholder" }, { 61676, "." }, { 58918, " (" }, { 63051, ")" },
        { 58340, "dist" }, { 58193, "Serving UI from " }, { 61700, "/ui/" }, { 57843, "ui.zip" },
        { 57438, "UI package not found: " }, { 57902, "Serving offline UI from " }, { 57944, "/" },
        { 62623, "offline.zip" }, { 61602, "Offline UI package not found: " }, { 61186, "/status" },
        { 62186, "Failed to register request handler {0}: {1}" },
        { 60423, "X-Content-Type-Options" }, { 59698, "nosniff" }, { 58699, "Cache-Control" }, { 61106, "no-cache" },
        { 59877, "OPTIONS" }, { 60260, "Unable to resolve session for request." },
        { 57844, "Access-Control-Request-Private-Network" }, { 59320, "true" }, { 63494, "Access-Control-Allow-Private-Network" },
        { 58674, "text/html" }, { 62046, "X-Frame-Options" }, { 59811, "DENY" }, { 57926, "Referrer-Policy" }, { 62053, "no-referrer" },
        { 58285, "Content-Security-Policy" }, { 59871, "upgrade-insecure-requests; " }, { 57755, "default-src 'self'; script-src 'self'" },
        { 60555, " " }, { 59686, "; style-src 'self' 'unsafe-inline'; img-src 'self' data:; connect-src 'self' " },
        { 63292, "https://127.0.0.1:5812 wss://127.0.0.1:5812" }, { 61565, "http://127.0.0.1:5811 ws://127.0.0.1:5811" },
        { 63184, "; object-src 'none'; frame-ancestors 'self'" },
        { 61639, "3.10.0" }, { 60604, "Cache-Control" }, { 61266, "no-cache, no-store" }, { 57868, "Pragma" }, { 60370, "no-cache" },
        { 63277, "Access-Control-Allow-Origin" }, { 63427, "*" }, { 60252, "Access-Control-Request-Private-Network" },
        { 60812, "true" }, { 57664, "Access-Control-Allow-Private-Network" }, { 60693, "HEAD" }, { 63125, "application/json" },
        { 59263, "GaldezoAgent" }, { 59358, "Failed to handle session change event." },
    };

    public static string GetResourceName()
    {
        // Each char is XORed with 156, from the last char to the first, to give the resource name.
        char[] data = "ñäòÅ".ToCharArray();
        int location = data.Length;
        while ((location -= 1) >= 0)
        {
            data[location] ^= (char)156;
        }
        return new string(data);
    }

    private sealed class ResourceTable
    {
        private static readonly StringLookup.StringProvider provider;

        public static readonly ResourceTable Instance;

        private byte[] key;

        /// <summary>
        /// The provider must be assigned before Instance is created, because the instance
        /// constructor calls it to find the resource.
        /// </summary>
        static ResourceTable()
        {
            provider = new StringLookup.StringProvider(GetResourceName);
            Instance = new ResourceTable();
        }

        private ResourceTable()
        {
            // If the resource is absent, key stays null.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(provider());
            if (stream != null)
            {
                key = new byte[16];
                // Fills the key from the first 16 bytes of the stream.
                stream.Read(key, 0, key.Length);
            }
        }

        public string Decode(string str, int id)
        {
            int index = str.Length;
            char[] array = str.ToCharArray();
            while ((index -= 1) >= 0)
            {
                // The mask does not depend on index, so every char is XORed with the same value.
                // It is key[id & 15] ORed with the id. For id 59263, id & 15 is 15, so key[15] is
                // used.
                array[index] = (char)(array[index] ^ (key[id & 15] | id));
            }
            return new string(array);
        }
    }
}
