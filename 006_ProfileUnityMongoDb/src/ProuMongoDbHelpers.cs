/*
 * Reads and rewrites the MongoDB YAML configuration, imports certificates, and finds the installed
 * mongod version. The config path always comes from the database manager: GetConfigFile
 * deserializes that file, and UpdateConfigurationCertification changes its tls or ssl certificate
 * selector, then stops the service, replaces the file through SaveConfigFile and starts the
 * service again. DatabaseVersion takes the executable path from the service's registry ImagePath
 * and parses the file's version, returning null on each failure instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

using Microsoft.Win32;
using System.Diagnostics;
using System.Security;

namespace ProfileUnity.Mongo.Db
{
	/// <summary>
	/// The ProuMongoDbHelpers class provides methods to read and update the MongoDB configuration file,
	/// to import certificates, and to read the version of the installed MongoDB service.
	/// </summary>
	public class ProuMongoDbHelpers : IProuMongoDbHelpers
	{
		private const string CFG_FILE_NAME = "mongod.cfg";
		private const string SERVICE_NAME = "MongoDB";
		/// <summary>
		/// Captures the path up to mongod.exe with optional quotes around it, so an ImagePath that
		/// has quotes and trailing arguments still matches.
		/// </summary>
		private static readonly Regex _exePathRegex = new Regex("\"{0,1}(.*mongod.exe)\"{0,1}", RegexOptions.IgnoreCase);

		private readonly ILogManager _logManager;
		private readonly IProuDatabaseManager _prouDatabaseManager;
		private readonly ICertificateManager _certificateManager;

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="logManager"></param>
		/// <param name="prouDatabaseManager"></param>
		/// <param name="certificateManager"></param>
		public ProuMongoDbHelpers(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, ICertificateManager certificateManager)
		{
			_logManager = logManager;
			_prouDatabaseManager = prouDatabaseManager;
			_certificateManager = certificateManager;
		}

		/// <summary>
		/// Changes Mongo certification, overwriting existing encryption configuration.
		/// </summary>
		/// <param name="newCertificate"></param>
		/// <param name="password"></param>
		/// <returns>an object representing the flavor of encryption that is now in use</returns>
		public EncryptionConfiguration UpdateConfigurationCertification(byte[] newCertificate, SecureString password)
		{
			_logManager.Info($"ProuMongoDbHelpers UpdateConfigurationCertification newCertificate");
			// A null or empty certificate leaves the thumbprint null, which clears the selector
			// below instead of importing anything.
			var newThumbprint = newCertificate == null || !newCertificate.Any() ? null : _certificateManager.AddCertificate(newCertificate, password);
			_logManager.Info($"ProuMongoDbHelpers newThumbprint {newThumbprint}");
			var mongoConfig = GetConfigFile();
			// Only a config that already has a tls or ssl section is rewritten; otherwise nothing
			// is touched and None is returned.
			if (mongoConfig.Net != null && (mongoConfig.Net.Tls != null || mongoConfig.Net.Ssl != null))
			{
				if (mongoConfig.Net.Tls != null)
				{
					// The selector takes the form thumbprint=<value> of the certificate just
					// added.
					mongoConfig.Net.Tls.CertificateSelector = newThumbprint == null ? null : $"thumbprint={newThumbprint}";
				}
				if (mongoConfig.Net.Ssl != null)
				{
					mongoConfig.Net.Ssl.CertificateSelector = newThumbprint == null ? null : $"thumbprint={newThumbprint}";
				}
				var mongoCfgFilePath = _prouDatabaseManager.GetConfigurationFilePath();
				_logManager.Info($"ProuMongoDbHelpers UpdateConfigurationCertification _prouDatabaseManager.GetConfigurationFilePath() {mongoCfgFilePath}");
				// The service is stopped before the file is deleted and rewritten, and started
				// only after the new file is on disk, so it starts with the new selector.
				_prouDatabaseManager.ServiceStop();
				if (File.Exists(mongoCfgFilePath))
				{
					File.Delete(mongoCfgFilePath);
				}
				_logManager.Info($"ProuMongoDbHelpers UpdateConfigurationCertification.SaveConfigFile");
				_logManager.Info($"ProuMongoDbHelpers UpdateConfigurationCertification mongoConfigCertificateSelector: {mongoConfig.Net.Tls?.CertificateSelector}");
				SaveConfigFile(mongoConfig, mongoCfgFilePath);
				_prouDatabaseManager.ServiceStart();
				return EncryptionConfiguration.Encrypted;
			}
			return EncryptionConfiguration.None;
		}

		/// <summary>
		/// Retrieves the Mongo Db config file from the Windows Server location.
		/// </summary>
		/// <returns>the Mongo Db config file</returns>
		public MongoConfigFile GetConfigFile()
		{
			MongoConfigFile mongoConfigFile = null;

			var configFilePath = _prouDatabaseManager.GetConfigurationFilePath();
			// An empty path raises ArgumentException here, outside the try block, so it is not
			// wrapped as InvalidDataException.
			if (string.IsNullOrEmpty(configFilePath))
			{
				throw new ArgumentException($@"GetConfigFile was unable to find Mongo configuration directory. Parameter configFilePath: ""{configFilePath}"", configFilePath: ""{configFilePath}""");
			}

			_logManager.Info($"ProuMongoDbHelpers GetConfigFile mongoDirectory: configFilePath=={configFilePath}");
			try
			{
				// A missing file and a YAML error are both rethrown as InvalidDataException that
				// carries the original message.
				if (!File.Exists(configFilePath))
				{
					throw new FileNotFoundException(CFG_FILE_NAME);
				}
				var text = File.ReadAllText(configFilePath);
				var input = new StringReader(text);
				// Keys are read in camel case and unknown keys are ignored, so settings not
				// modeled by MongoConfigFile are lost when UpdateConfigurationCertification saves
				// the object again.
				var deserializer = new DeserializerBuilder().WithNamingConvention(new CamelCaseNamingConvention()).IgnoreUnmatchedProperties().Build();
				mongoConfigFile = deserializer.Deserialize<MongoConfigFile>(input);
			}
			catch (Exception ex)
			{
				_logManager.Error($"Exception occurred attempting to deserialize config file as yaml, Reason: " + ex.Message);
				throw new InvalidDataException("The Mongo config file is missing or invalid (1): " + ex.Message);
			}
			return mongoConfigFile;
		}

		/// <summary>
		/// Imports ProfileUnity License Certificate through the certificate manager.
		/// </summary>
		/// <param name="newCertificate"></param>
		/// <param name="password"></param>
		public void ImportLicenseCertificate(byte[] newCertificate, SecureString password)
		{
			if (newCertificate == null || !newCertificate.Any())
				throw new ArgumentException("newCertificate attribute cannot be null when importing a certificate.");
			_certificateManager.AddCertificate(newCertificate, password);
		}

		/// <summary>
		/// Saves the Mongo config to disk.
		/// </summary>
		/// <param name="config"></param>
		/// <param name="configFilePath"></param>
		private void SaveConfigFile(MongoConfigFile config, string configFilePath)
		{
			// OmitNull drops null members, so a selector cleared to null is left out of the
			// written YAML instead of written as an empty value.
			var serializer = new SerializerBuilder().WithNamingConvention(new CamelCaseNamingConvention()).ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build();
			var yaml = serializer.Serialize(config);
			File.WriteAllText(configFilePath, yaml);
			_logManager.Debug($"Mongo SaveConfigFile yaml: " + yaml);
		}

		/// <summary>
		/// Reads ImagePath from the MongoDB service key and expands environment variables; a
		/// missing key or value throws inside the try, is logged, and leaves an empty string.
		/// </summary>
		private string GetMongoExecutablePath()
		{
			var service = @"SYSTEM\CurrentControlSet\Services\MongoDB";
			RegistryKey localmachine = Registry.LocalMachine;
			var val = "";
			try
			{
				using (RegistryKey serviceKey = localmachine.OpenSubKey(service))
				{
					val = serviceKey.GetValue("ImagePath").ToString();
					serviceKey.Close();
				}
			}
			catch (Exception e)
			{
				_logManager.Error($"GetExecutablePath-> exception: {e.Message}");
			}
			_logManager.Info($"GetExecutablePath-> finished registry check - value is {val}");

			return Environment.ExpandEnvironmentVariables(val);
		}

		/// <summary>
		/// Gets the Database Version
		/// </summary>
		public Version DatabaseVersion
		{
			get
			{
				Version versionFound = null;
				string filePath;

				_logManager.Info($"DatabaseVersion Begin");

				System.ServiceProcess.ServiceController sc = null;
				try
				{
					// Only an exception from the constructor ends the lookup here; the controller
					// is not queried further.
					sc = new System.ServiceProcess.ServiceController(SERVICE_NAME);
				}
				catch (Exception ex)
				{
					_logManager.Warn("Error trying to retrieve the MongoDB service. Message: " + ex.Message);
				}

				if (sc == null)
				{
					return null;
				}

				// An empty path from a failed registry read does not match, so null is returned.
				var match = _exePathRegex.Match(GetMongoExecutablePath());
				if (!match.Success)
				{
					return null;
				}

				// match.Value keeps the quotes, so "C:\m\bin\mongod.exe" --config c.cfg gives the
				// quoted path, and stripping the quotes leaves C:\m\bin\mongod.exe.
				filePath = Environment.ExpandEnvironmentVariables(match.Value).Replace("\"", "");
				try
				{
					_logManager.Info($"DatabaseVersion Service path: {filePath}");
					var versionText = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
					_logManager.Info($"DatabaseVersion Service version found: {versionText}");
					// A null or non-numeric FileVersion makes the Version constructor throw, which
					// is logged and turned into a null result.
					versionFound = new Version(versionText);
				}
				catch (Exception ex)
				{
					_logManager.Warn($"DatabaseVersion failed: {ex.Message}");
					return null;
				}
				return versionFound;
			}
		}
	}
}
