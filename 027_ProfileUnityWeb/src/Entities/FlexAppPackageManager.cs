/*
 * Manages FlexApp package records, adding a settings switch that hides cloud-app packages from
 * listings and searches to the shared entity flow. Lookups accept either a package Uuid or a
 * record id, saves cache the package image locally under its Uuid, and copies get unique names.
 * Validation requires a non-empty Uuid and, when an image is given, a valid encoded image.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Linq;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Exceptions;

namespace ProfileUnity.Web.Entities
{
    public class FlexAppPackageManager : EntityManager<FlexAppPackage>, IFlexAppPackageManager
    {
        private readonly IImageCacheFactory _imageCacheFactory;
        private readonly IWebProuSettings _webProuSettings;

        public FlexAppPackageManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager,
            IImageCacheFactory imageCacheFactory, IWebProuSettings webProuSettings) : base(logManager, prouDatabaseManager)
        {
            _imageCacheFactory = imageCacheFactory;
            _webProuSettings = webProuSettings;
        }

        public override IList<FlexAppPackage> GetAll(string userId, IQueryFilter queryFilter, Expression<Func<FlexAppPackage, bool>> expression,
			IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
	        if (!_webProuSettings.HideLwAppCatalog)
	        {
	            return base.GetAll(userId, queryFilter, expression, fieldSearch, out totalCount);
	        }
	        
	        // When hiding is on, cloud-app packages are excluded by a predicate that is ANDed with
	        // any caller expression, so the database's total count already leaves them out.
	        Expression<Func<FlexAppPackage, bool>> predicate = package => package.PackageType != PackageType.CloudApp;
	        if (expression != null)
	        {
		        return base.GetAll(userId, queryFilter, predicate.And(expression), fieldSearch, out totalCount);
	        }
	        return base.GetAll(userId, queryFilter, predicate, fieldSearch, out totalCount);
        }

        public override FlexAppPackage GetById(string userId, string id)
        {
	        Guid parseUuid;
	        // An id that parses as a Guid is tried as a Uuid first, then falls back to the
	        // ordinary id lookup, which throws if nothing matches.
	        if (!Guid.TryParse(id, out parseUuid)) return base.GetById(userId, id);

	        var entity = ProuDatabaseManager.GetByField<FlexAppPackage>(f => f.Uuid.Equals(parseUuid));
	        return entity ?? base.GetById(userId, id);
        }

        /// <summary>
        /// Uses the same naming rule as the other managers: App becomes App - Copy, then App - Copy
        /// (1), App - Copy (2) and so on, until no listed package has that name.
        /// </summary>
        protected override FlexAppPackage CloneUpdates(string userId, ref FlexAppPackage entity)
        {
            var existing = GetAll(userId);
            var name = entity.Name;
            var dynamicName = "{0} - Copy{1}".F(name, "");
            var counter = 1;
            while (true)
            {
                if (existing.FirstOrDefault(x => x.Name == dynamicName) == null) break;
                dynamicName = "{0} - Copy{1}".F(name, " ({0})".F(counter));
                counter++;
            }

            entity.Name = dynamicName;
            return entity;
        }

        protected override string FriendlyName(FlexAppPackage entity)
        {
            return entity.Name;
        }

        /// <summary>
        /// Runs after the save: it decodes the Base64 image and caches it under the Uuid string. An
        /// empty image decodes to an empty byte array.
        /// </summary>
        protected override FlexAppPackage PostUpdate(FlexAppPackage entity)
        {
            _imageCacheFactory.CacheToLocalImage(entity.Uuid.ToString(), Convert.FromBase64String(entity.Image));
            return entity;
        }

        protected override void ScrubEntity(FlexAppPackage entity)
        {
            entity.Name = entity.Name.Trim();
        }

        protected override IList<string> Validate(FlexAppPackage entity)
        {
            var exceptions = new List<string>();
            if (entity.Uuid == Guid.Empty)
            {
                exceptions.Add(Res.WmNoFlexAppPackageUuidProvided);
            }

            // An empty string is allowed and means no image; any other value must pass
            // IsValidImage.
            if (entity.Image != "" && !entity.Image.IsValidImage())
            {
                exceptions.Add(Res.WmImageIsNotBase64);
            }

            return exceptions;
        }

        protected override FlexAppPackage CheckWritePermissions(string userId, FlexAppPackage entity)
        {
            // Cloud-app packages are refused for any non-empty user id. An empty user id skips
            // this check and goes on to the base hook.
            if (entity.PackageType == PackageType.CloudApp && userId.IsNotEmpty())
            {
                throw new UserAccessDeniedException("You cannot delete Cloud Apps.");
            }
            return base.CheckWritePermissions(userId, entity);
        }

        public override IList<FlexAppPackage> Search(string userId, IQueryFilter queryFilter,
            IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            var flexPackages = base.Search(userId, queryFilter, fieldSearch, out totalCount);
            if (_webProuSettings.HideLwAppCatalog)
            {
                // Search filters after the page is fetched, so totalCount is lowered by the number
                // removed from this page. For example, a page of 10 with 3 cloud apps and a total
                // of 50 yields 7 items and a total of 47.
                var pageCount = flexPackages.Count;
                flexPackages = flexPackages.Where(fap => fap.PackageType != PackageType.CloudApp).ToArray();
                totalCount -= pageCount - flexPackages.Count;
            }
            return flexPackages;
        }

    }
}
