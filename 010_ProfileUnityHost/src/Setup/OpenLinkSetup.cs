/*
 * Registers the Mongo and message-queuing connection-string builders and the web settings as
 * per-kernel singletons; each class is built on its first resolution, not here.
 */
using Ninject;
using Ninject.Modules;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Setting;
using Messages.Broker;
using ProfileUnity.Public.Interfaces.MessageBroker;

namespace ProfileUnity.Host.Setup
{
    /// <summary>
    /// Bind interfaces to namespaces
    /// </summary>
    public class OpenLinkSetup : NinjectModule
    {
        /// <summary>
        /// Binds the interfaces onto the classes
        /// </summary>
        public override void Load()
        {
            Bind<IMongoConnectionStringBuilder>().To<MongoConnectionStringBuilder>().InSingletonScope();
            Bind<IMessageQueuingConnectionStringBuilder>().To<MessageQueuingConnectionStringBuilder>().InSingletonScope();
            // SettingsOnlySetup also binds IWebProuSettings, so loading both modules into one
            // kernel gives two bindings, and a plain resolve of it then fails as ambiguous.
            Bind<IWebProuSettings>().To<WebProuSettings>().InSingletonScope();
        }
    }
}
