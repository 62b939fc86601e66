/*
 * Runs the caller's onSuccess action as the update work itself. If that action throws, the
 * exception is logged as an error and onFailure runs, when one is given. Any exception thrown by
 * onFailure reaches the caller.
 */
using System;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Host.Update
{
    /// <summary>
    /// Service update manager class.
    /// </summary>
    public class ServiceUpdateManager : IServiceUpdateManager
    {
        private readonly ILogManager _logManager;

        public ServiceUpdateManager(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Try updating the product.
        /// </summary>
        public void RunUpdate(Action onSuccess, Action onFailure = null)
        {
            try
            {
                onSuccess?.Invoke();
            }
            catch (Exception e) 
            {
                _logManager.Error(e, "Run update");
                
                onFailure?.Invoke();
            }
        }
    }
}
