/*
 * Exercises CloudManager over a CloudFileSystem built from S3, Azure, Google and Windows storages.
 * One test writes a file in a local temp folder, reads it back, is refused an overwrite, and
 * deletes it. The other test gives an S3 credential a custom endpoint served by a one-shot
 * HttpListener on a free port. It then checks the method, path, signing key and body of the PUT
 * that arrives. Logging is silenced by TestLog and by a NoLog proxy.
 */
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using BrisaTec.ProfileUnity.Client.Common.Credential.AmazonS3;
using BrisaTec.Sys.Io.Cloud;
using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Cloud;
using BrisaTec.Sys.Io.Cloud.Google;
using BrisaTec.Sys.Io.Cloud.Win;
using Amazon.S3;
using ProfileUnity.Cloud;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Tests.Cloud
{
    public class CloudManagerTests
    {
        /// <summary>The cloud file system with its storages, as the host binds them.</summary>
        private static CloudManager NewCloudManager()
        {
            var log = new TestLog();
            var cloudFileSystem = new CloudFileSystem(
                new S3FileSystem((IAmazonS3)new AmazonS3ClientProvider().Create(null), log),
                new AzureFileSystem(log),
                new GoogleFileSystem(log),
                new WinFileSystem(new WinFile(), new WinDirectory(), new WinPath()),
                log);
            // DispatchProxy.Create returns an ILogManager whose every call is routed to
            // NoLog.Invoke.
            return new CloudManager(cloudFileSystem, DispatchProxy.Create<ILogManager, NoLog>());
        }

        [Fact]
        public void A_file_written_to_a_local_folder_reads_back()
        {
            var folder = Directory.CreateTempSubdirectory("h009-cloud-").FullName;
            try
            {
                var cloudManager = NewCloudManager();

                // The last argument allows overwriting. The later call passes false on the
                // now-existing file and must throw IOException.
                cloudManager.FileWriteAllText(null, folder, "hello.txt", "Hello World", true);

                Assert.False(cloudManager.PathIsCloud(folder));
                Assert.Equal("Hello World", cloudManager.FileReadAllTextWithFilename(null, folder, "hello.txt", ""));
                Assert.Throws<IOException>(() => cloudManager.FileWriteAllText(null, folder, "hello.txt", "again", false));
                cloudManager.FileDelete(null, folder, "hello.txt");
                Assert.False(File.Exists(Path.Combine(folder, "hello.txt")));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void A_file_written_to_s3_storage_goes_to_its_bucket_and_key_signed_with_the_credential()
        {
            var port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Serves exactly one request: it records the method, path, Authorization header and
            // body, answers with an ETag, and closes.
            var received = Task.Run(() =>
            {
                var context = listener.GetContext();
                var request = (context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.Headers["ETag"] = "\"h009\"";
                context.Response.Close();
                return request;
            });
            var credential = new CloudCredential
            {
                Name = "h009 storage",
                Type = CloudCredentialType.AmazonS3,
                Properties = new Dictionary<string, string>
                {
                    { "AccessKey", "AKIDH009" }, { "SecretKey", "h009-secret" },
                    { "AccountType", ((int)S3StoragePartitionType.CustomStorage).ToString() }, { "CustomEndpoint", $"http://127.0.0.1:{port}" }
                }
            };

            NewCloudManager().FileWriteAllText(credential, "s3://h009-bucket/deploy", "hello.txt", "Hello World", true);

            // The 30-second limit makes a request that never arrives fail the test instead of
            // hanging it.
            Assert.True(received.Wait(TimeSpan.FromSeconds(30)));
            var (method, path, authorization, body) = received.Result;
            Assert.Equal("PUT", method);
            Assert.Equal("/h009-bucket/deploy/hello.txt", path);
            // A signed S3 request names its access key in the Credential= part of Authorization,
            // so this shows the credential's key did the signing.
            Assert.Contains("Credential=AKIDH009/", authorization);
            Assert.Contains("Hello World", body);
        }

        /// <summary>
        /// Binds to port 0 to get a free loopback port, then releases it for the HttpListener.
        /// </summary>
        private static int FreePort()
        {
            var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private class TestLog : ILog
        {
            public TextWriter DebugWriter => TextWriter.Null;
            public TextWriter ErrorWriter => TextWriter.Null;
            public void Debug(object obj) { }
            public void Error(object obj) { }
        }

        /// <summary>A log manager that drops every entry.</summary>
        public class NoLog : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Value-typed results get their default, for example false or 0; reference results
                // get null. typeof(void) is excluded because System.Void counts as a value type.
                return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
            }
        }
    }
}
