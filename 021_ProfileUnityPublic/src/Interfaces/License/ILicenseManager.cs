using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.License
{
    /// <summary>
    /// Marked serializable so the value can pass through serialization.
    /// </summary>
    [Serializable]
    public enum RefreshStatus
    {
        /// <summary>
        /// New license user.
        /// </summary>
        Add,
        /// <summary>
        /// Changed license user.
        /// </summary>
        Update,
        /// <summary>
        /// Removed license user.
        /// </summary>
        Delete
    }

    /// <summary>
    /// License service manager; it extends the legacy manager, so both the legacy and the current
    /// license are available through one instance.
    /// </summary>
    public interface ILicenseManager : ILegacyLicenseManager, IProuServiceManager<ILicenseProuSettings>
    {
        /// <summary>
        /// Starts the service without license validation.
        /// </summary>
        void StartNoValidation();

        /// <summary>
        /// Is license container a commercial or enterprise license
        /// </summary>
        bool IsUpgradable { get; }
        /// <summary>
        /// Is this license part of an HA cluster that is stand alone aka IS NOT joined to a domain
        /// </summary>
        bool IsStandaloneHaMode { get; }

        /// <summary>
        /// True when the server runs standalone.
        /// </summary>
        bool IsStandalone { get; }

        /// <summary>
        /// Raised when the manager state changes.
        /// </summary>
        event EventHandler<ManagerState> StateChange;

        /// <summary>
        /// Returns a list of all the AWS records that have been created. AWS records are for Advanced License Model only. 
        /// These Records get generated from AWS and reflect the number of concurrent users at the point of time that the
        /// advanced license model 
        /// </summary>
        /// <param name="totalCount"></param>
        /// <param name="fieldSearch"></param>
        /// <returns></returns>
        IList<LicenseAwsRecord> GetAwsBillingRecords(out long totalCount, IList<IMongoFieldSearch> fieldSearch = null);

        /// <summary>
        /// Returns a list of all users that have failed login on the server
        /// </summary>
        /// <param name="queryFilter"></param>
        /// <param name="totalCount"></param>
        /// <param name="fieldSearch"></param>
        /// <returns></returns>
        IList<IFailedLicenseUser> GetAllFailedUsers(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null);

        /// <summary>
        /// Search a list of failed users with the users id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="queryFilter"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        IList<IFailedLicenseUser> SearchFailedUsers(string userId, IQueryFilter queryFilter, out long count);

        /// <summary>
        /// Returns a list of concurrent connections that is the number of users connected the the restful api at any given point of time. 
        /// This only applies to connection being over the restful api and not from other methods. 
        /// </summary>
        /// <param name="queryFilter"></param>
        /// <param name="totalCount"></param>
        /// <param name="fieldSearch"></param>
        /// <returns></returns>
        IList<LicenseUserPoll> GetConcurrentRecords(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null);

        /// <summary>
        /// This method returns true if the user is entitled to a license and updates the users state to login
        /// </summary>
        /// <param name="user"></param>
        /// <returns>Returns true if the user has been granted a license. Otherwise false</returns>
        bool HandleLoginRequest(LicenseUser user);

        /// <summary>
        /// This method handles logoutrequests and updates the database accordingly.
        /// </summary>
        /// <param name="user"></param>
        void HandleLogoutRequest(LicenseUser user);

        /// <summary>
        /// THis method will refresh in memory license objects withough having to restart the license server service
        /// </summary>
        /// <param name="licenseCode"></param>
        /// <param name="add"></param>
        void RefreshLicenses(string licenseCode, bool add);

        /// <summary>
        /// Invoked by the client peridoically to ensure that the user is licensed and that the connection is still valid
        /// </summary>
        /// <param name="user"></param>
        /// <param name="timeStamp"></param>
        /// <returns>true if the user has license pass otherwsie false</returns>
        bool ClientStatusPing(LicenseUser user, DateTime timeStamp);

        /// <summary>
        /// Updates the users data using the license manager
        /// </summary>
        /// <param name="user"></param>
        /// <param name="status"></param>
        void RefreshLicenseUser(ILicenseUser user, RefreshStatus status);

        /// <summary>
        /// Returns the activation code.
        /// </summary>
        string GetActivationCode();

        /// <summary>
        /// Retrieves the license based on the license id and user id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        ILicense GetById(string userId, string id);

        /// <summary>
        /// Retrieves a list of licenses matching the results filter
        /// </summary>
        /// <param name="queryFilter"></param>
        /// <param name="count"></param>
        /// <param name="fieldSearch"></param>
        /// <returns></returns>
        IList<ILicense> GetAll(IQueryFilter queryFilter, out long count, IList<IMongoFieldSearch> fieldSearch = null);
        

        /// <summary>
        /// Searches licenses by user; count returns the total number of matches.
        /// </summary>
        IList<ILicense> Search(string userId, IQueryFilter queryFilter, out long count);

        /// <summary>
        /// Deletes one license by id.
        /// </summary>
        void Delete(string userId, string id);

        /// <summary>
        /// Deletes all license users.
        /// </summary>
        void DeleteAllUsers();

        /// <summary>
        /// Deletes all failed users.
        /// </summary>
        void DeleteAllFailedUsers();

        /// <summary>
        /// adds a set of users to see the license. Provided the license is found in stholm. create a mongo table with the following constraints
        /// 1. The expiry date has to be in the future and valid
        /// 2. There is maximum record limits
        /// 3. Status false means its not expired 
        /// </summary>
        /// <param name="licenseCode"></param>
        /// <param name="ignoreException"></param>
        /// <returns></returns>
        ILicense Add(string licenseCode, bool ignoreException = false);

        /// <summary>
        /// This method converts a license code into a ILicense-()interface instance. Default is auto detection mode for license type
        /// </summary>
        /// <param name="licenseCode"></param>
        /// <returns></returns>
        ILicense ConvertLicenseCode(string licenseCode);

        /// <summary>
        /// Returns a list of all the active users that have account for a particular license
        /// </summary>
        /// <param name="queryFilter"></param>
        /// <param name="totalCount"></param>
        /// <param name="fieldSearch"></param>
        /// <returns></returns>
        IList<ILicenseUser> GetAllUsersNotDeleted(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null);

        /// <summary>
        /// Search a list of active users matching userid
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="queryFilter"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        IList<ILicenseUser> SearchUsers(string userId, IQueryFilter queryFilter, out long count);

        /// <summary>
        /// Deletes a users based on the given user id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="id"></param>
        void DeleteUser(string userId, string id);

        /// <summary>
        /// Deletes a list of users based on their user ids
        /// </summary>
        /// <param name="idList"></param>
        void DeleteUsers(List<string> idList);

        /// <summary>
        /// Deletes a failed user
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="id"></param>
        void DeleteFailedUser(string userId, string id);

        /// <summary>
        /// Delete a list of failed users
        /// </summary>
        /// <param name="idList"></param>
        void DeleteFailedUsers(List<string> idList);

        /// <summary>
        /// This method retrieves information on licenses that have been added to the system
        /// </summary>
        /// <returns></returns>
        IList<ILicenseInfo> GetInfo();

    }
}
