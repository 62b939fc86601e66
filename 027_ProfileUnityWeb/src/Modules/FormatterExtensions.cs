/*
 * Nancy response-formatter shortcuts that wrap either an already-open stream or a stream factory
 * in a StreamResponse. Both take an optional callback that runs after copying, and default to a
 * binary content type.
 */
using System;
using System.IO;
using Nancy;
using Nancy.Responses;

namespace ProfileUnity.Web.Modules
{
    public static class FormatterExtensions
    {
        public static Response AsStream(this IResponseFormatter formatter, Stream readStream, Action postStreamAction = null, string contentType = "application/octet-stream")
        {
            return new StreamResponse(readStream, postStreamAction, contentType);
        }

        /// <summary>
        /// With the factory form, the stream opens only when Nancy writes the body, and
        /// StreamResponse disposes it afterwards.
        /// </summary>
        public static Response AsStream(this IResponseFormatter formatter, Func<Stream> readStream, Action postStreamAction = null, string contentType = "application/octet-stream")
        {
            return new StreamResponse(readStream, postStreamAction, contentType);
        }
    }
}
