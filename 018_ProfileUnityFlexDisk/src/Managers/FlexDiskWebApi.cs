/*
 * Holds one set of connection settings and builds the delete, get and post web API helpers from
 * them on demand. Each helper is created the first time its property is read. It takes the current
 * values of BaseAddress, Username, Password, Domain, TimeoutInSeconds and LogManager at that
 * moment, and it is cached for every later read.
 */
using System.Security;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.FlexDisk.Managers
{
    internal class FlexDiskWebApi : IFlexDiskWebApi
    {
        public string BaseAddress { get; set; }

        public string Domain { get; set; }

        public ILogManager LogManager { get; set; }

        public SecureString Password { get; set; }

        public int TimeoutInSeconds { get; set; }

        public string Username { get; set; }

        private IFlexDiskDeleteWebApi _flexDiskDeleteWebApi;
        /// <summary>
        /// The settings are assigned only when the helper is built, so reassigning them afterwards
        /// does not affect an already created helper. Set them all before the first read of Delete,
        /// Get or Post.
        /// </summary>
        public IFlexDiskDeleteWebApi Delete => _flexDiskDeleteWebApi ?? (_flexDiskDeleteWebApi = new FlexDiskDeleteWebApi
        {
            BaseAddress = BaseAddress,
            Username = Username,
            Password = Password,
            Domain = Domain,
            TimeoutInSeconds = TimeoutInSeconds,
            LogManager = LogManager
        });

        private IFlexDiskGetWebApi _flexDiskGetWebApi;
        /// <summary>
        /// Follows the same lazy pattern as Delete, caching the helper in _flexDiskGetWebApi.
        /// </summary>
        public IFlexDiskGetWebApi Get => _flexDiskGetWebApi ?? (_flexDiskGetWebApi = new FlexDiskGetWebApi
        {
            BaseAddress = BaseAddress,
            Username = Username,
            Password = Password,
            Domain = Domain,
            TimeoutInSeconds = TimeoutInSeconds,
            LogManager = LogManager
        });

        private IFlexDiskPostWebApi _flexDiskPostWebApi;
        public IFlexDiskPostWebApi Post => _flexDiskPostWebApi ?? (_flexDiskPostWebApi = new FlexDiskPostWebApi
        {
            BaseAddress = BaseAddress,
            Username = Username,
            Password = Password,
            Domain = Domain,
            TimeoutInSeconds = TimeoutInSeconds,
            LogManager = LogManager
        });
    }
}
