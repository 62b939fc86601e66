/*
 * A service manager bound to remote settings. It exposes its ManagerState, sends local statistics
 * and suggestions, and subscribes an email address to a suggestion id or unsubscribes it.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.Remote
{
    public interface IRemoteManager : IProuServiceManager<IRemoteProuSettings>
    {
        ManagerState State { get; }
        /// <summary>
        /// MySuggestions and TopSuggestions take the same paging arguments (rows, page), sort
        /// arguments (sortIndex, sortOrder) and email, and both return their result as a string.
        /// </summary>
        string MySuggestions(int rows, int page, string sortIndex, string sortOrder, string email);
        void SendLocalStatistics();
        void SendSuggestion(string email, string title, string description);
        void SubscribeToSuggestion(string suggestionId, string email);
        string TopSuggestions(int rows, int page, string sortIndex, string sortOrder, string email);
        void UnsubscribeToSuggestion(string suggestionId, string email);
    }
}
