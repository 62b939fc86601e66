/*
 * Report generation: a report's Run method returns its output as a Stream. The CSV, PDF and text
 * interfaces add no members, so a caller selects the output kind purely through the TReport type
 * argument, which the factory constrains to IReport. The factory has three CreateReport overloads:
 * one works from column pairs and typed rows, one from a single ProuEntity with its related
 * settings, and one from the full host setup, from credentials and certificates to licenses and
 * backup schedules. Only the last two take a confidential flag.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.Public.Interfaces.Report
{
    public interface IReport
    {
        System.IO.Stream Run();
    }

    /// <summary>
    /// Report kinds a caller asks the factory for.
    /// </summary>
    public interface ICsvReport : IReport
    {
    }

    /// <summary>
    /// Like ICsvReport, this interface adds nothing to IReport, so its type alone selects the
    /// report kind.
    /// </summary>
    public interface IPdfReport : IReport
    {
    }

    public interface ITextReport : IReport
    {
    }

    public interface IReportFactory
    {
        /// <summary>
        /// Columns come as string key–value pairs and rows as a list of any TType. The return type
        /// is the base IReport rather than TReport, so a caller that needs the concrete report type
        /// must cast.
        /// </summary>
        IReport CreateReport<TReport, TType>(
            IList<KeyValuePair<string, string>> columns,
            IList<TType> rows)
            where TReport : IReport;

        /// <summary>
        /// Takes one ProuEntity together with the global variable settings, the path override
        /// settings (under the parameter name pahPathOverrideProuSettings), license info, the
        /// database manager and a confidential flag.
        /// </summary>
        IReport CreateReport<TReport>(
            ProuEntity entity,
            IGlobalVariableProuSettings globalVariableProuSettings,
            IPathOverrideProuSettings pahPathOverrideProuSettings,
            IList<ILicenseInfo> licenseInfo,
            bool confidential,
            IProuDatabaseManager prouDatabaseManager
            )
            where TReport : IReport;

        /// <summary>
        /// Takes nineteen inputs. Certificates arrive as an array, cluster status as a list of
        /// pulse summary collections, and databaseBackupSchedules as an IEnumerable rather than a
        /// list.
        /// </summary>
        IReport CreateReport<TReport>(
            IHostProuSettings settings,
            IList<CloudCredential> cloudCredentials,
            X509Certificate2[] certificates,
            IList<ICollection<IPulseSummary>> clusterStatus,
            FlexDiskServer flexDiskServer,
            IList<IVcCredentials> virtualCenters,
            IList<IHorizonCredentials> horizonCreds,
            IList<Template> templates,
            IList<RolePermission> roles,
            Entities.KeyValueTypes.AzureADSettings directoryService,
            IList<User> users,
            IList<Group> userGroups,
            IList<ILicense> licenses,
            IList<ILicenseInfo> licenseInfos,
            bool confidential,
            ProxySettings proxy
            , IList<LicenseServerContactAddress> licenseServers,
            AzureAppRegistration avdAzureAppRegistration
            , IEnumerable<IDatabaseBackupSchedule> databaseBackupSchedules
        )
            where TReport : IReport;
    }
}
