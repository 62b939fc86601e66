/*
 * Exposes HTTP routes for stored cloud storage credentials: list, fetch, delete, save, export an
 * encrypted copy, and probe a storage path to check that a credential has the access it claims.
 * Each handler starts from a success message and swaps in an error message when an exception
 * reaches its outer catch, so most failures come back as a response body rather than an unhandled
 * exception. Credentials are always loaded through the credential manager with the current user's
 * id, then handed to the cloud manager for file writes, reads and deletes. The probe handlers
 * write a small text file, check the result, and delete it again in finally blocks guarded by a
 * createdFake flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using GARRETEC.Public.Extensions;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Exceptions;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    /// <summary>
    /// Authenticated API module whose handlers return WebMessage objects whose Tag carries the
    /// payload.
    /// </summary>
    public class CloudCredentialModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Loads, searches, updates and deletes credential entities; every call here passes
        /// CurrentUserId as the first argument.
        /// </summary>
        private readonly ICloudCredentialManager _cloudCredentialManager;
        /// <summary>
        /// Performs the file writes, reads, deletes, path parsing and endpoint lookups against the
        /// storage a credential points at.
        /// </summary>
        private readonly ICloudManager _cloudManager;
        private readonly ICloudManager _cloudFileSystem;

        /// <summary>
        /// Base services are forwarded unchanged along with the "cloud/credential" string; the two
        /// cloud dependencies are kept for the handlers.
        /// </summary>
        public CloudCredentialModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, ILicenseManager licenseManager, ICloudCredentialManager cloudCredentialManager, ICloudManager cloudManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "cloud/credential")

        {
            _cloudCredentialManager = cloudCredentialManager;
            _cloudManager = cloudManager;

            // Every route handler is wrapped in RerouteOrRun from the base class.
            Delete["{id}"] = o => RerouteOrRun(() => DeleteCredential(o));
            Get[""] = o => RerouteOrRun(GetCredentials);
            Get["{id}"] = o => RerouteOrRun(() => GetCredential(o));
            Get["{id}/copy"] = o => RerouteOrRun(() => GetCredentialCopy(o));

            // Probe routes take credential ids and the target path from the query string and
            // return success or the failure reason.
            Get["test/readonly"] = o => RerouteOrRun(GetTestReadOnly);
            Get["test/readwrite"] = o => RerouteOrRun(GetTestReadWrite);
            Get["test/noaccess"] = o => RerouteOrRun(GetTestNoAccess);
            // Unlike the GET probes, this tests a credential that has not been saved, built from
            // request values.
            Post["test/credentials"] = o => RerouteOrRun(PostTestCredentials);

            Post[""] = o => RerouteOrRun(PostCredentials);
            
        }

        private object DeleteCredential(dynamic o)
        {
            // The admin claim check sits outside the try, so its failure is not turned into an
            // error message by this handler.
            this.RequiresAnyClaim(new[] { "admin" });
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                string id = o.id;
                // The credential is looked up first so that Delete receives the stored entity's
                // Id; if the lookup throws, nothing is deleted and an error message is returned.
                var cloudCredential = _cloudCredentialManager.GetById(CurrentUserId, id);
                _cloudCredentialManager.Delete(CurrentUserId, cloudCredential.Id);
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }
            return jsonObject;
        }

        private object GetCredential(dynamic o)
        {
            WebMessage jsonObject = CreateSuccessMessage();

            try
            {
                string id = o.id;
                var cc = _cloudCredentialManager.GetById(CurrentUserId, id);
                // Only Id, Name, Type and Properties are copied into the returned proxy.
                jsonObject.Tag = cc.MapTo<CloudCredentialProxy>();
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }

        private object GetCredentialCopy(dynamic o)
        {
            WebMessage jsonObject = CreateSuccessMessage();

            try
            {
                string id = o.id;
                // Optional query value; when empty or absent it is simply not added below.
                string sasUri = this.Request.Query.sasUri;
                var cc = _cloudCredentialManager.GetById(CurrentUserId, id);
                var endpoint = _cloudManager.GetEndpoint(cc);

                // The entity's Properties are extended in memory only; nothing here saves the
                // changed credential.
                cc.Properties.Add("Endpoint", endpoint);

                if (sasUri.IsNotEmpty())
                    cc.Properties.Add("AzureSasUri", sasUri);

                // The extended properties are serialized to JSON and AES-encrypted, so the
                // response Tag holds ciphertext rather than the dictionary.
                var dict = cc.Properties.ToJson();
                jsonObject.Tag = dict.AesEncrypt();
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }

        private object GetCredentials()
        {
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                long total;
                QueryFilter qf = new QueryFilter { CurrentPage = Page, ItemsPerPage = Rows, SortBy = SortBy, SortOrder = SortOrder, SearchTerm = SearchTerm };
                // An empty SearchTerm lists everything with paging and sorting; otherwise the
                // filtered search is used, and either way total receives the full match count for
                // the grid.
                var allItems = (SearchTerm.IsEmpty() ? _cloudCredentialManager.GetAll(CurrentUserId, qf, out total) : _cloudCredentialManager.Search(CurrentUserId, qf, out total));
                // Only the requested page is mapped to proxies, while total lets the grid compute
                // page count, e.g. total 45 with Rows 20 gives three pages.
                jsonObject.Tag = this.WrapGridResults(allItems.Select(c => c.MapTo<CloudCredentialProxy>()).ToList(), Page, Rows, total);
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }
            return jsonObject;
        }

        private object GetTestNoAccess()
        {
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                string noAccessId = this.Request.Query.noAccessId;
                string readWriteId = this.Request.Query.readWriteId;
                string path = this.Request.Query.path;
                string sasUri = this.Request.Query.sasUri;
                var noAccessCredential = _cloudCredentialManager.GetById(CurrentUserId, noAccessId);
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId, readWriteId);

                // Fixed probe file name and body; the read checks below compare against this exact
                // content.
                string filenameFake = "hello.txt";
                string content = "Hello World";

                var createdFake = false;
                // This is not implemented for CloudCredentialType.Disk and is also not possible due to Disk hiding the root we are going to install in usually.

                switch (noAccessCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        // FirstOrDefault on a dictionary yields a default pair with a null Key
                        // when nothing matches, so a null Key means AccountType is absent and "1"
                        // is added as the default.
                        var accountType = noAccessCredential.Properties.FirstOrDefault(c => c.Key == "AccountType");
                        if (string.IsNullOrEmpty(accountType.Key))
                            noAccessCredential.Properties.Add("AccountType", "1");
                        break;
                    case CloudCredentialType.Azure:
                        // A SAS URI from the query string is attached to an Azure credential in
                        // memory so the probe uses it.
                        if (sasUri.IsNotEmpty())
                        {
                            noAccessCredential.Properties.Add("AzureSasUri", sasUri);
                        }
                        break;
                }
                
                try
                {
                    // This test is meant to ensure that you cannot write with a readonly credential
                    try
                    {
                        // A successful write with the no-access credential sets createdFake and
                        // then throws the read-only exception deliberately, which the next catch
                        // rethrows to fail the test.
                        _cloudManager.FileWriteAllText(noAccessCredential, path, filenameFake, content, true);
                        createdFake = true;
                        throw new CloudCredentialReadOnlyException("Provided credentials should not be allowed to write to the specified path.");
                    }
                    catch (CloudCredentialReadOnlyException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // This is what should happen
                        // no-op catch
                    }
                }
                finally
                {
                    // Removes the probe file only if the write actually succeeded, using the same
                    // credential that created it.
                    if (createdFake)
                    {
                        _cloudManager.FileDelete(noAccessCredential, path, filenameFake);
                    }
                }

                try
                {
                    // This test is meant to ensure that you cannot read what was written with write and not readonly
                    try
                    {
                        // The file is written with the read-write credential and read back with
                        // the no-access one; matching content means the no-access credential can
                        // read, which fails the test.
                        _cloudManager.FileWriteAllText(readWriteCredential, path, filenameFake, content, true);
                        createdFake = true;

                        var readValue = _cloudManager.FileReadAllTextWithFullUrl(noAccessCredential, path, filenameFake);
                        if (readValue == content)
                        {
                            throw new CloudCredentialException("Provided credentials should not be allowed to read from the specified path.");
                        }
                    }
                    catch (CloudCredentialException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // This is what should happen
                        // no-op catch
                    }
                }
                finally
                {
                    // createdFake can only be true here from the read-write write, since a
                    // successful first write already left the method, so cleanup uses the
                    // read-write credential.
                    if (createdFake)
                    {
                        _cloudManager.FileDelete(readWriteCredential, path, filenameFake);
                    }
                }
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }

        private object PostTestCredentials()
        {
            WebMessage jsonObject = CreateSuccessMessage();
            // A transient credential assembled from the request; it is never saved by this
            // handler.
            var credential = new CloudCredential();

            credential.Name = this.Request.Query.Name;
            // The query value is converted to int first because the dynamic value cannot be cast
            // to the enum directly, e.g. Type=1 becomes the enum member with value 1.
            credential.Type = (CloudCredentialType)(int)this.Request.Query.Type;

            credential.Properties = new Dictionary<string, string>();
            credential.Properties.Add("AccessKey", this.Request.Query.AccessKey);
            // Secret values are read from the form body, while the other settings come from the
            // query string.
            credential.Properties.Add("SecretKey", this.Request.Form.SecretKey);
            credential.Properties.Add("AccountType", this.Request.Query.AccountType);
            credential.Properties.Add("CustomEndpoint", this.Request.Query.CustomEndpoint);
            credential.Properties.Add("AccountName", this.Request.Query.AccountName);
            credential.Properties.Add("AccountKey", this.Request.Form.AccountKey);
            credential.Properties.Add("DomainType", this.Request.Query.DomainType);
            credential.Properties.Add("CredentialsJson", this.Request.Form.CredentialsJson);
            try
            {
                string path = this.Request.Query.path;

                // Yes parse it since T:\ will not comeback as T:\ needs to come back  as T:\$
                string scope, filePath, qualified;
                // Only the parsed filePath is used below, passed as an extra argument to the
                // write; the raw path is still used for the write and the delete.
                _cloudManager.Parse(path, out scope, out filePath, out qualified);

                string filenameFake = "hello.txt";
                string content = "Hello World";

                var createdFake = false;
                // This is not implemented for CloudCredentialType.Disk and is also not possible due to Disk hiding the root we are going to install in usually.

                switch (credential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        var accountType = credential.Properties.FirstOrDefault(c => c.Key == "AccountType");
                        // AccountType was already added above, so this default only applies if
                        // that entry's key is missing.
                        if (string.IsNullOrEmpty(accountType.Key))
                            credential.Properties.Add("AccountType", "1");
                        break;
                    case CloudCredentialType.Azure:
                        break;
                }

                try
                {
                    try
                    {
                        // Success here means the supplied credentials can write to the path.
                        _cloudManager.FileWriteAllText(credential, path, filenameFake, content, true, filePath);
                        createdFake = true;
                    }
                    catch (CloudCredentialReadOnlyException)
                    {
                        // A read-only failure is replaced with a new exception carrying a fixed
                        // message; any other failure is rethrown unchanged to the outer catch.
                        throw new CloudCredentialReadOnlyException("Provided credentials should not be allowed to write to the specified path.");
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
                finally
                {
                    if (createdFake)
                    {
                        // The probe file is deleted with the same raw path it was written to, and
                        // only when the write succeeded.
                        _cloudManager.FileDelete(credential, path, filenameFake);
                    }
                }
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }

        private object GetTestReadOnly()
        {
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                string readOnlyId = this.Request.Query.readOnlyId;
                string readWriteId = this.Request.Query.readWriteId;
                string path = this.Request.Query.path;
                string sasUri = this.Request.Query.sasUri;
                var readOnlyCredential = _cloudCredentialManager.GetById(CurrentUserId, readOnlyId);
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId, readWriteId);
                string filenameFake = "hello.txt";
                string content = "Hello World";

                var createdFake = false;
                // This is not implemented for CloudCredentialType.Disk and is also not possible due to Disk hiding the root we are going to install in usually.

                switch (readOnlyCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        var accountType = readOnlyCredential.Properties.FirstOrDefault(c => c.Key == "AccountType");
                        if (string.IsNullOrEmpty(accountType.Key))
                            readOnlyCredential.Properties.Add("AccountType", "1");
                        break;
                    case CloudCredentialType.Azure:
                        if (sasUri.IsNotEmpty())
                        {
                            readOnlyCredential.Properties.Add("AzureSasUri", sasUri);
                        }
                        break;
                }

                try
                {
                    try
                    {
                        // For a read-only credential a successful write is itself a failure, so
                        // createdFake is set and the read-only exception is thrown on purpose and
                        // rethrown below.
                        _cloudManager.FileWriteAllText(readOnlyCredential, path, filenameFake, content, true);
                        createdFake = true;
                        throw new CloudCredentialReadOnlyException("Readonly credentials should not be allowed to write");
                    }
                    catch (CloudCredentialReadOnlyException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // This is what should happen
                        // no-op catch
                    }
                }
                finally
                {
                    // Cleans up a file the read-only credential should not have been able to
                    // create.
                    if (createdFake)
                    {
                        _cloudManager.FileDelete(readOnlyCredential, path, filenameFake);
                    }
                }


                try
                {
                    // This block has no catch, so a failed write with the read-write credential or
                    // a failed read with the read-only one ends the test with an error message.
                    _cloudManager.FileWriteAllText(readWriteCredential, path, filenameFake, content, true);
                    createdFake = true;

                    var readValue = _cloudManager.FileReadAllTextWithFilename(readOnlyCredential, path, filenameFake);
                    // Content read back through the read-only credential must equal what was
                    // written, e.g. anything other than "Hello World" fails the check.
                    if (readValue != content)
                    {
                        throw new CloudCredentialException("Failed to read back written credentials.");
                    }
                }
                finally
                {
                    if (createdFake)
                    {
                        // Runs whether or not the read-back passed, as long as the read-write
                        // write succeeded.
                        _cloudManager.FileDelete(readWriteCredential, path, filenameFake);
                    }
                }
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }

        private object GetTestReadWrite()
        {
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                string readWriteId = this.Request.Query.readWriteId;
                string path = this.Request.Query.path;
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId, readWriteId);

                string filenameFake = "hello.txt";
                string content = "Hello World";

                // Only S3 credentials get an adjustment, an AccountType of "1" when none is set;
                // Azure needs none here.
                switch (readWriteCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        var accountType = readWriteCredential.Properties.FirstOrDefault(c => c.Key == "AccountType");
                        if (string.IsNullOrEmpty(accountType.Key))
                            readWriteCredential.Properties.Add("AccountType", "1");
                        break;
                    case CloudCredentialType.Azure:
                        break;
                }

                // This is not implemented for CloudCredentialType.Disk and is also not possible due to Disk hiding the root we are going to install in usually.
                _cloudManager.FileWriteAllText(readWriteCredential, path, filenameFake, content, true);
                // Reached only if the write succeeded; a throw from either call becomes the error
                // message.
                _cloudManager.FileDelete(readWriteCredential, path, filenameFake);
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }

            return jsonObject;
        }
        
        private object PostCredentials()
        {
            // As with delete, a missing admin claim is not caught by this handler's try.
            this.RequiresAnyClaim(new[] { "admin" });
            WebMessage jsonObject = CreateSuccessMessage();
            try
            {
                // The request body is bound to a credential entity and passed to Update, and the
                // entity it returns is placed in Tag as is, not mapped to the proxy.
                CloudCredential cc = this.Bind<CloudCredential>();

                cc = _cloudCredentialManager.Update(CurrentUserId, cc);
                jsonObject.Tag = cc;
            }
            catch (EntityValidationException ex)
            {
                jsonObject = CreateInvalidFormMessage(ex.Message);
                jsonObject.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                jsonObject = CreateErrorMessage(ex);
            }
            return jsonObject;
        }

        /// <summary>
        /// Read shape for credentials returned by the list and single-item routes.
        /// </summary>
        private class CloudCredentialProxy
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public CloudCredentialType Type { get; set; }
            public Dictionary<string, string> Properties { get; set; }
        }
    }
}
