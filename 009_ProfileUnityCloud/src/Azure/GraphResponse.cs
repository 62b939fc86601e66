/*
 * Shape of a Graph list response: one page's items and the next-page link.
 */
using System.Text.Json.Serialization;

namespace ProfileUnity.Cloud.Azure
{
  public class GraphResponse<T>
  {
    [JsonPropertyName("value")]
    public List<T> Value { get; set; }

    [JsonPropertyName("@odata.nextLink")]
    public string NextLink { get; set; }
  }
}
