using System.Collections.Generic;

namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.Biz.Model
{
    /// <summary>
    /// The ADML string table: resolves "$(string.Id)" references to their text.
    /// </summary>
    public class GpStringTable
    {
        public Dictionary<string, string> Strings { get; } = new Dictionary<string, string>();

        /// <summary>
        /// The id inside a "$(string.Id)" reference, or the text itself when it is no reference.
        /// </summary>
        public static string Key(string reference)
        {
            if (reference != null && reference.StartsWith("$(string.") && reference.EndsWith(")"))
                return reference.Substring(9, reference.Length - 10);
            return reference;
        }

        /// <summary>
        /// The text a reference names; an unknown id or plain text is returned as given.
        /// </summary>
        public string Resolve(string reference)
        {
            var key = Key(reference);
            return key != null && Strings.TryGetValue(key, out var value) ? value : reference;
        }
    }
}
