/*
 * Getter-only view over a ThinApp module entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps its own reference. Each property forwards the
 * same-named member at read time. That covers the package and registration location, the
 * registration flags and the bandwidth settings.
 */
using ProfileUnity.Public.Enums;
using System;
using ThinApp = ProfileUnity.Public.Entities.Modules.ThinApp;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class ThinAppProxy : FilteredConfigurationSettingProxy
    {
        public ThinAppProxy(ThinApp thinApp)
            : base(thinApp)
        {
            _thinApp = thinApp;
        }

        /// <summary>
        /// Assigned once in the constructor. Every property reads through it.
        /// </summary>
        private readonly ThinApp _thinApp;

        public ThinAppActionType Action
        {
            get
            {
                return _thinApp.Action;
            }
        }

        public String ThinRegLocation
        {
            get
            {
                return _thinApp.ThinRegLocation;
            }
        }

        public String Package
        {
            get
            {
                return _thinApp.Package;
            }
        }

        public Boolean KeepUnauthorized
        {
            get
            {
                return _thinApp.KeepUnauthorized;
            }
        }

        /// <summary>
        /// DoNotRegister and RegisterAsync are both forwarded as stored, with no check that they
        /// agree.
        /// </summary>
        public Boolean DoNotRegister
        {
            get
            {
                return _thinApp.DoNotRegister;
            }
        }

        public Boolean CreateShortcutsAndRegistryKeys
        {
            get
            {
                return _thinApp.CreateShortcutsAndRegistryKeys;
            }
        }

        public Boolean DelayRefresh
        {
            get
            {
                return _thinApp.DelayRefresh;
            }
        }

        public Boolean RegisterAsync
        {
            get
            {
                return _thinApp.RegisterAsync;
            }
        }

        public Boolean RemoveWhenOutOfScope
        {
            get
            {
                return _thinApp.RemoveWhenOutOfScope;
            }
        }

        /// <summary>
        /// LimitBandwidth, BandwidthLimit and BandwidthSize are three separate reads. This class
        /// does not zero the limit when LimitBandwidth is false, nor apply the size unit to the
        /// number.
        /// </summary>
        public Boolean LimitBandwidth
        {
            get
            {
                return _thinApp.LimitBandwidth;
            }
        }

        public Int32 BandwidthLimit
        {
            get
            {
                return _thinApp.BandwidthLimit;
            }
        }

        public BandwidthSizeType BandwidthSize
        {
            get
            {
                return _thinApp.BandwidthSize;
            }
        }
    }
}
