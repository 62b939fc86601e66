using System.Text;
using System.Runtime.Serialization.Json;

namespace ProfileUnity.Public.Utility
{
	/// <summary> Provides services for converting objects to and from JSON. </summary>
	public class JsonSerializer<T>
	{
		/// <summary> Deserializes the object contained within the specified JSON string. </summary>
		public static T Deserialize(string json)
		{
			// UseSimpleDictionaryFormat reads dictionaries as plain JSON objects, matching what
			// Serialize writes.
			var ser = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
			// The input is encoded as UTF-8, which is the encoding the JSON reader expects
			// on every runtime.
			using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
			{
				return (T)ser.ReadObject(ms);
			}
		}


		/// <summary>
		/// Serializes an object to a JSON string.
		/// </summary>
		public static string Serialize(T obj)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				// The two true arguments leave the stream open and turn on indenting, using two
				// spaces per level.
				using (var writer = JsonReaderWriterFactory.CreateJsonWriter(ms, Encoding.UTF8, true, true, "  "))
				{
					new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
					{
						UseSimpleDictionaryFormat = true,
						DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ssZ")
					}).WriteObject(writer, obj);
					// Flush before reading the stream, or buffered output is missing from the
					// result.
					writer.Flush();
					// The serializer escapes '/' as "\/". This line undoes that, so "a/b" comes
					// out as written.
					return Encoding.UTF8.GetString(ms.ToArray()).Replace(@"\/", "/");
				}
			}
		}
	}
}
