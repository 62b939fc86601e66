/*
 * Links a FlexApp setting to one package and carries the caching, differencing, isolation and
 * ordering options for that link. The package may be attached as an object, or known only by its
 * string id and Guid. The getters copy a missing id from the attached package on first read.
 * SameAs compares the attached packages first, then the ids and the options.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    /// Lets the MongoDB driver skip stored fields that have no matching member here instead of
    /// failing deserialization.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class FlexAppDiasToFlexAppPackages : ISameAs<FlexAppDiasToFlexAppPackages>
    {
        private string _flexAppPackageId;
        private Guid _flexAppPackageUuid;

        public string DifferencingPath { get; set; }
        public bool UseJit { get; set; }
        public bool CacheLocal { get; set; }
        public bool PredictiveBlockCaching { get; set; }
        public bool CacheAllLocal { get; set; }
        public bool Isolation { get; set; }
        public FlexAppPackage FlexAppPackage { get; set; }

        public string FlexAppPackageId
        {
            get
            {
                // The package id is cached only while the stored id is empty, so a later change of
                // FlexAppPackage does not replace an id that has already been read.
                if (_flexAppPackageId.IsEmpty() && FlexAppPackage != null)
                {
                    _flexAppPackageId = FlexAppPackage.Id;
                }
                return _flexAppPackageId;
            }
            set { _flexAppPackageId = value; }
        }
        public Guid FlexAppPackageUuid
        {
            get
            {
                // The Guid uses the same lazy copy, triggered when the IsEmpty check finds the
                // stored Guid empty.
                if (_flexAppPackageUuid.IsEmpty() && FlexAppPackage != null)
                {
                    _flexAppPackageUuid = FlexAppPackage.Uuid;
                }
                return _flexAppPackageUuid;
            }
            set { _flexAppPackageUuid = value; }
        }

        /// <summary>
        /// This is the link's own order value; it is separate from any setting's sequence because
        /// this type has no base class.
        /// </summary>
        public int Sequence { get; set; }
        public bool SameAs(FlexAppDiasToFlexAppPackages o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true; }
            // A package attached on only one side means the links do not match.
            if (FlexAppPackage == null && o.FlexAppPackage != null) { return false; }
            if (FlexAppPackage != null && o.FlexAppPackage == null) { return false; }
            // The flag stays true when neither side has a package, so two links known only by id
            // can still match. For example, both packages null with equal ids, Guid and options
            // gives true.
            var sameFlexAppPackage = true;
            if (FlexAppPackage != null || o.FlexAppPackage != null)
            {
                if (FlexAppPackage == null) { return false; }
                sameFlexAppPackage = FlexAppPackage.SameAs(o.FlexAppPackage);
            }
            
            // The ids are read through the getters, which may cache them from the attached
            // packages during the comparison.
            return DifferencingPath == o.DifferencingPath && 
                   UseJit == o.UseJit && 
                   CacheLocal == o.CacheLocal && 
                   sameFlexAppPackage &&
                   FlexAppPackageId == o.FlexAppPackageId && 
                   FlexAppPackageUuid == o.FlexAppPackageUuid && 
                   Sequence == o.Sequence &&
                   PredictiveBlockCaching == o.PredictiveBlockCaching &&
                   CacheAllLocal == o.CacheAllLocal &&
                   Isolation == o.Isolation;
        }
    }
}
