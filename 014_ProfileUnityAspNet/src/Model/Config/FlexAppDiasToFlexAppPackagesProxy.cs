/*
 * Proxies for the FlexApp modules. FlexAppDiaProxy exposes its package links as a list of
 * FlexAppDiasToFlexAppPackagesProxy. Each of those wraps one link, exposes its per-package
 * options, and presents the linked package as a FlexAppPackageLiteProxy. FlexAppOneProxy and
 * FlexAppUiaProxy only pass their entity's fields through. Values are read from the entity at
 * access time, except the package list, which is fixed once built.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.AspNet.Model.FlexDisk.Disk;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Model.Config
{
	internal class FlexAppDiaProxy : FilteredConfigurationSettingProxy
	{
		private readonly FlexAppDia _flexAppDia;
		private List<FlexAppDiasToFlexAppPackagesProxy> _flexAppDiasToFlexAppPackagesProxies;

		public FlexAppDiaProxy(FlexAppDia flexAppDia) : base(flexAppDia)
		{
			_flexAppDia = flexAppDia;
		}

		public IList<FlexAppDiasToFlexAppPackagesProxy> FlexAppPackages
		{
			get
			{
				// Built once, on first read: the links are wrapped in their current order, and the
				// same list instance is returned after that. Later changes to the entity's
				// collection do not show, and a null collection yields an empty list that stays
				// empty.
				if (_flexAppDiasToFlexAppPackagesProxies == null)
				{
					_flexAppDiasToFlexAppPackagesProxies = new List<FlexAppDiasToFlexAppPackagesProxy>();
					if (_flexAppDia.FlexAppPackages != null)
					{
						_flexAppDiasToFlexAppPackagesProxies.AddRange(_flexAppDia.FlexAppPackages.Select(x => new FlexAppDiasToFlexAppPackagesProxy(x)).ToArray());
					}
				}
				// This is the cached instance and it is mutable, so a caller's Add or Remove
				// changes what every later read sees.
				return _flexAppDiasToFlexAppPackagesProxies;
			}
		}

		public Public.Enums.FlexAppPlaybackType Playback => _flexAppDia.Playback;

		public bool ReversePlay => _flexAppDia.ReversePlay;
	}

	internal class FlexAppDiasToFlexAppPackagesProxy
	{
		private readonly FlexAppDiasToFlexAppPackages _flexAppDiasToFlexAppPackages;

		public FlexAppDiasToFlexAppPackagesProxy(FlexAppDiasToFlexAppPackages flexAppDiasToFlexAppPackages)
		{
			_flexAppDiasToFlexAppPackages = flexAppDiasToFlexAppPackages;
		}

		/// <summary>
		/// Sequence is the link's own value; the list above keeps source order and is not sorted by
		/// it.
		/// </summary>
		public int Sequence => _flexAppDiasToFlexAppPackages.Sequence;

		public string DifferencingPath => _flexAppDiasToFlexAppPackages.DifferencingPath;

		public bool UseJit => _flexAppDiasToFlexAppPackages.UseJit;

		public bool CacheLocal => _flexAppDiasToFlexAppPackages.CacheLocal;

		public bool CacheAllLocal => _flexAppDiasToFlexAppPackages.CacheAllLocal;

		public bool Isolation => _flexAppDiasToFlexAppPackages.Isolation;

		/// <summary>
		/// Unlike Filter, this is not cached: each read creates a new FlexAppPackageLiteProxy, so
		/// two reads give distinct objects over one package. It is null when the link has no
		/// package.
		/// </summary>
		public FlexAppPackageLiteProxy FlexAppPackage => _flexAppDiasToFlexAppPackages.FlexAppPackage == null ? null : new FlexAppPackageLiteProxy(_flexAppDiasToFlexAppPackages.FlexAppPackage);
	}

	internal class FlexAppOneProxy : FilteredConfigurationSettingProxy
	{
		private readonly FlexAppOne _flexAppOne;

		public FlexAppOneProxy(FlexAppOne flexAppOne) : base(flexAppOne)
		{
			_flexAppOne = flexAppOne;
		}

		public string Path => _flexAppOne.Path;

		public Public.Enums.FlexAppOneActionType Action => _flexAppOne.Action;

		public bool ClickToLayer => _flexAppOne.ClickToLayer;

		public bool Debug => _flexAppOne.Debug;

		public string LocalCachePathOverride => _flexAppOne.LocalCachePathOverride;

		public string OtherCommandLineOptions => _flexAppOne.OtherCommandLineOptions;
	}

	/// <summary>
	/// Exposes the disk and playback settings unchanged; VhdSizeInGb is passed through with no
	/// range check.
	/// </summary>
	internal class FlexAppUiaProxy : FilteredConfigurationSettingProxy
	{
		private readonly FlexAppUia _flexAppUia;

		public FlexAppUiaProxy(FlexAppUia flexAppUia) : base(flexAppUia)
		{
			_flexAppUia = flexAppUia;
		}

		public Public.Enums.FlexAppStorageType StorageType => _flexAppUia.StorageType;

		public Public.Enums.DiskMountLocationType MountLocation => _flexAppUia.MountLocation;

		public Public.Enums.DriveLetterType DriveLetter => _flexAppUia.DriveLetter;

		public string MountPath => _flexAppUia.MountPath;

		public string RootFolder => _flexAppUia.RootFolder;

		public Public.Enums.FlexAppPlaybackType Playback => _flexAppUia.Playback;

		public bool ReversePlay => _flexAppUia.ReversePlay;

		public string VhdPath => _flexAppUia.VhdPath;

		public int VhdSizeInGb => _flexAppUia.VhdSizeInGb;

		public bool EnableVhdCompression => _flexAppUia.EnableVhdCompression;

		public Public.Enums.VirtualDiskType VhdType => _flexAppUia.VhdType;

		public bool ReportAnonymousStats => _flexAppUia.ReportAnonymousStats;
	}
}
