using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the virtual application settings.
    /// </summary>
    public class ThinApp : FilteredConfigurationSetting, ISameAs<ThinApp>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public ThinAppActionType Action { get; set; }

        /// <summary>
        ///     Gets or sets the bandwidth limit.
        /// </summary>
        /// <value>The bandwidth limit.</value>
        public int BandwidthLimit { get; set; }

        /// <summary>
        ///     Gets or sets the type of bandwidth size.
        /// </summary>
        /// <value>The type of bandwidth size.</value>
        public BandwidthSizeType BandwidthSize { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether create shortcuts and registry keys
        /// </summary>
        /// <value><c>true</c> if to create shortcuts and registry keys; otherwise, <c>false</c>.</value>
        public bool CreateShortcutsAndRegistryKeys { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to delay virtual application refresh until disconnect.
        /// </summary>
        /// <value><c>true</c> if to delay refresh until logoff; otherwise, <c>false</c>.</value>
        public bool DelayRefresh { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether do not register the virtual application.
        /// </summary>
        /// <value><c>true</c> if to ignore registration; otherwise, <c>false</c>.</value>
        public bool DoNotRegister { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to keep virtual application unauthorized.
        /// </summary>
        /// <value><c>true</c> if to keep unauthorized; otherwise, <c>false</c>.</value>
        public bool KeepUnauthorized { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to limit the bandwidth used when registering the virtual application.
        /// </summary>
        /// <value><c>true</c> if limiting bandwidth; otherwise, <c>false</c>.</value>
        public bool LimitBandwidth { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath and filename of the package (both VMX and EXE are supported).
        /// </summary>
        /// <value>The package.</value>
        public string Package { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to register the package asynchronously.
        /// </summary>
        /// <value><c>true</c> to register the package asynchronously; otherwise, <c>false</c>.</value>
        public bool RegisterAsync { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to remove the package when the session is out of scope.
        /// </summary>
        /// <value><c>true</c> if to remove when out of scope; otherwise, <c>false</c>.</value>
        public bool RemoveWhenOutOfScope { get; set; }

        /// <summary>
        ///     Gets or sets the registry location used when registering the package.
        /// </summary>
        /// <value>The thin reg location.</value>
        public string ThinRegLocation { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(ThinApp o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // BandwidthLimit and BandwidthSize are compared even when LimitBandwidth is false, so
            // their leftover values still make two packages differ.
            return Action == o.Action &&
                   BandwidthLimit == o.BandwidthLimit &&
                   BandwidthSize == o.BandwidthSize &&
                   CreateShortcutsAndRegistryKeys == o.CreateShortcutsAndRegistryKeys &&
                   DelayRefresh == o.DelayRefresh &&
                   DoNotRegister == o.DoNotRegister &&
                   KeepUnauthorized == o.KeepUnauthorized &&
                   LimitBandwidth == o.LimitBandwidth &&
                   Package == o.Package &&
                   RegisterAsync == o.RegisterAsync &&
                   RemoveWhenOutOfScope == o.RemoveWhenOutOfScope &&
                   ThinRegLocation == o.ThinRegLocation &&
                   base.SameAs(o);
        }
    }
}
