/*
 * Sets a response's reason phrase and returns the same response, so the call can be chained.
 */
using Nancy;

namespace ProfileUnity.Host.Web.Nancy
{
    public static class ResponseExtensions
    {
        public static Response WithReasonPhrase(this Response response, string reasonPhrase)
        {
            response.ReasonPhrase = reasonPhrase;
            return response;
        }
    }
}
