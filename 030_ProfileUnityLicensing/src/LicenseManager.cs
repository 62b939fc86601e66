/*
 * Manages server licenses. It decodes base64 XML license codes, checks their RSA signature and
 * activation code, stores them through the database manager, and passes them with the current
 * license users to a ModeManagerController. Start and Restart run Initialize. Initialize loads
 * stored licenses and non-deleted users, drops the first license that fails verification in
 * standalone setups, then builds a fresh controller and raises the initialization counter. User
 * removal, user refresh, license add and info calls go through that controller, so they need
 * Initialize to have reached it; GetInfo and ClientStatusPing wait a bounded time for it. An
 * AmazonLicenseException moves the manager to an Error state announced through StateChange, and a
 * later successful Initialize or GetInfo moves it back to Loaded.
 */
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System.Threading;

namespace ProfileUnity.Licensing
{
	public class LicenseManager : ILicenseManager
	{
		private readonly IActiveDirectoryProuSettings _activeDirectoryProuSettings;
		private readonly IProuDatabaseManager _prouDatabaseManager;
		private readonly ILogManager _logManager;
		private readonly IRabbitMqManager _rabbitMqManager;
		private readonly IClusterProuSettings _clusterProuSettings;
		/// <summary>
		/// Null until the first Initialize reaches its construction step, and replaced by a new
		/// instance on every later Initialize, so callers that use it without a null check depend
		/// on Start having run.
		/// </summary>
		private ModeManagerController _modeController;
		/// <summary>
		/// A counter rather than a flag: each successful Initialize adds one through
		/// Interlocked.Increment, so a Restart leaves it above 1, and readers only test for a value
		/// above zero.
		/// </summary>
		private long _isInitialized;
		/// <summary>
		/// Starts as Loaded and is set to Error only by an AmazonLicenseException in Initialize or
		/// GetInfo; the next successful call to either sets it back to Loaded.
		/// </summary>
		private ManagerState _state = ManagerState.Loaded;
		/// <summary>
		/// The legacy license file sits beside the executable and is read again on every
		/// LegacyLicense access.
		/// </summary>
		private readonly string _locationOfLicenseFile = System.IO.Path.Combine(EnvironmentUtility.ExecutableDirectory, "profileunity.lic");

		public LicenseManager(ILogManager logManager, IRabbitMqManager rabbitMqManager, IActiveDirectoryProuSettings activeDirectoryProuSettings, IProuDatabaseManager prouDatabaseManager, IClusterProuSettings clusterSettings, ILicenseProuSettings licenseProuSettings)
		{
			_logManager = logManager;
			_rabbitMqManager = rabbitMqManager;
			_activeDirectoryProuSettings = activeDirectoryProuSettings;
			_prouDatabaseManager = prouDatabaseManager;
			_clusterProuSettings = clusterSettings;
			Settings = licenseProuSettings;
		}

		#region ILicenseManager

		/// <summary>
		/// Fetches all poll records, then orders them oldest first by Timestamp in memory after the
		/// fetch.
		/// </summary>
		public IList<LicenseUserPoll> GetConcurrentRecords(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null)
		{
			return _prouDatabaseManager.GetAll<LicenseUserPoll>(out totalCount, null, null, fieldSearch).OrderBy(d => d.Timestamp).ToList();
		}
		
		public IList<LicenseAwsRecord> GetAwsBillingRecords(out long totalCount, IList<IMongoFieldSearch> fieldSearch = null)
		{
			return _prouDatabaseManager.GetAll<LicenseAwsRecord>(out totalCount, null, null, fieldSearch).OrderBy(d => d.Timestamp).ToList();
		}

		public ILicenseProuSettings Settings { get; }

		/// <summary>
		/// Stop only clears the current controller, and Start then runs the full Initialize, which
		/// reloads licenses and replaces the controller with a new one.
		/// </summary>
		public void Restart()
		{
			Stop();
			Start();
		}

		/// <summary>
		/// Same initialization as Start, but with runValidation false, so stored licenses reach the
		/// controller without signature or activation-code checks.
		/// </summary>
		public void StartNoValidation()
		{
			Initialize(runValidation:false);
		}

		public void Start()
		{
			Initialize();
		}

		public void Stop()
		{
			_modeController?.Clear();
		}

		public event EventHandler<ManagerState> StateChange;

		public ILegacyLicense LegacyLicense
		{
			get
			{
				if (System.IO.File.Exists(_locationOfLicenseFile))
				{
					return ParseLicenseText(System.IO.File.ReadAllText(_locationOfLicenseFile));
				}
				return null;
			}
		}

		public string RawLicense
		{
			get { return GetLicense(); }
		}
		
		/// <summary>
		/// Returns an empty LegacyLicense rather than null when the text does not match the
		/// pattern, so callers always receive an object, possibly with unset fields.
		/// </summary>
		public ILegacyLicense ParseLicenseText(string licenseText)
		{
			var match = RegexUtility.LegacyLicenseParse.Match(licenseText);

			if (match.Success)
			{
				return new LegacyLicense
					   {
						   Count = match.Groups["count"].Value,
						   Expiration = match.Groups["expiration"].Value,
						   Organization = match.Groups["organization"].Value,
						   Type = match.Groups["type"].Value,
						   Version = match.Groups["version"].Value,
						   ProductKey = match.Groups["productkey"].Value,
						   Group = match.Groups["licensegroup"].Value
					   };
			}
			return new LegacyLicense();
		}

		public IList<IFailedLicenseUser> GetAllFailedUsers(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null)
		{
			return _prouDatabaseManager.GetAll<FailedLicenseUser>(out totalCount, queryFilter, null, fieldSearch).ToList<IFailedLicenseUser>();
		}

		public IList<ILicenseUser> GetAllUsersNotDeleted(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null)
		{
			if (fieldSearch != null && !fieldSearch.Any()) // if no fields sent, set to null to ensure we hit the sorting code
				fieldSearch = null;
			
			// Records flagged IsDeleted are excluded, so soft-deleted users never reach callers or
			// the controller at start.
			FilterDefinition<LicenseUser> filter = Builders<LicenseUser>.Filter.Eq(c => c.IsDeleted, false);
			
			return	_prouDatabaseManager.GetAll<LicenseUser>(out totalCount, queryFilter, filter, fieldSearch).ToList<ILicenseUser>();
		}

		public IList<ILicense> Search(string userId, IQueryFilter queryFilter, out long count)
		{
			return _prouDatabaseManager.Search<License>(out count, queryFilter).ToList<ILicense>();
		}

		public IList<ILicenseUser> SearchUsers(string userId, IQueryFilter queryFilter, out long count)
		{
			return _prouDatabaseManager.Search<LicenseUser>(out count, queryFilter).ToList<ILicenseUser>();
		}

		public IList<IFailedLicenseUser> SearchFailedUsers(string userId, IQueryFilter queryFilter, out long count)
		{
			return _prouDatabaseManager.Search<FailedLicenseUser>(out count, queryFilter).ToList<IFailedLicenseUser>();
		}

		public void DeleteUser(string userId, string id)
		{
			// Removal goes through the controller, so this works only after Initialize has built
			// it.
			_modeController.ForceRemoveUsers(new List<string> {id});
		}

		public void DeleteUsers(List<string> idList)
		{
			_modeController.ForceRemoveUsers(idList);
		}

		/// <summary>
		/// Removes every LicenseUser record directly from the database without telling the
		/// controller; Initialize uses it when a license fails verification.
		/// </summary>
		public void DeleteAllUsers()
		{
			_prouDatabaseManager.DeleteAll<LicenseUser>();
		}
		
		public void DeleteAllFailedUsers()
		{
			_prouDatabaseManager.DeleteAll<FailedLicenseUser>();
		}
		
		/// <summary>
		/// The interface is cast to the concrete LicenseUser the controller takes; any status other
		/// than Add, Delete or Update is ignored.
		/// </summary>
		public void RefreshLicenseUser(ILicenseUser user, RefreshStatus status)
		{
			switch (status)
			{
				case RefreshStatus.Add:
					_modeController.AddUser((LicenseUser)user);
					break;
				case RefreshStatus.Delete:
					_modeController.DeleteUserOnly((LicenseUser)user);
					break;
				case RefreshStatus.Update:
					_modeController.UpdateUserOnly((LicenseUser)user);
					break;
			}
		}
		
		public void DeleteFailedUser(string userId, string id)
		{
			_modeController.RemoveFailedUsers(new List<string> {id});
		}

		public void DeleteFailedUsers(List<string> idList)
		{
			_modeController.RemoveFailedUsers(idList);
		}

		public bool IsUpgradable
		{
			get
			{
				// quick update so all AMI's are good
				_logManager.Info("Checking to see IsUpgradable.");
				try
				{
					// When IsAmazonEnvironment parses as true, upgrades are allowed without asking
					// the controller for license info; a value that is not a boolean makes
					// bool.Parse throw, which the catch below turns into false.
					string amiConfig = System.Configuration.ConfigurationManager.AppSettings["IsAmazonEnvironment"];
					if (!string.IsNullOrEmpty(amiConfig) && bool.Parse(amiConfig))
					{
						_logManager.Info("Mode is set to Amazon.");
						return true;
					}

					_logManager.Info("Gathering license information.");
					// GetInfo may block for up to 25 seconds while waiting for initialization.
					var infoList = GetInfo();

					if (infoList.Count == 0)
					{
						_logManager.Warn("Failed to retrieve license information from the service.");
						return false;
					}

					_logManager.Info("License Mode: " + infoList[0].LicenseMode);
					// Trial licenses always allow upgrading, whatever their support end date.
					if (infoList[0].LicenseMode == "Trial")
					{
						return true;
					}

					// Both dates are parsed as en-US text and converted to UTC so they compare on
					// the same basis. Example: support ending one day before the build date makes
					// Compare negative and the answer false, while support ending on or after the
					// build date falls through to true.
					DateTime supportEndDate = DateTime.Parse(infoList[0].SupportEnds, System.Globalization.CultureInfo.GetCultureInfo("en-US")).ToUniversalTime();
					_logManager.Info($"Support Ends: {supportEndDate}");

					DateTime prouBuildDate = DateTime.Parse(EnvironmentUtility.BuildDate, System.Globalization.CultureInfo.GetCultureInfo("en-US")).ToUniversalTime();
					_logManager.Info($"Born on: {prouBuildDate}");

					if (DateTime.Compare(supportEndDate, prouBuildDate) < 0)
					{
						return false;
					}
				}
				catch (Exception e)
				{
					// Any failure, including an unparsable date or an AmazonLicenseException from
					// GetInfo, is logged and reported as not upgradable.
					_logManager.Info("Exception occurred when checking to see if upgradable.");
					_logManager.Error(e);
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Standalone means no cluster configuration at all: either the settings object or its
		/// ClusterConfiguration is null.
		/// </summary>
		public bool IsStandalone
		{
			get
			{
				if (_clusterProuSettings == null)
					return true;
				if(_clusterProuSettings.ClusterConfiguration == null)
					return true;
				
				return false;
			}
		}
		
		/// <summary>
		/// True only for a clustered configuration with at most one group holding at most one node
		/// address. Example: [[a]] gives true, and so does a null group list; [[a],[b]] has two
		/// groups and [[a,b]] has a group of two, so both give false.
		/// </summary>
		public bool IsStandaloneHaMode
		{
			get 
			{ 
				if (IsStandalone)
				{
					return false;
				}

				var containsMultipleGroupNodeAddresses = false;
				var containsMoreThenOneNodeAddresses = false;

				if (_clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses != null)
				{
					containsMultipleGroupNodeAddresses = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.Count > 1;
					containsMoreThenOneNodeAddresses =
						_clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.Any(x => x.Count > 1);
				}
				_logManager.Info($"containsMultipleGroupNodeAddresses: {containsMultipleGroupNodeAddresses}, containsMoreThenOneNodeAddresses: {containsMoreThenOneNodeAddresses}");

				if (containsMultipleGroupNodeAddresses || containsMoreThenOneNodeAddresses)
				{
					return false;
				}

				return true;
			}
		}

		public IList<ILicenseInfo> GetInfo()
		{
			// Waits up to 25 seconds for initialization, then continues even if it has not
			// finished.
			ParkAndWait();
			IList<ILicenseInfo> theInfo = null;
			try
			{
				theInfo = _modeController.GetInfo();
			}	
			catch (AmazonLicenseException e)
			{
				// A failure of the Amazon license source marks the manager as in error and raises
				// StateChange before the exception goes back to the caller.
				_state = ManagerState.Error;
				StateChange?.Invoke(this, _state);
				throw e;
			}
			
			// A successful call clears an earlier Error state, so listeners see recovery without a
			// restart.
			if (_state == ManagerState.Error)
			{
				_state = ManagerState.Loaded;
				StateChange?.Invoke(this, _state);
			}
			
			
			return theInfo; 
		}
		

		public ILicense GetById(string userId, string id)
		{
			return _prouDatabaseManager.GetById<License>(id);
		}

		public IList<ILicense> GetAll(IQueryFilter queryFilter, out long totalCount, IList<IMongoFieldSearch> fieldSearch = null)
		{
			// Stored licenses come first. Only when none are stored and the controller is
			// initialized is one license synthesized from the first info entry, chosen in the
			// order AWS, trial, legacy.
			var theList = _prouDatabaseManager.GetAll<License>(out totalCount, queryFilter, null, fieldSearch);

			if (_modeController != null && _modeController.IsInitialized && theList.Count == 0)
			{
				if (_modeController.IsAWS)
				{
					var awsInfo = _modeController.GetInfo().FirstOrDefault();
					if (awsInfo != null)
					{
						// The synthesized entry is added only to the returned list and is not
						// written through the database manager here. It has no signature or
						// activation code, and for AWS MaxUsers is reported as 0.
						var awsLicense = new License
						{
							Organization = awsInfo.RegisteredTo,
							ContactName = "Amazon Marketplace",
							ContactEmail = "N/A",
							ContactNumber = "N/A",
							ValidUntil = awsInfo.SupportEnds,
							ProductType = LicenseProductType.Both,
							MaxUsers = 0,
							IsMachine = false,
							IsConcurrent = false,
							LicenseType = "Amazon",
							Mode = LicenseModeType.Aws,
							ActivationCode = null,
							Signature = null
						};
						theList.Add(awsLicense);
					}
				}
				else if (_modeController.IsTrial)
				{
					var trialInfo = _modeController.GetInfo().FirstOrDefault();
					if (trialInfo != null)
					{
						// TotalLicenses must be numeric text, since int.Parse throws on anything
						// else; the legacy branch below has the same requirement.
						var trialLicense = new License
						{
							Organization = trialInfo.RegisteredTo,
							ContactName = "Trial User",
							ContactEmail = "N/A",
							ContactNumber = "N/A",
							ValidUntil = trialInfo.SupportEnds,
							ProductType = LicenseProductType.Both,
							MaxUsers = int.Parse(trialInfo.TotalLicenses),
							IsMachine = false,
							IsConcurrent = false,
							LicenseType = "Trial",
							Mode = LicenseModeType.Trial,
							ActivationCode = null,
							Signature = null
						};
						theList.Add(trialLicense);
					}
				}
				else if (_modeController.IsLegacyLicense)
				{
					var awsInfo = _modeController.GetInfo().FirstOrDefault();
					if (awsInfo != null)
					{
						var awsLicense = new License
						{
							Organization = awsInfo.RegisteredTo,
							ContactName = "Legacy License User",
							ContactEmail = "N/A",
							ContactNumber = "N/A",
							ValidUntil = awsInfo.SupportEnds,
							ProductType = LicenseProductType.Both,
							MaxUsers = int.Parse(awsInfo.TotalLicenses),
							IsMachine = false,
							IsConcurrent = false,
							LicenseType = "Legacy",
							Mode = LicenseModeType.Legacy,
							ActivationCode = null,
							Signature = null
						};
						theList.Add(awsLicense);
					}
				}
			}
			
			return theList.ToList<ILicense>();
		}

		/// <summary>
		/// Deletes from the database only when a stored license exists, but always asks the
		/// controller to drop the id, which is what lets RefreshLicenses delete blindly. During the
		/// first Initialize the controller is still null, so only the database delete happens.
		/// </summary>
		public void Delete(string userId, string id)
		{
			var license = GetById(userId, id);
			if (license != null)
			{
				_logManager.Info("Deleting license Id: " + id + " for " + license.Organization);
				_prouDatabaseManager.Delete<License>(id);
			}
			_modeController?.DeleteLicenseById(id);
		}

		/// <summary>
		/// Steps run in order: decode, expiry check, duplicate check against GetAll, signature and
		/// activation check, then hand-off to the controller and user purge. Each check throws
		/// LicenseException before anything is stored, except a duplicate with ignoreException set,
		/// which returns null.
		/// </summary>
		public ILicense Add(string licenseCode, bool ignoreException = false)
		{
			var license = ConvertLicenseCode(licenseCode);
			_logManager.Debug("Valid Until is: " + license.ValidUntil);

			var culture = new System.Globalization.CultureInfo("en-US");
			// ValidUntil is read as en-US text and compared with local time; a license past that
			// moment is rejected unless its LicenseType is exactly "Perpetual".
			var validDate = Convert.ToDateTime(license.ValidUntil, culture);
			
			if (DateTime.Now.CompareTo(validDate) > 0 && license.LicenseType != "Perpetual")
			{
				throw new LicenseException("This license has expired.");
			}
			
			long longTotalCountDontCareHere;
			var theList = GetAll(null, out longTotalCountDontCareHere);
			
			// Duplicates are found by comparing the raw base64 code that ConvertLicenseCode keeps
			// on the object; entries synthesized by GetAll are not given a raw code.
			if (theList.Any(exLic => exLic.RawLicense == license.RawLicense))
			{
				if (ignoreException)
				{
					_logManager.Debug("LicenseManager.Add found matching rawlicense and ignoreException is true, so just returning null");
					return null;
				}

				throw new LicenseException("This license has already been added.");
			}

			// Throws LicenseException on a bad signature or a wrong activation code, or when the
			// license can't be verified, before the mode controller sees the license.
			if (!VerifyServerLicense(license))
			{
				throw new LicenseException("Unable to verify the license.");
			}

			// ConvertLicenseCode builds a concrete License, so this cast matches the type the
			// controller's AddLicense takes.
			License licenseToAdd = (ProfileUnity.Public.Entities.License)license;
			var licenseAdded = _modeController.AddLicense(licenseToAdd);

			// A null result from the controller means nothing was added, so existing and failed
			// users are left alone.
			if (licenseAdded != null)
			{
				LicenseUserPurge(licenseAdded,theList);
			}
			else
			{
				_logManager.Debug("LicenseManager.Add licenseAdded == null, will not purge");
			}
			
			return licenseAdded;
		}
		#endregion

		#region ILicenseFileManager
		public string GetActivationCode()
		{
			var activationGenerator = new ActivationCodeGenerator();

			// Because && binds tighter than ||, a new code is generated when the stored key is
			// empty, or when the server is standalone and the stored key differs from a freshly
			// generated one. A clustered node keeps any non-empty stored key. The new key is saved
			// so later calls and verification see it.
			if (string.IsNullOrEmpty(Settings.ActivationKey) || IsStandalone && Settings.ActivationKey != activationGenerator.Generate())
			{
				Settings.ActivationKey = activationGenerator.Generate();
				_logManager.Debug("Generating new activation code.");

				Settings.Save(DatabaseKeyName.ProuLicenseSettings);
			}
			
			_logManager.Debug("License activation code retrieved: {0}", Settings.ActivationKey);
			return Settings.ActivationKey;
		}

		/// <summary>
		/// Either adds a valid license code or removes it if it is present.
		/// </summary>
		/// <param name="licenseCode">The license code to add or remove.</param>
		/// <param name="add">The flag which states we are aiding a provided license.</param>
		public void RefreshLicenses(string licenseCode, bool add)
		{
			if (add)
			{
				// ignore errors when initializing - to deal with the potential timing issue
				// between message queue and license delivery via ProUService query
				Add(licenseCode, true);
			}
			else 
			{
				_logManager.Info("License::LicenseManager::RefreshLicenses => about to delete license");
				// Just do a blind remove...don't care if it exists.
				Delete(null, licenseCode);
			}
		}

		public bool ClientStatusPing(LicenseUser user, DateTime timeStamp)
		{
			// Waits up to 30 seconds for Initialize to create the controller before forwarding the
			// ping.
			SpinWait.SpinUntil(() => _modeController != null, 30 * 1000);
			return _modeController.ClientStatusPing(user, timeStamp);
		}
		#endregion

		/// <summary>
		/// Converts the license code into a human readable license code.
		/// </summary>
		/// <param name="licenseCode">The license code to convert.</param>
		/// <returns>A license object.</returns>
		public ILicense ConvertLicenseCode(string licenseCode)
		{
			_logManager.Info("Converting license code to xml.");
			IEnumerable<License> licenseDetails = null;
			try
			{
				
				// The code is base64 text whose bytes are UTF-8 XML; bad base64 or malformed XML
				// lands in the catch and becomes the "-1" LicenseException.
				var licenseCodeBinary = Convert.FromBase64String(licenseCode);
				var licenseXmlDoc = XDocument.Parse(Encoding.UTF8.GetString(licenseCodeBinary));
				
				// Not trial
				if (licenseXmlDoc.Root.Element("activationCode")?.Value == null)
				{
					// Each from clause joins over one element name, so the query yields a result
					// only if every listed element exists under a license element; a missing one
					// leaves the sequence empty and leads to the "-2" error below. Only an
					// activationCode that is a direct child of the root selects the trial branch.
					licenseDetails = from lic in licenseXmlDoc.Descendants("license")
									from orgNode in lic.Descendants("organization")
									from contactNameNode in lic.Descendants("contactName")
									from contactEmailNode in lic.Descendants("contactEmail")
									from contactNumNode in lic.Descendants("contactNumber")
									from validUntilNode in lic.Descendants("validUntil")
									from licVersionNode in lic.Descendants("licenseVersion")
									from maxUsersNode in lic.Descendants("maxUsers")
									from licenseComputerNode in lic.Descendants("licenseComputer")
									from licenseConcurrentNode in lic.Descendants("licenseConcurrent")
									from licTypeNode in lic.Descendants("licenseType")
									from sigNode in lic.Descendants("signature")
									select new License
									{
										// The licenseComputer and licenseConcurrent texts decide
										// both the two flags and the Mode, and maxUsers must parse
										// as an integer.
										Organization = orgNode.Value,
										ContactName = contactNameNode.Value,
										ContactEmail = contactEmailNode.Value,
										ContactNumber = contactNumNode.Value,
										ValidUntil = validUntilNode.Value,
										ProductType = MapProductType(licVersionNode.Value),
										MaxUsers =  int.Parse(maxUsersNode.Value),
										IsMachine = ParseYesNo(licenseComputerNode.Value),
										IsConcurrent = ParseYesNo(licenseConcurrentNode.Value),
										LicenseType = licTypeNode.Value,
										Mode = MapModeType(licenseComputerNode.Value, licenseConcurrentNode.Value),
										Signature = sigNode.Value
									};
				}
				else
				{   // Is a trial
					// Same join as above plus activationCode, whose text is later compared with
					// this server's activation code during verification.
					licenseDetails = from lic in licenseXmlDoc.Descendants("license")
						from orgNode in lic.Descendants("organization")
						from contactNameNode in lic.Descendants("contactName")
						from contactEmailNode in lic.Descendants("contactEmail")
						from contactNumNode in lic.Descendants("contactNumber")
						from validUntilNode in lic.Descendants("validUntil")
						from licVersionNode in lic.Descendants("licenseVersion")
						from maxUsersNode in lic.Descendants("maxUsers")
						from licenseComputerNode in lic.Descendants("licenseComputer")
						from licenseConcurrentNode in lic.Descendants("licenseConcurrent")
						from licTypeNode in lic.Descendants("licenseType")
						from actCodeNode in lic.Descendants("activationCode")
						from sigNode in lic.Descendants("signature")
						select new License
						{
							Organization = orgNode.Value,
							ContactName = contactNameNode.Value,
							ContactEmail = contactEmailNode.Value,
							ContactNumber = contactNumNode.Value,
							ValidUntil = validUntilNode.Value,
							ProductType = MapProductType(licVersionNode.Value),
							MaxUsers =  int.Parse(maxUsersNode.Value),
							IsMachine = ParseYesNo(licenseComputerNode.Value),
							IsConcurrent = ParseYesNo(licenseConcurrentNode.Value),
							LicenseType = licTypeNode.Value,
							Mode = MapModeType(licenseComputerNode.Value, licenseConcurrentNode.Value),
							ActivationCode = actCodeNode.Value,
							Signature = sigNode.Value
						};
				}
			}
			catch (Exception error)
			{
				LicenseException licExc = new LicenseException("Invalid license format, unable to parse correctly-1.");
				_logManager.Error(error, "Convert Lic Code");
				throw licExc;
			}

			// The query is deferred, so the projection, with its int.Parse of maxUsers, runs at
			// this FirstOrDefault call; when several elements share a name, the first combination
			// wins.
			var license = licenseDetails.FirstOrDefault();
			if (license == null)
			{
				LicenseException lex = new LicenseException("Invalid license format, unable to parse correctly-2.");
				_logManager.Error(lex, "Convert Lic Code 2");
				throw lex;
			}
			
			// Keeps the original base64 text so Add can detect a license added twice.
			license.RawLicense = licenseCode;
			_logManager.Info("Successfully converted license code to object.");
			return license;
		}

		/// <summary>
		/// For license manager, returns 1 when init is complete
		/// </summary>
		public long IsInitialized
		{
			// Interlocked.Read gives an untorn 64-bit read even in a 32-bit process.
			get { return Interlocked.Read(ref _isInitialized); }
		}

		/// <summary>
		/// Logout needs no work in this manager.
		/// </summary>
		public void HandleLogoutRequest(LicenseUser user)
		{
		}

		public bool HandleLoginRequest(LicenseUser user)
		{
			// Every login is accepted here.
			return true;
		}

		/// <summary>
		/// Sleeps between 0 and 25 seconds until the license manager is initialized.
		/// </summary>
		private void ParkAndWait()
		{
			// SpinUntil returns false on timeout, but the result is ignored, so callers continue
			// either way.
			SpinWait.SpinUntil(() => IsInitialized > 0, 25 * 1000);
		}

		private void Initialize(bool runValidation = true)
		{
			try
			{
				_logManager.Info("Initializing License Manager...");
				
				long totalCountLic;
				// On the first start _modeController is still null, so GetAll returns only stored
				// licenses and synthesizes no entry.
				var existing = GetAll(null,out totalCountLic);
				
				long totalCountUser;
				var existingLicUsers = GetAllUsersNotDeleted(null,out totalCountUser);
				
				_logManager.Info($"License Info-> Existing: {existing.Count}, UserCount: {existingLicUsers.Count}, StandAlone: {IsStandalone}, StandaloneHaMode: {IsStandaloneHaMode}");
				
				// Validation runs only when requested, when at least one license is stored, and
				// for standalone or standalone-HA setups; other clustered nodes pass stored
				// licenses through unchecked.
				if (runValidation && existing.Count >= 1)
				{
					if (IsStandaloneHaMode || IsStandalone)
					{
						_logManager.Info("Verifying License 1");
						ILicense badLicense = null;
						foreach (var license in existing)
						{
							//If a license fails we want to drop it from the collection of active licenses.
							//This will ensure that the server starts.
							try
							{

								_logManager.Info("Verifying License");

								if (!VerifyServerLicense(license))
								{
									// A false result is turned into a LicenseException so that
									// both failure paths share the handling below.
									throw new LicenseException("Unable to verify the license.");
								}
							}
							catch (LicenseException exc)
							{
								_logManager.Warn(exc, "Lic Init");
								
								_logManager.Info("Licensing::LicenseManager::Initialize => Verification of license failed. " + license.Id);
								// Delete removes the license from the database, DeleteAllUsers
								// then clears every license user, and the loop stops, so at most
								// one license is dropped per start.
								Delete(null,license.Id);
								badLicense = license;

								//Remove all users since the verification failed.
								DeleteAllUsers();
								break; //no need to remove more then one license
							}
						}
					
						if (badLicense != null)
						{
							// Removing it from the in-memory list keeps the rejected license away
							// from the new controller.
							existing.Remove(badLicense);
						}
					}
				}
				// A new controller is built on every Initialize with the configured DaysToKeep,
				// then loaded with the surviving licenses, the active users and the deployment
				// path.
				_modeController = new ModeManagerController(_logManager, _prouDatabaseManager, _rabbitMqManager, Settings.DaysToKeep);
				_modeController.Initialize(existing, existingLicUsers.Cast<LicenseUser>(), _activeDirectoryProuSettings.DeploymentPath);

				// Incremented only after the controller initializes without throwing; this is the
				// value ParkAndWait waits for.
				Interlocked.Increment(ref _isInitialized);
				
				if (_state == ManagerState.Error)
				{
					_state = ManagerState.Loaded;
					StateChange?.Invoke(this, _state);
				}
				
			}
			catch (AmazonLicenseException e)
			{
				_logManager.Error(e, "Lic Init 2");
				_state = ManagerState.Error;
				StateChange?.Invoke(this, _state); 
			}
			catch (Exception e)
			{
				// Other errors are only logged and leave the state unchanged; if the failure came
				// before the counter increment, callers waiting on IsInitialized time out.
				_logManager.Error(e, "Lic Init 3");
			}
		}

		/// <summary>
		/// Gets the raw license from the mode controller.
		/// </summary>
		private string GetLicense()
		{
			// Requires an initialized controller.
			return _modeController.RawLicense();
		}

		/// <summary>
		/// Maps the license mode type to the license
		/// </summary>
		/// <param name="isMachine">The string representation whether or not this is machine based.</param>
		/// <param name="isConcurrent">The string representation whether or not this is concurrent based.</param>
		/// <returns>The license mode type enumeration value.</returns>
		private static LicenseModeType MapModeType(string isMachine, string isConcurrent)
		{
			// Machine wins over concurrent: both "Yes" gives Machine, only concurrent "Yes" gives
			// Concurrent, and neither gives User.
			if (ParseYesNo(isMachine))
			{
				return LicenseModeType.Machine;
			}

			if (ParseYesNo(isConcurrent))
			{
				return LicenseModeType.Concurrent;
			}

			return LicenseModeType.User;
		}

		/// <summary>
		/// Maps the product type of the license
		/// </summary>
		/// <param name="productType">The product type of theh license.</param>
		/// <returns>The open enumeration product type.</returns>
		private static LicenseProductType MapProductType(string productType)
		{
			// Names are matched exactly and case-sensitively; anything else, including different
			// spacing or case, maps to Unknown.
			if (productType == "ProfileUnity")
			{
				return LicenseProductType.ProfileUnity;
			}

			if (productType == "DIA")
			{
				return LicenseProductType.Dia;
			}

			if (productType == "ProfileUnity+DIA")
			{
				return LicenseProductType.Both;
			}

			return LicenseProductType.Unknown;
		}

		/// <summary>
		/// Parses the string value as to whether or not it has Yes in it.
		/// </summary>
		/// <param name="yesNo">The string value which indicates the yes or no value.</param>
		/// <returns>True for Yes, false otherwise.</returns>
		private static bool ParseYesNo(string yesNo)
		{
			// The comparison is exact and case-sensitive, so "yes" or "YES" counts as false.
			return yesNo == "Yes";
		}

		/// <summary>
		/// Verifies a given license code.
		/// </summary>
		/// <param name="licenseModel">The license to verify.</param>
		private bool VerifyServerLicense(ILicense licenseModel)
		{
			// Returns true only when the signature verifies against the embedded certificate's
			// public key and the activation code is absent or equal to this server's. It throws
			// LicenseException for a bad signature, a wrong code or a cryptographic error, and
			// returns false for a null license or when no certificate or RSA key is found.
			if (licenseModel == null)
			{
				return false;
			}

			System.IO.Stream stream = null;
			try
			{
				var license = licenseModel;

				var signature = Convert.FromBase64String(license.Signature);
				// The public key comes from a certificate embedded as a resource in this assembly.
				stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ProfileUnity.Licensing" + ".pfa.crt");

				if (stream != null)
				{
					var cert = new byte[stream.Length];
					stream.Read(cert, 0, cert.Length);

					var rsaProvider = X509CertificateLoader.LoadCertificate(cert).PublicKey.GetRSAPublicKey();

					if (rsaProvider != null)
					{
						var verificationData = GetVerificationBytes(license);

						// The scheme is RSA with SHA-1 and PKCS#1 v1.5 padding over the bytes from
						// GetVerificationBytes; changing any of these rejects every license signed
						// the existing way.
						if (!rsaProvider.VerifyData(verificationData, signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
						{
							throw new LicenseException("License signature verification failed. Invalid license data.");
						}

						// GetActivationCode may generate and save a new key, so verification can
						// change the stored settings.
						var activationCodeCheck = GetActivationCode();
						_logManager.Debug("Comparing activation codes, License: " + license.ActivationCode + " to Computer " + activationCodeCheck);
						// A license without an activation code is accepted on any server; one with
						// a code must match exactly.
						if (license.ActivationCode == null || license.ActivationCode == activationCodeCheck)
						{
							return true;
						}
						else
						{
							throw new LicenseException("Invalid activation code.");
						}
					}
				}
				
				// Reached only when the resource or its RSA key is missing, after which the method
				// returns false.
				_logManager.Error("Unable to find public key certificate in current assembly. Potentially invalid build. Please contact support@vendor.example about this issue.");
			}
			catch (CryptographicException cryptoExc)
			{
				_logManager.Error("Cryptographic error when verifying ProfileUnity license. Error: " + cryptoExc.Message);
				throw new LicenseException("Cryptographic error when verifying ProfileUnity license. Error:" + cryptoExc.Message);
			}
			finally
			{
				// The stream is closed on every path out of the method.
				if (stream != null)
				{
					stream.Close();
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the verification byte buffer from a given license.
		/// </summary>
		/// <param name="license">The license to get the buffer for.</param>
		/// <returns>The buffer containing the license data.</returns>
		private static byte[] GetVerificationBytes(ILicense license)
		{
			// The signed data is whatever License.ToString returns, encoded as UTF-8, so any
			// change to that string's format makes stored signatures fail to verify.
			var licenseData = license.ToString();
			
			return Encoding.UTF8.GetBytes(licenseData);
		}

		private void LicenseUserPurge(ILicense licenseAdded, IEnumerable<ILicense> existingLicenses)
		{
			// The new license is compared with the existing license that has the latest
			// ValidUntil. Example: if that license allows 500 concurrent users, adding a 250-user
			// concurrent license or a 1000-user machine license deletes all LicenseUser records,
			// while a 1000-user concurrent license keeps them. Failed-user records are cleared in
			// every case.
			_logManager.Debug("LicenseManager.LicenseUserPurge");
			
			// ValidUntil texts are parsed as en-US dates to pick the newest.
			var last = existingLicenses.OrderByDescending(x => DateTime.Parse(x.ValidUntil, System.Globalization.CultureInfo.GetCultureInfo("en-US"))).FirstOrDefault();

			_logManager.Debug($"LicenseManager.LicenseUserPurge add.MaxUsers:{licenseAdded?.MaxUsers} last.MaxUsers:{last?.MaxUsers} added.Mode:{licenseAdded?.Mode} last.Mode:{last?.Mode}");
			
			if (licenseAdded.MaxUsers < last.MaxUsers || licenseAdded.Mode != last.Mode)
			{
				_logManager.Debug("LicenseManager.LicenseUserPurge deleteall LicenseUser");
				_prouDatabaseManager.DeleteAll<LicenseUser>();
			}
			
			_logManager.Debug("LicenseManager.LicenseUserPurge deleteall FailedLicenseUser");
			_prouDatabaseManager.DeleteAll<FailedLicenseUser>();
		}
	}
}
