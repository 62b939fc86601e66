/*
 * Exposes REST endpoints that list, read, delete and create group policy objects under the
 * caller's Windows credentials. The read and delete routes impersonate the caller and hand the
 * work to the GPO manager, returning display name and id pairs. Creation first turns the posted
 * options into a backup model, filling in encrypted credentials, a queue connection string and
 * path placeholders. It then writes a template to a temporary directory and runs the GPO utility
 * command through create, link and import, in that order. Exceptions raised inside each route's
 * try block come back as error messages rather than escaping.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using GARRETEC.Public;
using GARRETEC.Public.Extensions;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Gpo;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Commands.GpoUtility;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.GroupPolicy;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using Enums = ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Controllers.Api
{
	[ApiController, Route("api/[controller]")]
	public class GpoController : ApiControllerBase
	{
		private readonly IActiveDirectoryManager _activeDirectoryManager;
		private readonly ICloudCredentialManager _cloudCredentialManager;
		private readonly ICommandFactory _commandFactory;
		private readonly IGpoManager _gpoManager;
		private readonly IImpersonationFactory _impersonationFactory;
		private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
		private readonly IMessageQueuingManager _messageQueuingManager;

		public GpoController(IActiveDirectoryManager activeDirectoryManager, ICloudCredentialManager cloudCredentialManager, 
			ICommandFactory commandFactory, IGpoManager gpoManager, 
			IImpersonationFactory impersonationFactory, ILogManager logManager, 
			IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IMessageQueuingManager messageQueuingManager,
			IRoleManager roleManager, ISessionManager sessionManager,
			IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
		{
			_activeDirectoryManager = activeDirectoryManager;
			_cloudCredentialManager = cloudCredentialManager;
			_commandFactory = commandFactory;
			_gpoManager = gpoManager;
			_impersonationFactory = impersonationFactory;
			_messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
			_messageQueuingManager = messageQueuingManager;
		}

		[HttpDelete("{id}")]
		public WebMessage DeleteGpo([FromRoute] string id)
		{
			var wm = CreateSuccessMessage();
			try
			{
				// Only Windows credentials can be impersonated, so any other credential type, or
				// none at all, throws here and the catch below turns it into an error message.
				if (GetCurrentCredentials() is not IWindowsCredentials credential)
				{
					throw new InvalidCredentialException("You do not have valid Windows credentials to perform this.");
				}
				_logger.Debug("Deleting GPO by ID {0}.", id);
				// The impersonator is disposed at the end of the try block, after the delete has
				// run under the caller's identity.
				using var impersonator = _impersonationFactory.Create(credential);
				impersonator.Impersonate(token =>
				{
					_gpoManager.Delete(id);
				});
			}
			catch (Exception e)
			{
				wm = CreateErrorMessage(e);
			}
			return wm;
		}

		[HttpGet("{id}")]
		public WebMessage GetGpo([FromRoute] string id)
		{
			var wm = CreateSuccessMessage();
			try
			{
				if (GetCurrentCredentials() is not IWindowsCredentials credential)
				{
					throw new InvalidCredentialException("You do not have valid Windows credentials to perform this.");
				}
				_logger.Debug("Retrieving GPO by ID {0}.", id);
				using var impersonator = _impersonationFactory.Create(credential);
				impersonator.Impersonate(token =>
				{
					var gpo = _gpoManager.SearchById(id);
					if (gpo == null)
					{
						// The lambda assigns the captured wm, so a missing GPO replaces the
						// success message with a not-found error naming the id, and the early
						// return leaves Tag unset.
						wm = CreateErrorMessage(ProfileUnity.Localization.Properties.Res.GpoNotFoundById, id);
						return;
					}
					wm.Tag = new ProfileUnityGpoBackup
					{
						DisplayName = gpo.DisplayName,
						Id = gpo.Id
					};
				});
			}
			catch (Exception e)
			{
				wm = CreateErrorMessage(e);
			}
			return wm;
		}

		[HttpGet("")]
		public WebMessage GetGpos()
		{
			var wm = CreateSuccessMessage();
			try
			{
				_logger.Debug("Retrieving all GPOs.");
				if (GetCurrentCredentials() is not IWindowsCredentials credential)
				{
					throw new InvalidCredentialException("You do not have valid Windows credentials to perform this.");
				}
				using var impersonator = _impersonationFactory.Create(credential);
				impersonator.Impersonate(token =>
				{
					// Each GPO is reduced to its display name and id, and ToList runs the query
					// inside the impersonation so the directory is read as the caller.
					var gpos = _gpoManager.GetAll().Select(gpo => new ProfileUnityGpoBackup
					{
						DisplayName = gpo.DisplayName,
						Id = gpo.Id
					}).ToList();
					_logger.Debug("Found {0} GPOs.", gpos.Count);
					wm.Tag = gpos;
				});
			}
			catch (Exception e)
			{
				wm = CreateErrorMessage(e);
			}
			return wm;
		}

		[HttpPost("")]
		public WebMessage PostGpo([FromBody]GpoOptions gpoOptions)
		{
			var wm = CreateSuccessMessage();
			try
			{
				_logger.Info("Posting GPO to domain controller '{0}'.", EnvironmentUtility.DomainName);
				if (GetCurrentCredentials() is not IWindowsCredentials credential)
				{
					throw new InvalidCredentialException("You do not have valid Windows credentials to perform this.");
				}
				if (gpoOptions == null)
				{
					return null;
				}
				// An empty name falls back to ProfileUnity, and a new GUID is always appended, so
				// a name of Sales becomes Sales.<new guid> and two posts with the same name still
				// differ.
				if (gpoOptions.DisplayName.IsEmpty()) gpoOptions.DisplayName = "ProfileUnity";
				gpoOptions.DisplayName += "." + Guid.NewGuid();

				var backup = UpdateVariables(gpoOptions);
				Gpo gpo;
				// The template exists only while this block runs, so the import step, which reads
				// it, has to finish before the directory is disposed.
				using (var tempDir = new DisposableDirectory())
				{
					// Permissions are widened before the template is written so that the utility
					// process, which runs under the caller's account, can read the directory.
					DirectoryUtility.GiveEverybodyReadWrite(tempDir.FullName);
					_gpoManager.PrepareProfileUnityTemplate(tempDir.FullName, backup);
					string output;
					// An interactive process passes the username, password and domain to the
					// utility. Otherwise the caller is impersonated and the impersonator itself is
					// handed to RunAs.
					if (Environment.UserInteractive)
					{
						output = _commandFactory.CreateGpoUtilityCommand().Create()
							.WithDisplayName(backup.DisplayName)
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(credential.Username, credential.Password, credential.Domain)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
						// Create must run first, because its parsed output supplies the id that
						// both Link and Import target.
						gpo = ConvertGpoOutputToObject(output);
						_commandFactory.CreateGpoUtilityCommand().Link()
							.WithId(gpo.Id)
							.WithOu(backup.Ou.ToLower().Replace("ldap://", ""))
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(credential.Username, credential.Password, credential.Domain)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
						_commandFactory.CreateGpoUtilityCommand().Import()
							.WithId(gpo.Id)
							.WithDir(tempDir.FullName)
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(credential.Username, credential.Password, credential.Domain)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
					}
					else
					{
						// Gotta make sure we're impersonating the correct user
						using var impersonator = _impersonationFactory.Create(credential);
						output = _commandFactory.CreateGpoUtilityCommand().Create()
							.WithDisplayName(backup.DisplayName)
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(impersonator)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
						gpo = ConvertGpoOutputToObject(output);
						_commandFactory.CreateGpoUtilityCommand().Link()
							.WithId(gpo.Id)
							.WithOu(backup.Ou.ToLower().Replace("ldap://", ""))
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(impersonator)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
						_commandFactory.CreateGpoUtilityCommand().Import()
							.WithId(gpo.Id)
							.WithDir(tempDir.FullName)
							.WithDebug(_logger.LogLevel.GetLogLevel(), _logger.LogPath)
							.RunAs(impersonator)
							.ExpectOutput(Enums.LogLevel.Info)
							.Run();
						_logger.Info("GpoModule::PostGpo => Starting Impersonation");
					}
				}
				// The tag carries the name and id parsed from the create step's output.
				wm.Tag = gpo;
			}
			catch (Exception ex)
			{
				_logger.Error("GpoModule::PostGpo -> " + ex.Message);
				_logger.Error(ex);
				wm = CreateErrorMessage(ex);
			}
			return wm;
		}

		/// <summary>
		/// Pulls the display name and id out of the utility's text output using named regex groups.
		/// Output that does not match yields a backup whose name and id are left unset.
		/// </summary>
		private ProfileUnityGpoBackup ConvertGpoOutputToObject(string output)
		{
			_logger.Debug("Raw GPO Output: " + output);
			var match = RegexUtility.GpoUtilityCommandOutput.Match(output);
			if (match.Success)
			{
				var dn = match.Groups["DisplayName"].Value;
				var id = match.Groups["Id"].Value;
				_logger.Debug("dn: {0}", dn);
				_logger.Debug("id: {0}", id);
				return new ProfileUnityGpoBackup
				{
					DisplayName = dn,
					Id = id
				};
			}
			return new ProfileUnityGpoBackup();
		}

		/// <summary>
		/// Builds the backup model that the template is prepared from. It maps the posted options
		/// onto the model, adds encrypted cloud credentials and a queue connection string when a
		/// credential id is given, and then substitutes placeholders in the INI path and in every
		/// script.
		/// </summary>
		private ProfileUnityGpoBackup UpdateVariables(GpoOptions options)
		{
			var backup = options.MapTo<ProfileUnityGpoBackup>();
			if (options.CloudStorageCredentials.IsNotEmpty())
			{
				// Credentials are looked up by the current user's id together with the requested
				// id. The optional SAS URI is added to their properties before they are serialized
				// to JSON and AES-encrypted.
				var credentials = _cloudCredentialManager.GetById(CurrentUserId(), options.CloudStorageCredentials);
				if (options.AzureSasUri.IsNotEmpty())
				{
					credentials.Properties.Add("AzureSasUri", options.AzureSasUri);
				}
				var properties = credentials.Properties.ToJson().AesEncrypt();
				// The encrypted blob goes into the field for its provider, so at most one of the
				// three fields is set, and any other credential type throws.
				switch (credentials.Type)
				{
					case Enums.CloudCredentialType.AmazonS3Cloud:
						backup.S3StorageCredentials = properties;
						break;

					case Enums.CloudCredentialType.AzureCloud:
						backup.AzureStorageCredentials = properties;
						break;

					case Enums.CloudCredentialType.GoogleCloud:
						backup.GoogleStorageCredentials = properties;
						break;

					default:
						throw new ArgumentOutOfRangeException();
				}
				// The queue connection string is included only when cloud credentials were chosen.
				backup.MqConnectionString = GetConnectionString();
			}

			// The deployment path from the directory settings fills the deployment placeholder.
			var deploymentPath = _activeDirectoryManager.Settings.DeploymentPath;
			// The cloud storage path from the request fills the client profile cloud placeholder
			// alongside the deployment path.
			backup.IniPath = backup.IniPath
				.Replace("<ClientProfileCloudPath>", options.CloudStoragePath)
				.Replace("<DeploymentPath>", deploymentPath);

			// Each iteration rewrites only its own script, so the parallel loop shares no writable
			// state. The command line and the parameters both get the same two substitutions.
			System.Threading.Tasks.Parallel.For(0, backup.StartupScripts.Length, i =>
			{
				backup.StartupScripts[i].CmdLine = backup.StartupScripts[i].CmdLine
					.Replace("<ClientProfileCloudPath>", options.CloudStoragePath)
					.Replace("<DeploymentPath>", deploymentPath);
				backup.StartupScripts[i].Parameters = backup.StartupScripts[i].Parameters
					.Replace("<ClientProfileCloudPath>", options.CloudStoragePath)
					.Replace("<DeploymentPath>", deploymentPath);
			});

			// Logoff scripts get the same per-element substitution as the startup scripts.
			System.Threading.Tasks.Parallel.For(0, backup.LogoffScripts.Length, i =>
			{
				backup.LogoffScripts[i].CmdLine = backup.LogoffScripts[i].CmdLine
					.Replace("<ClientProfileCloudPath>", options.CloudStoragePath)
					.Replace("<DeploymentPath>", deploymentPath);
				backup.LogoffScripts[i].Parameters = backup.LogoffScripts[i].Parameters
					.Replace("<ClientProfileCloudPath>", options.CloudStoragePath)
					.Replace("<DeploymentPath>", deploymentPath);
			});

			return backup;
		}

		/// <summary>
		/// Produces the queue connection string embedded in the template. Any server entry matching
		/// the local-address pattern keeps regex groups 1 and 3 with this machine's FQDN placed
		/// between them, then the rebuilt string is AES-encrypted.
		/// </summary>
		private string GetConnectionString()
		{
			var param = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(_messageQueuingManager.Settings.GetConnectionString());
			for (var i = 0; i < param.Servers.Length; i++)
			{
				var fqdn = param.Servers[i];
				if (RegexUtility.IsLocalAddress.IsMatch(fqdn))
				{
					param.Servers[i] =
						RegexUtility.IsLocalAddress.Replace(fqdn, "$1" + EnvironmentUtility.Fqdn + "$3");
				}
			}
			var connectionString = _messageQueuingConnectionStringBuilder.BuildConnectionString(param);
			return connectionString.AesEncrypt();
		}

		/// <summary>
		/// Request body for creating a GPO. It is copied onto the backup model through MapTo, while
		/// the credential id, SAS URI and cloud path also drive the substitutions in
		/// UpdateVariables.
		/// </summary>
		public class GpoOptions
		{
			public string AzureSasUri { get; set; }
			public string CloudStorageCredentials { get; set; }
			public string CloudStoragePath { get; set; }
			public string DisplayName { get; set; }
			public bool EnableLoopback { get; set; }
			public string IniPath { get; set; }
			public Enums.GpoScriptOrderType StartupScriptOrder { get; set; }
			public Enums.GpoScriptOrderType LogoffScriptOrder { get; set; }
			public GpoScript[] LogoffScripts { get; set; }
			public string Ou { get; set; }
			public GpoScript[] StartupScripts { get; set; }
		}
	}
}
