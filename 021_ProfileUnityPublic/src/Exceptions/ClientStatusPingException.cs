/*
 * Serializable exception for a failed client status ping that also keeps the license user
 * involved, which can be replaced afterwards.
 */
using System;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Public.Exceptions
{
    [Serializable]
    public class ClientStatusPingException : Exception
    {
        public ClientStatusPingException(ILicenseUser user, string message) : base(message)
        {
            User = user;
        }
        public ILicenseUser User { get; set; }
    }
}
