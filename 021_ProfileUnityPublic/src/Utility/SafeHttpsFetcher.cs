/*
 * Downloads a size-limited payload over HTTPS and allows connections only to addresses resolved up
 * front. FetchAsync checks its arguments and resolves the host once through OutboundUrlValidator,
 * under a timeout linked to the caller's token. It then hands those addresses to a
 * SocketsHttpHandler whose ConnectCallback, CreateSafeConnect, dials nothing else. Redirects,
 * proxies and oversized bodies are refused. Failures after resolution surface as
 * InvalidOperationException, unless the caller cancelled.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ProfileUnity.Public.Utility
{
    // Bounded, HTTPS-only, redirect-free, SSRF-connect-pinned fetch of an external document (used
    // for IdP SAML metadata).
    public static class SafeHttpsFetcher
    {
        /// <summary>
        /// maxBytes is inclusive: a body of exactly maxBytes is returned, and one byte more is
        /// rejected. The timeout covers resolution, headers and body together, because all three
        /// share one token.
        /// </summary>
        public static async Task<byte[]> FetchAsync(Uri uri, int maxBytes, TimeSpan timeout, CancellationToken ct)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (maxBytes <= 0) throw new ArgumentException("maxBytes must be > 0", nameof(maxBytes));
            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Only https is supported.", nameof(uri));

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked source fires on either the caller's token or the timeout; the catch
                // blocks below tell the two apart by checking ct.
                cts.CancelAfter(timeout);

                // This call runs outside the try, so its exceptions, including a timeout
                // cancellation, reach the caller unwrapped.
                var pinned = await OutboundUrlValidator.ResolveAllowedAddressesAsync(uri.IdnHost, cts.Token);

                // With auto-redirect and the proxy turned off, the only connection made is the one
                // CreateSafeConnect opens at the URI's port. TLS on that stream still uses the
                // URI's host name.
                var handler = new SocketsHttpHandler
                {
                    AllowAutoRedirect = false,
                    UseProxy = false,
                    Proxy = null,
                    ConnectCallback = async (ctx, token) => await CreateSafeConnect(ctx, token, pinned, uri.Port)
                };

                using (HttpClient client = new HttpClient(handler))
                {
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Get, uri);
                        // ResponseHeadersRead returns as soon as the headers arrive, so the size
                        // checks below run before the body is buffered.
                        using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                        {
                            var statusCode = (int)response.StatusCode;
                            // Checked before IsSuccessStatusCode, so a 3xx response gets its own
                            // message instead of the generic one.
                            if (statusCode >= 300 && statusCode < 400)
                                throw new InvalidOperationException("Metadata URL redirected; redirects are not followed. Download the IdP metadata file and upload it instead.");

                            if (!response.IsSuccessStatusCode)
                                throw new InvalidOperationException("Metadata URL could not be retrieved.");

                            // A declared length over the limit fails early. The header may be
                            // missing or wrong, so the read loop enforces the limit again.
                            if (response.Content.Headers.ContentLength.HasValue)
                            {
                                long len = response.Content.Headers.ContentLength.Value;
                                if (len > maxBytes)
                                {
                                    // Integer division: a maxBytes of 1048576 reports 1024 KB, and
                                    // a limit below 1024 bytes reports 0 KB.
                                    int maxKb = maxBytes / 1024;
                                    throw new InvalidOperationException($"Metadata document exceeds the {maxKb} KB limit.");
                                }
                            }

                            using (var stream = await response.Content.ReadAsStreamAsync(cts.Token))
                            using (var ms = new MemoryStream())
                            {
                                var buffer = new byte[4096];
                                int read;
                                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
                                {
                                    ms.Write(buffer, 0, read);
                                    // Checked after each chunk is written, so the buffer can hold
                                    // up to 4096 bytes past maxBytes at the moment of rejection.
                                    if (ms.Length > maxBytes)
                                    {
                                        int maxKb = maxBytes / 1024;
                                        throw new InvalidOperationException($"Metadata document exceeds the {maxKb} KB limit.");
                                    }
                                }
                                return ms.ToArray();
                            }
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Passes the messages built above through unchanged; otherwise the
                        // catch-all below would wrap them in the generic message.
                        throw;
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // A cancellation while the caller's token is still live can only come from
                        // CancelAfter, so a timeout is reported as a plain retrieval failure.
                        throw new InvalidOperationException("Metadata URL could not be retrieved.");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation requested by the caller propagates as it is.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("Metadata URL could not be retrieved.", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Dials only allowedAddresses, never the host name in the request context, so no second
        /// DNS lookup can change the target.
        /// </summary>
        private static async ValueTask<Stream> CreateSafeConnect(SocketsHttpConnectionContext ctx, CancellationToken ct, IPAddress[] allowedAddresses, int port)
        {
            // The two-argument constructor creates a dual-mode socket where IPv6 is available, so
            // the list may mix IPv4 and IPv6. NoDelay turns off Nagle batching.
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(allowedAddresses, port, ct);
                // ownsSocket ties the socket's lifetime to the stream the handler disposes; on
                // failure, the catch disposes the socket here instead.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }
    }
}
