using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Manager
{
    /// <summary>
    /// Provides management methods for FLEXApp Packages.
    /// </summary>
    public class FlexAppPackageManager : EntityManager<FlexAppPackage>, IFlexAppPackageManager
    {
        private readonly IImageCacheFactory _imageCacheFactory;
        private readonly IWebProuSettings _webProuSettings;
        private readonly IMiscellaneousSettings _miscellaneousSettings;

        /// <summary>
        /// Default Constructor.
        /// </summary>
        public FlexAppPackageManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IImageCacheFactory imageCacheFactory, IMiscellaneousSettings miscellaneousSettings, IWebProuSettings webProuSettings)
            : base(logManager, prouDatabaseManager)
        {
            _imageCacheFactory = imageCacheFactory;
            _miscellaneousSettings = miscellaneousSettings;
            _webProuSettings = webProuSettings;
        }

        #region Implemented Methods
        public override IList<FlexAppPackage> GetAll(string userId, IQueryFilter queryFilter, FilterDefinition<FlexAppPackage> filter, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            // When the setting is off, the caller's filter is passed through untouched and catalog
            // packages are listed.
            if (!_miscellaneousSettings.HideLwAppCatalog)
            {
                return base.GetAll(userId, queryFilter, filter, fieldSearch, out totalCount);
            }

            // Packages of type CaldeRio are excluded by the query itself, so paging and the total
            // count already leave them out.
            var hideLwCatalogFilter = Builders<FlexAppPackage>.Filter.Ne(package => package.PackageType, PackageType.CaldeRio);
            // Builders.And is only used when a caller filter exists; the exclusion filter alone is
            // used otherwise.
            if (filter is not null)
            {
                FilterDefinition<FlexAppPackage> andFilter = Builders<FlexAppPackage>.Filter.And(hideLwCatalogFilter, filter);
                return base.GetAll(userId, queryFilter, andFilter, fieldSearch, out totalCount);
            }
            else
            {
                return base.GetAll(userId, queryFilter, hideLwCatalogFilter, fieldSearch, out totalCount);
            }
        }

        public override FlexAppPackage GetById(string userId, string id)
        {
            // Ids that are not GUIDs go straight to the base lookup; a GUID is tried first as a
            // package UUID.
            if (!Guid.TryParse(id, out Guid guid))
            {
                return base.GetById(userId, id);
            }

            FilterDefinition<FlexAppPackage> uuidFilter = Builders<FlexAppPackage>.Filter.Eq(f => f.Uuid, guid);
            FlexAppPackage flexAppPackage = ProuDatabaseManager.GetByField(uuidFilter);

            // If no package has that UUID, the same string is retried as an ordinary id.
            return flexAppPackage ?? base.GetById(userId, id);
        }
        #endregion

        #region Override Methods
        /// <summary>
        /// Returns whether the passed <see cref="FlexAppPackage"/> is a valid object or not, in accordance with user-defined validation.
        /// </summary>
        protected override IList<string> Validate(FlexAppPackage entity)
        {
            // An empty list means the package is valid; every failed rule adds one message.
            var errorList = new List<string>();

            // Validate UUID is not empty
            if (entity.Uuid == Guid.Empty)
            {
                errorList.Add(Res.WmNoFlexAppPackageUuidProvided);
            }

            // Validate Image passed is Base 64
            if (entity.Image != "" && !entity.Image.IsValidImage())
            {
                errorList.Add(Res.WmImageIsNotBase64);
            }

            return errorList;
        }

        /// <summary>
        /// Returns whether the passed <see cref="IEntity"/> has proper write access.
        /// </summary>
        protected override FlexAppPackage CheckWritePermissions(string userId, FlexAppPackage entity)
        {
            // Catalog packages are refused for any caller with a user id, so writes with an empty
            // user id still reach the base check.
            if (entity.PackageType == PackageType.CaldeRio && userId.IsNotEmpty())
            {
                throw new UserAccessDeniedException("You cannot delete Cloud Apps.");
            }

            return base.CheckWritePermissions(userId, entity);
        }
        #endregion

        #region Entity-Required Methods
        /// <summary>
        /// Calculates a new, usable name for the cloned object.
        /// </summary>
        /// <param name="userId">If provided, ensures only allowed/owned items will be returned.</param>
        /// <param name="entity"></param>
        protected override FlexAppPackage CloneUpdates(string userId, ref FlexAppPackage entity)
        {
            // Get current list
            IList<FlexAppPackage> list = GetAll(userId);

            // The name is read before the loop, so every candidate is built from the original name
            // and suffixes never pile up.
            string origName = entity.Name;
            string title = "{0} - Copy{1}".F(origName, "");

            // Candidates run "X - Copy", then "X - Copy (1)", "X - Copy (2)" and so on; if "X -
            // Copy" and "X - Copy (1)" exist, the clone becomes "X - Copy (2)".
            var counter = 1;
            // The comparison is exact and case-sensitive, and only covers the packages this user
            // can see through GetAll.
            while (list.FirstOrDefault(x => x.Name == title) is not null)
            {
                title = "{0} - Copy{1}".F(origName, " ({0})".F(counter));
                counter++;
            }

            entity.Name = title;

            return entity;
        }

        /// <summary>
        /// Returns a "friendly", human-readable name for the specified <see cref="Entity"/>.
        /// </summary>
        protected override string FriendlyName(FlexAppPackage entity) =>
            entity.Name;

        /// <summary>
        /// Performs the necessary steps immediately after a create or update.
        /// </summary>
        /// <param name="entity"></param>
        protected override FlexAppPackage PostUpdate(FlexAppPackage entity)
        {
            // cache to local image cache directory
            _imageCacheFactory.CacheToLocalImage(entity.Uuid.ToString(), Convert.FromBase64String(entity.Image));
            return entity;
        }

        protected override void ScrubEntity(FlexAppPackage entity)
        {
            // Leading and trailing spaces are removed, so names that differ only in outer spaces
            // end up the same.
            entity.Name = entity.Name.Trim();
        }

        public override IList<FlexAppPackage> Search(string userId, IQueryFilter queryFilter, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            // Unlike GetAll, this removes catalog packages after the query runs, so a page can
            // come back shorter than requested.
            IList<FlexAppPackage> flexAppPackages = base.Search(userId, queryFilter, fieldSearch, out totalCount);
            int returnedCount = flexAppPackages.Count;

            if (_miscellaneousSettings.HideLwAppCatalog)
            {
                flexAppPackages = flexAppPackages.Where(fap => fap.PackageType != PackageType.CaldeRio).ToArray();
            }

            // The total of all matches is reduced only by the packages removed from this page.
            totalCount -= returnedCount - flexAppPackages.Count;
            return flexAppPackages;
        }
        #endregion
    }
}
