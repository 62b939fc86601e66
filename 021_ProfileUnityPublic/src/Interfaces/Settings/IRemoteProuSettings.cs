/*
 * Saveable remote settings: a remote URL, an enable flag and a settable DateTime of the last post.
 */
using ProfileUnity.Public.Interfaces.Manager;
using System;
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IRemoteProuSettings : IProuSettings, ISaveSettings
    {
        string RemoteUrl { get; set; }

        DateTime LastPost { get; set; }

        bool Enable { get; set; }
    }
}
