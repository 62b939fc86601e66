using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;

namespace ProfileUnity.Licensing
{
    /// <summary>
    /// Runs the mode manager the licences call for: Amazon when the IsAmazonEnvironment application setting is true,
    /// the trial with no licence, else the mode of the last licence (Evaluation for a licence bound to an activation
    /// code, Machine, Concurrent or Named), holding the licences of that mode.
    /// </summary>
    internal class ModeManagerController
    {
        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _databaseManager;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly uint _daysToKeep;
        private readonly bool _isAmazonEnvironment;
        private volatile ModeManager _modeManager;

        public ModeManagerController(ILogManager logManager, IProuDatabaseManager databaseManager, IRabbitMqManager rabbitMqManager, uint daysToKeep)
        {
            _logManager = logManager;
            _databaseManager = databaseManager;
            _rabbitMqManager = rabbitMqManager;
            _daysToKeep = daysToKeep;
            _isAmazonEnvironment = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["IsAmazonEnvironment"], out var isAmazon) && isAmazon;
        }

        internal bool IsInitialized { get; private set; }

        internal bool IsAWS => _modeManager is AmazonManager;

        /// <summary>
        /// The trial, or an evaluation licence.
        /// </summary>
        internal bool IsTrial => _modeManager is LicenseTrialManager;

        internal bool IsLegacyLicense => _modeManager?.Mode == LicenseModeType.Legacy;

        /// <summary>
        /// The deployment path is taken as the callers pass it; the licences come from the database.
        /// </summary>
        internal void Initialize(IList<ILicense> licenses, IEnumerable<LicenseUser> users, string deploymentPath)
        {
            Load(licenses.Cast<License>().ToList(), users);
            IsInitialized = true;
        }

        internal void Clear()
        {
            var manager = _modeManager;
            _modeManager = null;
            manager?.Dispose();
        }

        internal IList<ILicenseInfo> GetInfo()
        {
            var infos = new List<ILicenseInfo>();
            var manager = _modeManager;
            if (manager == null)
            {
                if (_isAmazonEnvironment)
                    throw new AmazonLicenseException("The Amazon license mode is not running.");

                return infos;
            }

            // An empty list tells the callers that no licence information could be had.
            try
            {
                var info = manager.GetInfo();
                var product = manager.Licenses.FirstOrDefault()?.ProductType;
                info.IsTrial = manager is LicenseTrialManager;
                info.IsTrialExpired = manager is LicenseTrialManager trialManager && trialManager.IsExpired;
                info.IsProUOnly = product == LicenseProductType.ProfileUnity;
                info.IsFlexOnly = product == LicenseProductType.Dia;
                info.IsLegacyLicense = manager.Mode == LicenseModeType.Legacy;
                info.IsEphemeralExpired = manager.IsEphemeralExpired;
                infos.Add(info);
            }
            catch (Exception e) when (e is not AmazonLicenseException)
            {
                _logManager.Error(e, "Lic Info");
            }

            return infos;
        }

        /// <summary>
        /// Saves the licence; one of another mode than the running one (or the first after the trial) starts the
        /// manager of its mode with the licences of that mode. Null when the licence is held already.
        /// </summary>
        internal ILicense AddLicense(License license)
        {
            var manager = _modeManager;
            var held = manager?.Licenses ?? new List<License>();
            if (held.Any(l => l.RawLicense == license.RawLicense))
                return null;

            var saved = _databaseManager.Save(license);
            var last = held.LastOrDefault();
            if (last == null || !IsSameMode(last, saved))
                Load(held.Where(l => IsSameMode(l, saved)).Append(saved).ToList(), new List<LicenseUser>());
            else
                manager.AddLicense(saved);

            return saved;
        }

        internal void DeleteLicenseById(string id)
        {
            _modeManager?.RemoveLicense(id);
        }

        internal string RawLicense()
        {
            return _modeManager?.Licenses.FirstOrDefault()?.RawLicense;
        }

        /// <summary>
        /// A client's status: true while it holds a seat (taking one if it has none and one is free). A new seat is
        /// announced to the other servers.
        /// </summary>
        internal bool ClientStatusPing(LicenseUser user, DateTime timeStamp)
        {
            var manager = _modeManager;
            if (manager == null)
                return false;

            var isNew = !manager.ContainsUser(user);
            var licensed = manager.ClientStatusPing(user, timeStamp);
            if (licensed == null)
                return false;

            _rabbitMqManager.PublishLicenseUserRefresh(licensed, isNew ? RefreshStatus.Add : RefreshStatus.Update);
            return true;
        }

        /// <summary>
        /// A seat taken on another server.
        /// </summary>
        internal void AddUser(LicenseUser user)
        {
            _modeManager?.AddUser(user);
        }

        /// <summary>
        /// A seat freed on another server.
        /// </summary>
        internal void DeleteUserOnly(LicenseUser user)
        {
            var manager = _modeManager;
            manager?.DeleteUser(manager is MachineModeManager ? user.ToMachineId() : user.ToUserId());
        }

        internal void UpdateUserOnly(LicenseUser user)
        {
            _modeManager?.UpdateUser(user);
        }

        internal void ForceRemoveUsers(List<string> ids)
        {
            _modeManager?.ForceRemoveUsers(ids);
        }

        internal void RemoveFailedUsers(List<string> ids)
        {
            _databaseManager.BulkDeleteAsync<FailedLicenseUser>(ids);
        }

        private void Load(IList<License> licenses, IEnumerable<LicenseUser> users)
        {
            var last = licenses.LastOrDefault();
            ModeManager manager;
            if (_isAmazonEnvironment)
            {
                try
                {
                    manager = new AmazonManager(_databaseManager, _logManager, _daysToKeep);
                }
                catch (Exception e)
                {
                    _logManager.Error(e, "Amazon mode");
                    throw new AmazonLicenseException("The Amazon license mode could not start: " + e.Message);
                }
            }
            else if (last == null)
                manager = new LicenseTrialManager(_databaseManager, _logManager, _daysToKeep);
            else if (last.ActivationCode != null)
                manager = new EvaluationModeManager(_databaseManager, _logManager, _daysToKeep);
            else if (last.Mode == LicenseModeType.Machine)
                manager = new MachineModeManager(_databaseManager, _logManager, _daysToKeep);
            else if (last.Mode == LicenseModeType.Concurrent)
                manager = new ConcurrentModeManager(_databaseManager, _logManager, _daysToKeep);
            else
                manager = new NamedModeManager(_databaseManager, _logManager, _daysToKeep);

            foreach (var license in licenses.Where(l => IsSameMode(l, last)))
                manager.AddLicense(license);
            manager.AddUsers(users.ToList());
            _logManager.Info($"License mode: {manager.GetType().Name}, licenses: {licenses.Count}");

            var previous = _modeManager;
            _modeManager = manager;
            previous?.Dispose();
        }

        private static bool IsSameMode(License license, License other)
        {
            return license.CompareNamedMachineConcurrent(other) && (license.ActivationCode == null) == (other.ActivationCode == null);
        }
    }
}
