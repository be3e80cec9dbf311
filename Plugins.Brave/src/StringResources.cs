using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>
/// Looks up strings embedded in the assembly by numeric id. The table is built once, on first use.
/// </summary>
internal sealed class StringResources
{
    private sealed class ResourceTable
    {
        private static readonly StringDecoder decoder;

        public static readonly ResourceTable Instance;

        private Dictionary<int, string> entries;

        static ResourceTable()
        {
            decoder = new StringDecoder(ApplyXorMask);
            Instance = new ResourceTable();
        }

        private ResourceTable()
        {
            // The resource name comes from the decoder with key 0.
            Stream stream = x.fv(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            BinaryReader binaryReader = new BinaryReader(stream);
            entries = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // Keys derive from each entry's byte offset: offset 0 gives (0+84)^8612 = 8688.
                // Moving or reordering entries changes every id.
                entries.Add(((int)stream.Position + 84) ^ 8612, binaryReader.ReadString());
            }
        }

        public string Lookup(int id)
        {
            // An unknown id throws KeyNotFoundException, not null.
            return entries[id];
        }
    }

    private delegate string StringDecoder(int key);

    public static string GetString(int id)
    {
        return ResourceTable.Instance.Lookup(id);
    }

    public static string ApplyXorMask(int key)
    {
        char[] chars = "ëÿðÞ".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            // Each char is XORed with 136 and the key, working from the last char to the first.
            chars[index] = (char)(chars[index] ^ 136 ^ key);
        }
        return new string(chars);
    }
}
