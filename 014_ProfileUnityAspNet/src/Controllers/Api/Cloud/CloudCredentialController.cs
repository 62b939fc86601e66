/*
 * Serves admin operations and connectivity tests for cloud storage credentials. Every action
 * starts with a success WebMessage from the ApiControllerBase helpers, and an exception caught in
 * the outer try replaces it with an error message, so most failures reach the client as a message
 * rather than an HTTP error. Stored credentials are loaded through ICloudCredentialManager, scoped
 * by CurrentUserId, and ICloudManager performs the actual writes, reads and deletes. The test
 * actions write a fixed "hello.txt" containing "Hello World" to the given path, check which
 * operations succeed or fail as the credential's role demands, and delete the file only when a
 * write went through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRETEC.Public.Extensions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Controllers.Api.Cloud
{
    [Route("api/cloud/credential")]
    [ApiController]
    public class CloudCredentialController : ApiControllerBase
    {
        private readonly ICloudCredentialManager _cloudCredentialManager;
        private readonly ICloudManager _cloudManager;

        public CloudCredentialController(ICloudCredentialManager cloudCredentialManager, ICloudManager cloudManager, ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _cloudCredentialManager = cloudCredentialManager;
            _cloudManager = cloudManager;
        }

        /// <summary>
        /// Delete an existing credential
        /// </summary>
        [HttpDelete("{id}")]
        public WebMessage DeleteCredential([FromRoute] string id)
        {
            // The claim check runs before the try, so its failure propagates out of the action
            // instead of becoming an error message. The credential is looked up first, and its
            // stored Id, not the route value, is passed to Delete.
            RequiresClaims("admin");

            var message = CreateSuccessMessage();
            try
            {
                var cloudCredential = _cloudCredentialManager.GetById(CurrentUserId(), id);
                _cloudCredentialManager.Delete(CurrentUserId(), cloudCredential.Id);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Get a cloud credential by id
        /// </summary>
        [HttpGet("{id}")]
        public WebMessage GetCredential([FromRoute] string id)
        {
            var message = CreateSuccessMessage();
            try
            {
                // Here the admin check is inside the try, so a denial comes back as an error
                // WebMessage.
                RequiresAdmin();
                // The entity is mapped to the private CloudCredentialProxy, which carries only Id,
                // Name, Type and Properties.
                message.Tag = _cloudCredentialManager.GetById(CurrentUserId(), id).MapTo<CloudCredentialProxy>();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        [HttpGet("{id}/copy")]
        public WebMessage GetCredentialCopy([FromRoute] string id, [FromQuery] string? sasUri)
        {
            var message = CreateSuccessMessage();
            try
            {
                RequiresAdmin();
                // The loaded credential's Properties are changed only in memory; this action never
                // passes the credential back to the manager to be saved.
                var cloudCredential = _cloudCredentialManager.GetById(CurrentUserId(), id);
                var endpoint = _cloudManager.GetEndpoint(cloudCredential);
                // The endpoint from the cloud manager, plus AzureSasUri when one was supplied, is
                // added to the properties before the whole dictionary is serialised to JSON.
                cloudCredential.Properties.Add("Endpoint", endpoint);
                if (sasUri.IsNotEmpty())
                {
                    cloudCredential.Properties.Add("AzureSasUri", sasUri);
                }
                var json = cloudCredential.Properties.ToJson();
                // The client receives the AesEncrypt result of that JSON string, not the plain
                // properties.
                message.Tag = json.AesEncrypt();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Get a collection of credentials in ILW Grid format using filter criteria
        /// </summary>
        [HttpGet("")]
        public WebMessage GetCredentials([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                long count;
                // A missing rows or page value becomes 0 through GetValueOrDefault, while
                // WrapGridResults still receives the raw nullable values.
                var filter = new QueryFilter
                {
                    CurrentPage = page.GetValueOrDefault(),
                    ItemsPerPage = rows.GetValueOrDefault(),
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                // An empty search term lists everything through GetAll; otherwise Search filters.
                // Either way the total comes back in count for the grid wrapper.
                IList<CloudCredential> cloudCredentialList = filter.SearchTerm.IsEmpty()
                    ? _cloudCredentialManager.GetAll(CurrentUserId(), filter, out count)
                    : _cloudCredentialManager.Search(CurrentUserId(), filter, out count);

                // Each entity is reduced to CloudCredentialListProxy, so list results never
                // include Properties.
                message.Tag = WrapGridResults(cloudCredentialList.Select(CloudCredentialListProxy.From).ToList(), rows, page, count);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Checks that the noAccessId credential can neither write to nor read from path. The
        /// request succeeds only when both probes fail; a CloudCredentialReadOnlyException or
        /// CloudCredentialException reaches the outer catch and becomes an error message.
        /// </summary>
        [HttpGet("test/noaccess")]
        public WebMessage GetTestNoAccess([FromQuery] string noAccessId, [FromQuery] string readWriteId, [FromQuery] string path, [FromQuery] string? sasUri)
        {
            var message = CreateSuccessMessage();

            try
            {
                RequiresAdmin();
                var noAccessCredential = _cloudCredentialManager.GetById(CurrentUserId(), noAccessId);
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId(), readWriteId);
                string fileName = "hello.txt";
                string testValue = "Hello World";

                switch (noAccessCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        // S3 uses AWS profile detection, but FileReadAllTextWithFullUrl uses S3ClientCredential for this test context
                        // AccountType=1 forces FileReadAllTextWithFullUrl to go through S3ClientCredential path
                        var accountType = noAccessCredential.Properties.FirstOrDefault(kvp => kvp.Key == "AccountType");
                        // The lookup matches on the key alone. When the key is absent,
                        // FirstOrDefault returns a default pair whose Key is null, so
                        // IsNullOrEmpty is true and AccountType "1" is added.
                        if (string.IsNullOrEmpty(accountType.Key))
                        {
                            noAccessCredential.Properties.Add("AccountType", "1");
                        }
                        break;
                    case CloudCredentialType.AzureBlobContainer:
                        // For Azure blob credentials, we want to simulate a scenario where there is a valid SasUri
                        // That SasUri has write permission, but no read permission
                        if (sasUri.IsNotEmpty())
                        {
                            // The supplied SAS URI is attached only to the in-memory credential,
                            // giving the write probe that URI to use.
                            noAccessCredential.Properties.Add("AzureSasUri", sasUri);
                        }
                        break;
                }
                
                var exceptionWasThrown = false;
                try
                {
                    // If this write returns, the flag is set and the read-only exception is
                    // thrown. The first catch rethrows it, while any other exception from the
                    // write is swallowed as the expected denial.
                    _cloudManager.FileWriteAllText(noAccessCredential, path, fileName, testValue, true);
                    exceptionWasThrown = true;
                    throw new CloudCredentialReadOnlyException("Provided credentials should not be allowed to write to the specified path.");
                }
                catch (CloudCredentialReadOnlyException)
                {
                    throw;
                }
                catch
                {
                    // Intentional: Expected failure when credential has no write permission.
                }
                finally
                {
                    // The flag is set only after a successful write, so the file is deleted only
                    // when the no-access credential actually created it.
                    if(exceptionWasThrown)
                    {
                        _cloudManager.FileDelete(noAccessCredential, path, fileName);
                    }
                }

                // This block is reached only when the write above failed, so the flag is still
                // false on entry.
                try
                {
                    // The read-write credential writes the file so there is something to read. If
                    // the no-access credential reads back the same text, CloudCredentialException
                    // is thrown and rethrown below; any other exception, such as a denied read, is
                    // swallowed.
                    _cloudManager.FileWriteAllText(readWriteCredential, path, fileName, testValue, true);
                    exceptionWasThrown = true;
                    var readValue = _cloudManager.FileReadAllTextWithFullUrl(noAccessCredential, path, fileName);
                    if (readValue == testValue)
                    {
                        throw new CloudCredentialException("Provided credentials should not be allowed to read from the specified path.");
                    }
                }
                catch(CloudCredentialException)
                {
                    throw;
                }
                catch
                {
                    // Intentional: Expected failure when credential has no read permission.
                }
                finally
                {
                    if (exceptionWasThrown)
                    {
                        // Cleanup uses the read-write credential, which is the one that wrote the
                        // file.
                        _cloudManager.FileDelete(readWriteCredential, path, fileName);
                    }
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Create a new cloud credential for unsaved test
        /// </summary>
        [HttpPost("test/credentials")]
        public WebMessage PostTestCredentials([FromQuery] string name, [FromQuery] string path, [FromQuery] int? type, [FromQuery] string accessKey, [FromForm] string secretKey, [FromQuery] string? accountType, [FromQuery] string? customEndpoint, [FromQuery] string? accountName, [FromForm] string? accountKey, [FromQuery] string? domainType, [FromForm] string? credentialsJson)
        {
            var message = CreateSuccessMessage();
            // The credential is built from the query and form values before the try, so a null
            // type makes type.Value throw outside the error-message handling.
            var testCredential = new CloudCredential
            {
                Name = name,
                Type = (CloudCredentialType)type.Value,
                Properties = new Dictionary<string, string>
                    {
                        { "AccessKey", accessKey },
                        { "SecretKey", secretKey },
                        { "AccountType", accountType },
                        { "CustomEndpoint", customEndpoint },
                        { "AccountName", accountName },
                        { "AccountKey", accountKey },
                        { "DomainType", domainType },
                        { "CredentialsJson", credentialsJson }
                    }
            };

            try
            {
                RequiresAdmin();

                // Only the endpoint parsed from path is kept, and it is passed to FileWriteAllText
                // so the write targets that endpoint.
                _cloudManager.Parse(path, out _, out var endpoint, out _);
                var fileName = "hello.txt";
                var testValue = "Hello World";
                var exceptionWasThrown = false;

                switch (testCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        // AccountType was added so credentials can be properly tested before they are created
                        var accountTypeProperty = testCredential.Properties.FirstOrDefault(kvp => kvp.Key == "AccountType");
                        if (string.IsNullOrEmpty(accountTypeProperty.Key))
                        {
                            testCredential.Properties.Add("AccountType", "1");
                        }
                        break;
                }

                try{
                    // Only a write is tested for an unsaved credential. On success the flag is set
                    // and finally deletes the file again.
                    _cloudManager.FileWriteAllText(testCredential, path, fileName, testValue, true, endpoint);
                    exceptionWasThrown = true;
                }
                catch (CloudCredentialReadOnlyException)
                {
                    // A read-only exception from the write is replaced by a new one with this
                    // fixed message. Any other exception is rethrown as is, and the outer catch
                    // turns both into an error message.
                    throw new CloudCredentialReadOnlyException("Provided credentials should not be allowed to write to the specified path.");
                }
                catch(Exception)
                {
                    // In this case we do not need to delete the file since it was not written
                    throw;
                }
                finally
                {
                    if(exceptionWasThrown)
                    {
                        _cloudManager.FileDelete(testCredential, path, fileName);
                    }
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Checks that readOnlyId cannot write but can read a file written by readWriteId.
        /// AccountType and the SAS URI are filled in the same way as in the no-access test.
        /// </summary>
        [HttpGet("test/readonly")]
        public WebMessage GetTestReadOnly([FromQuery] string readOnlyId, [FromQuery] string readWriteId, [FromQuery] string path, [FromQuery] string? sasUri)
        {
            var message = CreateSuccessMessage();

            try
            {
                RequiresAdmin();
                var readOnlyCredential = _cloudCredentialManager.GetById(CurrentUserId(), readOnlyId);
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId(), readWriteId);
                string fileName = "hello.txt";
                string testValue = "Hello World";
                bool exceptionWasThrown = false;
                switch (readOnlyCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        var accountTypeProperty = readOnlyCredential.Properties.FirstOrDefault(kvp => kvp.Key == "AccountType");
                        if (string.IsNullOrEmpty(accountTypeProperty.Key))
                        {
                            readOnlyCredential.Properties.Add("AccountType", "1");
                        }
                        break;
                    case CloudCredentialType.AzureBlobContainer:
                        if (sasUri.IsNotEmpty())
                        {
                            readOnlyCredential.Properties.Add("AzureSasUri", sasUri);
                        }
                        break;
                }
                
                try
                {
                    // A successful write here means the test fails: the flag is set, finally
                    // removes the file, and the read-only exception reaches the outer catch.
                    _cloudManager.FileWriteAllText(readOnlyCredential, path, fileName, testValue, true);
                    exceptionWasThrown = true;
                    throw new CloudCredentialReadOnlyException("Readonly credentials should not be allowed to write");
                }
                catch (CloudCredentialReadOnlyException)
                {
                    throw;
                }
                catch
                {
                    // Intentional: Expected failure when credential has no write permission.
                }
                finally
                {
                    if(exceptionWasThrown)
                    {
                        _cloudManager.FileDelete(readOnlyCredential, path, fileName);
                    }
                }

                try
                {
                    // Unlike the no-access test, this block has no catch. Any write or read
                    // failure, or text read back through FileReadAllTextWithFilename that differs
                    // from what was written, ends as an error message.
                    _cloudManager.FileWriteAllText(readWriteCredential, path, fileName, testValue, true);
                    exceptionWasThrown = true;
                    var readValue = _cloudManager.FileReadAllTextWithFilename(readOnlyCredential, path, fileName);
                    if (readValue != testValue)
                    {
                        throw new CloudCredentialException("Failed to read back written credentials.");
                    }
                }
                finally
                {
                    if (exceptionWasThrown)
                    {
                        // The flag is still false on entry, because a successful first write would
                        // have left the action. Cleanup therefore runs only when the read-write
                        // credential's write succeeded.
                        _cloudManager.FileDelete(readWriteCredential, path, fileName);
                    }
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Test a Credential to determine if it has Read/Write access
        /// </summary>
        [HttpGet("test/readwrite")]
        public WebMessage GetTestReadWrite([FromQuery] string readWriteId, [FromQuery] string path)
        {
            var message = CreateSuccessMessage();

            try
            {
                RequiresAdmin();
                // Tests a single credential with a write followed by a delete and no read. An
                // exception from either call becomes an error message.
                var readWriteCredential = _cloudCredentialManager.GetById(CurrentUserId(), readWriteId);
                var fileName = "hello.txt";
                var testValue = "Hello World";

                switch (readWriteCredential.Type)
                {
                    case CloudCredentialType.AmazonS3:
                        // S3 uses AWS profile detection, but FileReadAllTextWithFullUrl uses S3ClientCredential
                        // This test doesn't actually use the credential account type, but we need to add it to
                        // prevent the FileReadAllTextWithFullUrl from blowing up.
                        var accountTypeProperty = readWriteCredential.Properties.FirstOrDefault(kvp => kvp.Key == "AccountType");
                        // AccountType is defaulted to "1" when the key is absent, the same way as
                        // in the other tests.
                        if (string.IsNullOrEmpty(accountTypeProperty.Key))
                        {
                            readWriteCredential.Properties.Add("AccountType", "1");
                        }
                        break;
                    case CloudCredentialType.AzureBlobContainer:
                        break;
                }
                _cloudManager.FileWriteAllText(readWriteCredential, path, fileName, testValue, true);
                _cloudManager.FileDelete(readWriteCredential, path, fileName);
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// Update an existing credential
        /// </summary>
        [HttpPost("")]
        public WebMessage PostCredentials([FromBody] CloudCredential cloudCredential)
        {
            // As in DeleteCredential, the claim check sits outside the try, so a denial is not
            // turned into an error message.
            RequiresClaims("admin");

            var message = CreateSuccessMessage();
            try
            {
                cloudCredential = _cloudCredentialManager.Update(CurrentUserId(), cloudCredential);
                // The Tag carries the entity returned by Update, not the posted body.
                message.Tag = cloudCredential;
            }
            catch (EntityValidationException e)
            {
                // A validation failure becomes an invalid-form message whose Tag holds the
                // individual validation exceptions.
                message = CreateInvalidFormMessage(e.Message);
                message.Tag = e.Exceptions;
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }

            return message;
        }

        /// <summary>
        /// The shape GetCredential returns through MapTo.
        /// </summary>
        private class CloudCredentialProxy
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public CloudCredentialType Type { get; set; }
            public Dictionary<string, string> Properties { get; set; }
        }

        /// <summary>
        /// One grid row per credential. For example, an AmazonS3 credential with AccessKey "" and
        /// SecretKey "" gives IsS3IamRole true. If either key is missing or has a value, it gives
        /// false, and any non-S3 type always gives false.
        /// </summary>
        internal class CloudCredentialListProxy
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public CloudCredentialType Type { get; set; }
            public bool IsS3IamRole { get; set; }

            public static CloudCredentialListProxy From(CloudCredential credential) => new CloudCredentialListProxy
            {
                Id = credential.Id,
                Name = credential.Name,
                Type = credential.Type,
                IsS3IamRole = credential.Type == CloudCredentialType.AmazonS3
                    && HasEmptyProperty(credential, "AccessKey")
                    && HasEmptyProperty(credential, "SecretKey")
            };

            /// <summary>
            /// Returns false when Properties is null or the key is absent, so only a present key
            /// whose value IsEmpty accepts counts as empty.
            /// </summary>
            private static bool HasEmptyProperty(CloudCredential credential, string key) =>
                credential.Properties != null
                && credential.Properties.TryGetValue(key, out string value)
                && value.IsEmpty();
        }
    }
}
