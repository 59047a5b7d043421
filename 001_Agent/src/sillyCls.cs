using System.IO;
using System.Reflection;

internal sealed class StringLookup
{
    private delegate string StringProvider();

    public static string GetString(string str, int has)
    {
        return ResourceTable.Instance.Decode(str, has);
    }

    public static string GetResourceName()
    {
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

        static ResourceTable()
        {
            provider = new StringLookup.StringProvider(GetResourceName);
            Instance = new ResourceTable();
        }

        private ResourceTable()
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(provider());
            if (stream != null)
            {
                key = new byte[16];
                stream.Read(key, 0, key.Length);
            }
        }

        public string Decode(string str, int q)
        {
            int num = str.Length;
            char[] array = str.ToCharArray();
            while ((num -= 1) >= 0)
            {
                array[num] = (char)(array[num] ^ (key[q & 15] | q));
            }
            return new string(array);
        }
    }
}
