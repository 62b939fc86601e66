using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.GroupPolicy
{
    /// <summary>
    /// Manages GPO
    /// </summary>
    public interface IGpoManager
    {
        /// <summary>
        /// Create a backup of the GPO with the corresponding id to the target directory
        /// </summary>
        /// <param name="id"></param>
        /// <param name="directory"></param>

        void Backup(string id, string directory = @"");

        /// <summary>
        /// Generates a GPO Report based on its ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        object GenerateReport(string id);

        /// <summary>
        /// Creates a GPO 
        /// </summary>
        /// <param name="displayName"></param>
        /// <returns></returns>
        IGpo Create(string displayName);

        /// <summary>
        /// Delete a GPO based on it's ID
        /// </summary>
        /// <param name="id"></param>
        void Delete(string id);

        /// <summary>
        /// Returns a list of all GPOs available in the domain
        /// </summary>
        /// <returns>Returns all GPOs</returns>
        IEnumerable<IGpo> GetAll();

        /// <summary>
        /// Imports a backup from a directory into the GPO with the given id. The empty default for
        /// backupId leaves the choice of backup to the implementation.
        /// </summary>
        void Import(string id, string directory, string backupId = @"");

        /// <summary>
        /// Link a GPO to an OU
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ou"></param>
        void Link(string id, string ou);

        /// <summary>
        /// Prepares a template in the directory from the settings in the backup object, before
        /// Import reads it.
        /// </summary>
        void PrepareProfileUnityTemplate(string directory, IProfileUnityGpoBackup profileUnityGpoBackup);


        /// <summary>
        /// Find a specific list of GPOs by the display name
        /// </summary>
        /// <param name="filterPattern"></param>
        /// <returns></returns>
        IEnumerable<IGpo> SearchByDisplayName(string filterPattern);

        /// <summary>
        /// Returns GPO object based on its id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        IGpo SearchById(string id);

    }
}
