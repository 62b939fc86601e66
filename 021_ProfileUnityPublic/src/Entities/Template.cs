using System;
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

/// <summary>
/// Contains all the information stored in a Template.
/// </summary>
public class Template: ProuEntity, ISameAs<Template> {
	/// <summary>
	/// Get or set the Base64-encoded byte array containing serialized ConfigurationType being stored.
	/// </summary>
	public string Configuration { get; set; }

	/// <summary>
	/// For backwards compatibility with MongoDB, this is the Base64-encoded byte array that contains the serialized Json data of a previous version. 
	/// </summary>
	[Obsolete]
	public string Data {
		// The getter always returns null, so the legacy form is only read in and never written
		// back out; the values it carries live on in the current properties.
		get => null;
		set {
			if (value.IsEmpty())
				return;

			// Parsed as dynamic so that fields absent from older payloads do not fail the read;
			// the ?? fallbacks below turn a null flag or number into false or 0.
			var data = value.ParseJson<dynamic>(false);
			Configuration = data.Configuration;
			DeployGpo = data.DeployGpo ?? false;
			EnableCloudStorage = data.EnableCloudStorage ?? false;
			EnableMultiSession = data.EnableMultiSession ?? false;
			EnableLoopback = data.EnableLoopback ?? false;
			GpoName = data.GpoName;
			IniPath = data.IniPath;
			// Held in a typed string local because extension methods such as IsEmpty cannot be
			// called on a dynamic value.
			string logoffScriptName = data.LogoffScriptName;
			string logoffScriptParameter = data.LogoffScriptParameter;
			// A non-empty single legacy script name wins over the list form and becomes a
			// one-entry list with its parameter; otherwise the list form is taken as given, which
			// may be null.
			LogoffScripts = !logoffScriptName.IsEmpty() ? new List<GpoScript>() { new GpoScript() { CmdLine = logoffScriptName, Parameters = logoffScriptParameter } } : data.LogoffScriptNames;
			ProfileDiskDeploy = data.ProfileDiskDeploy ?? false;
			ProfileDiskDeploymentPath = data.ProfileDiskDeploymentPath;
			ProfileDiskSizeInGb = data.ProfileDiskSizeInGb ?? 0;
			ProfileDiskVdType = data.ProfileDiskVdType ?? 0;
			ProfileDiskVirtualDiskPath = data.ProfileDiskVirtualDiskPath;
			string startupScriptName = data.StartupScriptName;
			string startupScriptParameter = data.StartupScriptParameter;
			// Same rule as the logoff scripts: a single legacy startup script name takes
			// precedence over the StartupScriptNames list.
			StartupScripts = !startupScriptName.IsEmpty() ? new List<GpoScript>() { new GpoScript() { CmdLine = startupScriptName, Parameters = startupScriptParameter } } : data.StartupScriptNames;

			// With no variables in the payload, Variables keeps whatever value it already had
			// instead of being cleared.
			if (data.Variables == null)
				return;

			// Each entry is copied field by field into a new TemplateDataVariable, so only
			// Description, Name and Variable are kept.
			Variables = new List<TemplateDataVariable>();
			foreach (var v in data.Variables) {
				Variables.Add(new TemplateDataVariable {
					Description = v.Description,
					Name = v.Name,
					Variable = v.Variable,
				});
			}
		}
	}

	/// <summary>
	/// If true, ProfileUnity will create and link to a Group Policy Object (GPO) using the name in the GpoName property.
	/// </summary>
	public bool DeployGpo { get; set; }

	/// <summary>
	/// Introduction regarding the intentions of the Template.
	/// </summary>
	[Searchable]
	public string Description { get; set; }

	/// <summary>
	/// Determines whether profile storage should be saved to the cloud
	/// </summary>
	public bool EnableCloudStorage { get; set; }

	/// <summary>
	/// If true, ProfileUnity will manage multiple concurrent sessions. (Windows Roaming Mode)
	/// </summary>
	public bool EnableMultiSession { get; set; }

	/// <summary>
	/// If true, and combined with other settings, ProfileUnity will assume manage Local Profiles (loopback mode) for Folder Redirection.
	/// </summary>
	public bool EnableLoopback { get; set; }

	/// <summary>
	/// Name of the GPO the Template is linked do.
	/// </summary>
	public string GpoName { get; set; }

	/// <summary>
	/// Path to a pre-existing ProfileUnity.ini file if one is to be used.
	/// </summary>
	public string IniPath { get; set; }

	/// <summary>
	/// Whether to run logoff scripts in the same order or in reverse.
	/// </summary>
	public GpoScriptOrderType LogoffScriptOrder { get; set; }

	/// <summary>
	/// A list of scripts that are to be executed by the GPO at the Logoff event.
	/// </summary>
	public List<GpoScript> LogoffScripts { get; set; }

	/// <summary>
	/// Name of the template. Each Template must have a unique name otherwise there will be a conflict when attempting to copy this Template to a different environment.
	/// </summary>
	[Searchable]
	public string Name { get; set; }

	/// <summary>
	/// When set, specifies that ProfileUnity should deploy a profile disk with virtualization.
	/// </summary>
	public bool ProfileDiskDeploy { get; set; }

	/// <summary>
	/// Local or UNC path where the Profile Disk should be stored when initially deployed. This directory must be readable/writable by the users and readable by the systems on which the profile disks will reside.
	/// </summary>
	public string ProfileDiskDeploymentPath { get; set; }

	/// <summary>
	/// Size in Gigabytes that the ProfileDisk should be either created or expanded to.
	/// </summary>
	public int ProfileDiskSizeInGb { get; set; }

	/// <summary>
	/// Type of virtual disk that should be deployed.
	/// </summary>
	public int ProfileDiskVdType { get; set; }

	/// <summary>
	/// The virtual disk file that should be copied or if not specified, ProfileUnity will create a disk dynamically using default settings.
	/// </summary>
	public string ProfileDiskVirtualDiskPath { get; set; }

	/// <summary>
	/// Whether to run startup scripts in the same order or in reverse.
	/// </summary>
	public GpoScriptOrderType StartupScriptOrder { get; set; }

	/// <summary>
	/// A list of scripts that are to be executed by the GPO at the Startup event.
	/// </summary>
	public List<GpoScript> StartupScripts { get; set; }

	/// <summary>
	/// Unique, durable global identifier of a template.
	/// </summary>
	public Guid Uuid { get; set; }

	/// <summary>
	/// A list of TemplateDataVariable objects that are to be used to meet specific needs for a specified region to override the Common TemplateDataVariables.
	/// </summary>
	public List<TemplateDataVariable> Variables { get; set; }

	/// <summary>
	/// Compare this Template against another to see if they are identical.
	/// </summary>
	/// <param name="o">Template to be compared to this instance.</param>
	/// <returns>True if they are the same.</returns>
	public bool SameAs(Template o) {
		// A null argument is never the same, even though this instance exists.
		if (o == null)
			return false;

		// The same instance is always the same, which skips the field-by-field checks.
		if (ReferenceEquals(this, o))
			return true;

		// Two null lists count as equal; a null list never equals a non-null one, even an empty
		// one.
		if ((o.Variables != null) || (Variables != null)) {
			if (o.Variables == null)
				return false;

			if (Variables == null)
				return false;

			// The comparison is by position, so the same variables in a different order make the
			// templates differ.
			if (o.Variables.Count != Variables.Count)
				return false;

			for (int i = 0; i < Variables.Count; i++) {
				TemplateDataVariable variable = o.Variables[i];
				TemplateDataVariable dev = Variables[i];
				// A null entry matches only a null entry at the same index.
				if ((variable != null) || (dev != null)) {
					if (variable == null)
						return false;

					if (dev == null)
						return false;

					if ((dev.Description != variable.Description) || (dev.Name != variable.Name) || (dev.Variable != variable.Variable))
						return false;
				}
			}
		}

		// Every listed setting must match, including Name and Uuid, so a copy that keeps its
		// settings but has a new name or identifier is not the same.
		return (Configuration == o.Configuration) &&
			   (Description == o.Description) &&
				(DeployGpo == o.DeployGpo) &&
						(EnableCloudStorage == o.EnableCloudStorage) &&
						(EnableMultiSession == o.EnableMultiSession) &&
						(EnableLoopback == o.EnableLoopback) &&
					(GpoName == o.GpoName) &&
					(IniPath == o.IniPath) &&

				(LogoffScriptOrder == o.LogoffScriptOrder) &&
				LogoffScripts.SameAs(o.LogoffScripts) &&

				(ProfileDiskDeploy == o.ProfileDiskDeploy) &&
					(ProfileDiskDeploymentPath == o.ProfileDiskDeploymentPath) &&
					(ProfileDiskSizeInGb == o.ProfileDiskSizeInGb) &&
					(ProfileDiskVdType == o.ProfileDiskVdType) &&
					(ProfileDiskVirtualDiskPath == o.ProfileDiskVirtualDiskPath) &&

				(StartupScriptOrder == o.StartupScriptOrder) &&
				StartupScripts.SameAs(o.StartupScripts) &&

				(Name == o.Name) &&
				(Uuid == o.Uuid);
	}

	public override string ToString() {
		// For a template named "Base", this gives the base text followed by "Template:Base".
		return base.ToString() + this.GetType().Name + ":" + Name;
	}
}
