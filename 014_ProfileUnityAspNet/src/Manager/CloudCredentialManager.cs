/*
 * Trims, validates and stores cloud credentials through the shared entity manager base. Property
 * values are encrypted on the way into the base update and decrypted on the way out of the base
 * read, so callers see plain values. Validation checks three things: the name is not blank, no
 * other record already uses the name (ignoring case), and no other S3 credential has both keys
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GARRETEC.Public.Extensions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

using ProfileUnity.AspNet.Manager.Config;

namespace ProfileUnity.AspNet.Manager
{
    /// <summary>
    /// Manages CloudCredential CRUD operations.
    /// </summary>
    public class CloudCredentialManager : EntityManager<CloudCredential>, ICloudCredentialManager
    {
        public CloudCredentialManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager) {}

        protected override string FriendlyName(CloudCredential entity)
        {
            return entity.Name;
        }

        protected override void ScrubEntity(CloudCredential entity)
        {
            entity.Name = entity.Name.Trim();
        }

        /// <summary>
        /// Collects every problem rather than stopping at the first, and returns an empty list when
        /// the entity passes.
        /// </summary>
        protected override IList<string> Validate(CloudCredential entity)
        {
            var errors = new List<string>();
            if (entity.Name.IsEmpty())
            {
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            var lowerName = entity.Name.ToLower();
            // Escaping keeps the name literal, so "a.b" does not match "axb". The ^ and $ anchors
            // with the i option make an exact, case-insensitive whole-name match, so "Prod" finds
            // an existing "prod".
            var filter = Builders<CloudCredential>.Filter.Regex(
                (CloudCredential c) => c.Name,
                new BsonRegularExpression("^" + Regex.Escape(lowerName) + "$", "i"));
            var cloudCredential = ProuDatabaseManager.GetByField(filter);
            // A match with the same Id is this entity being saved again. When a real duplicate is
            // found, the S3 role check below is skipped.
            if (cloudCredential != null && cloudCredential.Id != entity.Id)
            {
                errors.Add("'{0}' already exists.".F(cloudCredential.Name));
            }
            else if (entity.Type == CloudCredentialType.S3CredentialService &&
                     entity.Properties["AccessKey"] == "" && entity.Properties["SecretKey"] == "")
            {
                // Both keys empty marks an S3 IAM role credential. At most one may exist, so this
                // looks for any other record whose stored keys are both empty strings.
                var roleCredentialFilter =
                    Builders <CloudCredential>.Filter.And(
                        Builders<CloudCredential>.Filter.Eq("Properties.AccessKey", ""),
                        Builders<CloudCredential>.Filter.Eq("Properties.SecretKey", ""),
                        Builders<CloudCredential>.Filter.Ne((CloudCredential c) => c.Id, entity.Id));
                var duplicateRoleCredential = ProuDatabaseManager.GetByField(roleCredentialFilter);

                // The entity's own Id is excluded, so saving an existing role credential again
                // does not find itself.
                if (duplicateRoleCredential != null)
                {
                    errors.Add("An S3 IAM Role already exists named " + duplicateRoleCredential.Name);
                }

            }

            return errors;
        }

        public override CloudCredential Update(string userId, CloudCredential entity)
        {
            // Keys are copied to a list first, so values can be written back while looping. Empty
            // values stay unencrypted, which keeps a role credential's blank keys stored as "" for
            // the role filter in Validate to match.
            foreach (var key in entity.Properties.Keys.ToList())
            {
                if (!string.IsNullOrEmpty(entity.Properties[key]))
                {
                    entity.Properties[key] = entity.Properties[key].AesEncrypt();
                }
            }
            return base.Update(userId, entity);
        }

        public override CloudCredential GetById(string userId, string id)
        {
            var entity = base.GetById(userId, id);
            foreach (var key in entity.Properties.Keys.ToList())
            {
                try
                {
                    // A value that throws while decrypting is left as stored, and the remaining
                    // keys are still processed.
                    if (!string.IsNullOrEmpty(entity.Properties[key]))
                    {
                        entity.Properties[key] = entity.Properties[key].AesDecrypt();
                    }
                }
                catch (Exception)
                {
                }
            }
            return entity;
        }
    }
}
