/*
 * Builds MongoDB connection strings from parameter objects, parses them back into parameters, and
 * tests that one can connect. The UseSsl flag forces TLS on in every string it builds or parses.
 * VerifyConnectionString connects with TLS 1.2 and previously supplied client certificates, waits
 * briefly for a replica set, then lists the admin database's collections, wrapping any failure in
 * DatabaseVerificationFailedException. GetCertificates reads certificate arrays from a named store
 * for that check.
 */
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ProfileUnity.Mongo.Db
{
    public class MongoConnectionStringBuilder : IMongoConnectionStringBuilder
    {
        public bool UseSsl { get; set; }

        /// <summary>
        /// Set only by the two-argument VerifyConnectionString and kept for later one-argument
        /// calls, which need it whenever the string enables TLS.
        /// </summary>
        private X509Certificate[] ClientCertificates { get; set; }

        /// <summary>
        /// Returns the string as rendered by MongoUrl, with TLS forced on when UseSsl is set; an
        /// empty input comes back unchanged.
        /// </summary>
        public string SafeConnectionString(string connectionString)
        {
            if (connectionString.IsEmpty()) { return connectionString; }
            MongoUrlBuilder builder = new MongoUrlBuilder(connectionString);
            if (UseSsl) { builder.UseTls = true; }
            return builder.ToMongoUrl().ToString();
        }

        public void VerifyConnectionString(string connectionString, X509Certificate[] clientCertificates)
        {
            ClientCertificates = clientCertificates;
            VerifyConnectionString(connectionString);
        }

        public void VerifyConnectionString(string connectionString)
        {
            try
            {
                MongoUrlBuilder builder = new MongoUrlBuilder(connectionString);
                MongoClientSettings settings = MongoClientSettings.FromUrl(builder.ToMongoUrl());

                // TLS options are replaced wholesale: revocation checks are off, only TLS 1.2 is
                // allowed, and at least one client certificate must be present or verification
                // fails.
                if (settings.UseTls)
                {
                    settings.SslSettings = new SslSettings();
                    settings.SslSettings.CheckCertificateRevocation = false;    // https://jira.mongodb.org/browse/CSHARP-2860
                    settings.SslSettings.EnabledSslProtocols = SslProtocols.Tls12;

                    if (ClientCertificates == null || !ClientCertificates.Any())
                    {
                        throw new Exception("No 'Mongo' certs populated in ClientCertificates");
                    }

                    settings.SslSettings.ClientCertificates = ClientCertificates;

                    // Picks the first certificate whose subject contains the target host, compared
                    // case-insensitively: host "mongo1" matches subject "CN=Mongo1"; with no match
                    // it returns null.
                    settings.SslSettings.ClientCertificateSelectionCallback = (sender, host, certificates, certificate, issuers) =>
                    {
                        if (settings.SslSettings.ClientCertificates == null || !settings.SslSettings.ClientCertificates.Any())
                        {
                            return null;
                        }

                        X509Certificate clientCert = settings.SslSettings.ClientCertificates.ToList().Find(c => c.Subject.ToLower().Contains(host.ToLower()));
                        if (clientCert == null)
                        {
                            return null;
                        }

                        return clientCert;
                    };
                }

                using (MongoClient client = new MongoClient(settings))
                {
                    if (settings.ReplicaSetName != null)
                    {
                        WaitForReplicaSetTopology(client, settings.ReplicaSetName);
                    }

                    IMongoDatabase database = client.GetDatabase("admin");
                    // Blocks on ListCollectionsAsync so a connection or authentication failure is
                    // raised here and handled by the catch below.
                    database.ListCollectionsAsync().Result.ToListAsync();
                }
            }
            catch (Exception ex)
            {
                // Only the text from InnerMostMessage is passed on; the caught exception object
                // itself is not attached.
                throw new DatabaseVerificationFailedException(ex.InnerMostMessage());
            }
        }

        /// <summary>
        /// Polls the cluster description up to five times, one second apart (at most four seconds
        /// of sleep), returning once it is a replica set with a connected server; otherwise it just
        /// returns and the caller goes on.
        /// </summary>
        private void WaitForReplicaSetTopology(MongoClient client, string replicaSetName)
        {
            int retries = 5;
            while (retries > 0)
            {
                var description = client.Cluster.Description;
                if (description.Type == ClusterType.ReplicaSet)
                {
                    if (description.Servers.Any(s => s.State == MongoDB.Driver.Core.Servers.ServerState.Connected))
                        return;
                }
                retries--;
                if (retries > 0)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Both names parse case-insensitively as enum members, e.g. "my" and "currentuser" give
        /// StoreName.My and StoreLocation.CurrentUser; an unknown name throws.
        /// </summary>
        public X509Certificate2[] GetCertificates(string location, string name)
        {
            StoreName storeName;
            if (!Enum.TryParse(name, true, out storeName))
            {
                throw new Exception("Store name not found by: " + name);
            }

            StoreLocation storeLocation;
            if (!Enum.TryParse(location, true, out storeLocation))
            {
                throw new Exception("Store location not found by: " + location);
            }

            X509Store store = new X509Store(storeName, storeLocation);
            return GetAllCertificates(store).Values.ToArray();
        }

        /// <summary>
        /// Keys certificates by lower-case thumbprint, so a duplicate keeps the first one seen; any
        /// error opening or reading the store is swallowed and whatever was collected is returned,
        /// possibly nothing.
        /// </summary>
        private IDictionary<string, X509Certificate2> GetAllCertificates(X509Store store)
        {
            Dictionary<string, X509Certificate2> results = new Dictionary<string, X509Certificate2>();

            try
            {
                store.Open(OpenFlags.ReadOnly);
                X509Certificate2Collection storeCollection = store.Certificates;

                foreach (X509Certificate2 cert in storeCollection)
                {
                    string id = cert.GetCertHashString();

                    if (id == null)
                    {
                        continue;
                    }

                    id = id.ToLower();
                    if (!results.ContainsKey(id))
                    {
                        results.Add(id, cert);
                    }
                }
            }
            catch (Exception)
            {
            }

            return results;
        }

        public string BuildConnectionString(IMongoConnectionStringParams parameters)
        {
            MongoUrlBuilder builder = new MongoUrlBuilder()
            {
                ReplicaSetName = parameters.ReplicaSetName,
                Username = parameters.Username,
                Password = parameters.Password,
                DatabaseName = parameters.DatabaseName,
                AuthenticationSource = parameters.AuthenticationSource,
                UseTls = parameters.UseSsl
            };

            // UseSsl on this builder overrides a parameter UseSsl of false.
            if (UseSsl) { builder.UseTls = true; }

            // With no servers none are set from the parameters; one server sets Server, more set
            // Servers, each parsed from "host:port" text.
            if (parameters.Servers == null)
            {
                return builder.ToMongoUrl().ToString();
            }
            else if (parameters.Servers.Length == 1)
            {
                builder.Server = MongoServerAddress.Parse(parameters.Servers[0]);
            }
            else
            {
                var servers = parameters.Servers.ConvertAll(x => MongoServerAddress.Parse(x));
                builder.Servers = servers;
            }

            return builder.ToMongoUrl().ToString();
        }

        /// <summary>
        /// Reverses BuildConnectionString, copying parsed parts into a new params object with
        /// servers rendered as text; an empty string gives an object with every field at its
        /// default.
        /// </summary>
        public IMongoConnectionStringParams GetConnectionStringParams(string connectionString)
        {
            MongoConnectionStringParams connectionStringParams = new MongoConnectionStringParams();

            if (connectionString.IsEmpty()) { return connectionStringParams; }
            MongoUrlBuilder builder = new MongoUrlBuilder(connectionString);
            if (UseSsl) { builder.UseTls = true; }

            connectionStringParams.ReplicaSetName = builder.ReplicaSetName;
            connectionStringParams.Username = builder.Username;
            connectionStringParams.Password = builder.Password;
            connectionStringParams.DatabaseName = builder.DatabaseName;
            connectionStringParams.AuthenticationSource = builder.AuthenticationSource;
            connectionStringParams.Servers = builder.Servers.ConvertAll(x => x.ToString()).ToArray();
            connectionStringParams.UseSsl = builder.UseTls;

            return connectionStringParams;
        }
    }
}
