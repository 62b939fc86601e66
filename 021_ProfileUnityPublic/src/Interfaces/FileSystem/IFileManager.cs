using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Interfaces.FileSystem.PrinterInstall;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;
using ProfileUnity.Public.Interfaces.FileSystem.Shortcut;
using System.Collections.Generic;
using System.IO;
using System.Security;
using SystemIo = System.IO;

namespace ProfileUnity.Public.Interfaces.FileSystem
{
    /// <summary>
    /// Manages FileSystem
    /// </summary>
    public interface IFileManager
    {
        /// <summary>
        /// Retrieves an array of FileSystemEntries (directories and files) from a specified file path
        /// </summary>
        /// <param name="path"></param>
        /// <param name="directoriesOnly"></param>
        /// <param name="searchPattern"></param>
        /// <returns></returns>
        IList<SystemIo.FileSystemInfo> Browse(string path, bool directoriesOnly, string searchPattern);

        /// <summary>
        /// Copy a specified file from a local path to a remote path
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="remotePath"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        void CopyToRemote(byte[] bytes, string remotePath, string username, SecureString password, string domain, bool overwrite = false);

        /// <summary>
        /// Copy a specified file from a local path to a remote path
        /// </summary>
        /// <param name="targetPath">Absolute path of this protocol Virtual Appliance</param>
        /// <param name="remotePath">Remote path to deploy</param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        void CopyToRemote(string targetPath, string remotePath, string username, SecureString password, string domain, bool overwrite = false);


        /// <summary>
        /// Deletes a file from a remote path inside a share
        /// </summary>
        /// <param name="remotePath"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        void DeleteRemote(string remotePath, string username, SecureString password, string domain);


        /// <summary>
        /// Converts a parsed template to the client-side shape; the overloads below cover the
        /// server-side route.
        /// </summary>
        AdministrativeTemplateClientSide AdministrativeTemplateToClientSide(AdministrativeTemplate template);

        /// <summary>
        /// Produces the server-side shape, which ParseAdmxAndAdmlFileServerSide returns when
        /// client-side deserialization is not enough.
        /// </summary>
        AdministrativeTemplateServerSide AdministrativeTemplateToServerSide(AdministrativeTemplate template);

        /// <summary>
        /// Bridges a server-side template to the client-side shape, so a server-side parse can
        /// still be sent to the client.
        /// </summary>
        AdministrativeTemplateClientSide ServerSideTemplateToClientSide(AdministrativeTemplateServerSide administrativeTemplateServerSide);

        /// <summary>
        /// It is necessary to use server side because some admx/adml object don't deserialize on client side correctly. 
        /// </summary>
        /// <param name="admxFileNameAndPath"></param>
        /// <param name="admlFileNameAndPath"></param>
        /// <param name="gpoId"></param>
        /// <returns></returns>
        AdministrativeTemplateServerSide ParseAdmxAndAdmlFileServerSide(string admxFileNameAndPath
            , string admlFileNameAndPath, string gpoId);

        /// <summary>
        /// Turns an admx template into an object and sends it to the client.
        /// </summary>
        /// <param name="admxFileNameAndPath"></param>
        /// <param name="admlFileNameAndPath"></param>
        /// <param name="gpoId"></param>
        /// <returns></returns>
        AdministrativeTemplateClientSide ParseAdmxAndAdmlFile(string admxFileNameAndPath
            , string admlFileNameAndPath, string gpoId);

        /// <summary>
        /// Parses a registry file
        /// </summary>
        /// <param name="fullpath"></param>
        /// <returns></returns>
        IRegistryFile ParseRegistryFile(string fullpath);

        /// <summary>
        /// Parses a registry file
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        IRegistryFile ParseRegistryFile(byte[] bytes);


        /// <summary>
        /// Parses a shortcut file
        /// </summary>
        /// <param name="fullpath"></param>
        /// <returns></returns>
        IShortcutFile ParseShortcutFile(string fullpath);

        /// <summary>
        /// Parses a printer install file
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        IPrinterInstallFile ParsePrinterInstallFile(byte[] bytes);
    }
}
