/*
 * Saveable database settings that can also be read from a local file. They hold a location and a
 * connection string, which is exposed both as a property and through a Get/Set method pair.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;
using System;
using System.ComponentModel.DataAnnotations;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IDatabaseProuSettings : IProuSettings, ISaveSettings, ILocalFileSettings
    {
        string DatabaseLocation { get; set; }

        string ConnectionString { get; set; }

        string GetConnectionString();

        void SetConnectionString(String connectionString);
    }
}
