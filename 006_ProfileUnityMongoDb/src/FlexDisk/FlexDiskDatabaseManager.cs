/*
 * Mongo database manager fixed to the database name "flexdisk" whose two base-class hooks, for
 * new-database values and startup scripts, do nothing. The constructor hands every service
 * straight to the base manager, and webProuSettings may be left out. The name is assigned in the
 * constructor body, which runs after the base constructor, so code inside the base constructor
 * still sees the earlier value.
 */
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Mongo.Db.FlexDisk
{
    public sealed class FlexDiskDatabaseManager : MongoDatabaseManager, IFlexDiskDatabaseManager
    {
        public FlexDiskDatabaseManager(
            ILogManager logManager,
            ICommandFactory commandFactory,
            IDatabaseProuSettings databaseProuSettings,
            ICertificateManager certificateManager,
            IWindowsServiceManager windowsServiceManager,
            IWebProuSettings webProuSettings = null
        ) : base(logManager, commandFactory, databaseProuSettings, certificateManager, windowsServiceManager, webProuSettings)
        {
            DatabaseName = "flexdisk";
        }

        /// <summary>
        /// Empty override, so this manager adds nothing at the base class's new-database step.
        /// </summary>
        protected override void PopulateNewDatabaseValues()
        {
        }
        /// <summary>
        /// Empty override, so no startup scripts run for this database.
        /// </summary>
        protected override void RunStartupScripts()
        {
        }
    }
}
