/*
 * Nancy 200 OK response whose body is written by copying a source stream into the output stream
 * when Nancy sends it, then running an optional callback. One constructor takes an open stream and
 * the other takes a factory that opens the stream at write time.
 */
using System;
using System.IO;
using Nancy;
using Nancy.Responses;

namespace ProfileUnity.Web.Modules
{
    public class StreamResponse : Response
    {
        public StreamResponse(Stream readStream, Action postStreamAction, string contentType)
        {
            // This constructor leaves the given stream open, so disposing it is up to the caller
            // or the callback.
            Contents = stream =>
            {
                try
                {
                    // A null stream gives an empty body, and an HttpListenerException during the
                    // copy is swallowed so the callback below still runs.
                    readStream?.CopyTo(stream);
                }
                catch (System.Net.HttpListenerException)
                {
                }

                postStreamAction?.Invoke();
            };

            ContentType = contentType;
            StatusCode = HttpStatusCode.OK;
        }

        public StreamResponse(Func<Stream> readStream, Action postStreamAction, string contentType)
        {
            Contents = stream =>
            {
                // The factory is called only when the body is written, and the using block
                // disposes the stream before the callback runs.
                using (var localStream = readStream.Invoke())
                {
                    try
                    {
                        localStream.CopyTo(stream);
                    }
                    catch (System.Net.HttpListenerException)
                    {
                    }
                }
                postStreamAction?.Invoke();
            };

            ContentType = contentType;
            StatusCode = HttpStatusCode.OK;
        }
    }
}
