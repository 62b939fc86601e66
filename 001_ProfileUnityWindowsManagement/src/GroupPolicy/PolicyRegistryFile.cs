using System;
using System.IO;
using System.Text;

namespace ProfileUnity.WindowsManagement.GroupPolicy
{
    /// <summary>
    /// Writes a policy registry file (Registry.pol): the "PReg" signature and version 1, then one
    /// [key;value;type;size;data] entry a value, all text in UTF-16 with a closing null.
    /// </summary>
    public class PolicyRegistryFile
    {
        private const int REG_SZ = 1;
        private const int REG_DWORD = 4;

        private readonly MemoryStream _entries = new MemoryStream();

        public int Count { get; private set; }

        /// <summary>
        /// An empty or null text writes nothing.
        /// </summary>
        public void AddString(string key, string valueName, string data)
        {
            if (string.IsNullOrEmpty(data))
                return;
            Add(key, valueName, REG_SZ, Encoding.Unicode.GetBytes(data + "\0"));
        }

        public void AddDword(string key, string valueName, int data)
        {
            Add(key, valueName, REG_DWORD, BitConverter.GetBytes(data));
        }

        public byte[] ToArray()
        {
            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("PReg"));
            file.Write(BitConverter.GetBytes(1));
            _entries.WriteTo(file);
            return file.ToArray();
        }

        private void Add(string key, string valueName, int type, byte[] data)
        {
            Write("[" + key + "\0;" + valueName + "\0;");
            _entries.Write(BitConverter.GetBytes(type));
            Write(";");
            _entries.Write(BitConverter.GetBytes(data.Length));
            Write(";");
            _entries.Write(data);
            Write("]");
            Count++;
        }

        private void Write(string text)
        {
            _entries.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
