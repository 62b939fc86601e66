using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// Manages <see cref="AzureAppRegistration"/>s.
    /// </summary>
    public class AzureTenantManager : EntityManager<AzureAppRegistration>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AzureTenantManager"/> class.
        /// </summary> 
        public AzureTenantManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager) : base(logManager, prouDatabaseManager)
        {
        }

        #endregion Constructors

    }
}
