/*
 * Reads a stream to its end, either as raw bytes or as text.
 */
namespace ProfileUnity.Public.Extensions
{
    public static partial class StreamExtensions
    {
        public static byte[] ReadFully(
                this Stream stream
            )
        {
            // Copies 16 KB at a time from the current position until Read returns 0. The source
            // stream is neither rewound nor disposed, and an exhausted stream gives an empty
            // array.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer,
                                           0,
                                           buffer.Length)) > 0)
                {
                    ms.Write(buffer,
                             0,
                             read);
                }

                return ms.ToArray();
            }
        }
        public static string ReadToString(
            this Stream stream
        )
        {
            Task<string> output = stream.ReadToStringAsync();
            // Blocks on the async version; a failure arrives wrapped in an AggregateException.
            output.Wait();
            return output.Result;
        }
        public static async Task<string> ReadToStringAsync(
            this Stream stream
        )
        {
            // Disposing the StreamReader also disposes the stream, so the caller cannot use it
            // afterwards. The encoding is detected from a byte order mark, otherwise UTF-8 is
            // assumed.
            using (StreamReader reader = new StreamReader(stream))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
