/*
 * An update runner that starts an update, returns a status string, and reports progress as an
 * IUpdateProgress.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;

#endregion

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IRemoteUpdateManager
    {
        string CheckStatus();
        void RunUpdate();
        IUpdateProgress UpdateStatus();
    }
}
