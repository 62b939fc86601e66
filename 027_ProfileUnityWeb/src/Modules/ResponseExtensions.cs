/*
 * Turns an existing Nancy response into a file download. The content type is looked up from the
 * file name, and an attachment Content-Disposition header carries that name.
 */
using System.Web;
using Nancy;
using Nancy.Helpers;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Modules
{
    public static class ResponseExtensions
    {
        public static Response AsDownload(this Response response, string filename)
        {
            var contentType = MimeUtility.GetMimeFromRegistry(filename);
            // When the registry lookup returns nothing, plain text is used as the content type.
            contentType = contentType.IsEmpty() ? "text/plain" : contentType;
            response.ContentType = contentType;
            response.Headers.Add("Content-Disposition", "attachment; filename=\"{0}\"".F(filename));
           
            return response;
        }
    }
}
