/*
 * Chooses and constructs a report object for the requested output kind. The column-list overload
 * always builds a CSV, whatever TReport is: one row per item, one cell per column, with each
 * column's Key naming a property to read and its Value naming the CSV column. The entity overload
 * picks a data builder from the entity's runtime type (Configuration, Filter or
 * PortabilityRuleset) and wraps it in a PDF or text report. The settings overload wraps a single
 * settings data builder the same way. Both non-CSV overloads return null for any TReport other
 * than IPdfReport or ITextReport, and the entity overload also returns null for any other entity
 * type.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Report.Csv;
using ProfileUnity.Report.Data;
using ProfileUnity.Report.Pdf;
using ProfileUnity.Report.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.Report
{
    public class ReportFactory : IReportFactory
    {
        public IReport CreateReport<TReport, TType>(IList<KeyValuePair<string, string>> columns, IList<TType> rows) where TReport : IReport
        {
            var csv = new CsvReport();
            foreach (var row in rows)
            {
                csv.AddRow();
                foreach (var col in columns)
                {
                    // Example: the column pair ("Name", "User Name") reads each row's Name
                    // property and stores it under "User Name" in the row that AddRow just
                    // started.
                    csv[col.Value] = row.GetPropertyValueByString(col.Key);
                }
            }
            return csv;
        }

        public IReport CreateReport<TReport>(ProuEntity entity, IGlobalVariableProuSettings globalVariableProuSettings, IPathOverrideProuSettings pahPathOverrideProuSettings, IList<ILicenseInfo> licenseInfo, bool confidential, IProuDatabaseManager prouDatabaseManager) where TReport : IReport
        {
            // Exact type equality: TReport must be the interface itself, so a concrete report type
            // or a derived interface falls through to null.
            if (typeof(TReport) == typeof(IPdfReport))
            {
                if (entity is Configuration)
                    return new PdfReport(new ConfigurationReportData(entity as Configuration, globalVariableProuSettings, pahPathOverrideProuSettings, licenseInfo, confidential, prouDatabaseManager));
                if (entity is Filter)
                    return new PdfReport(new FilterReportData(entity as Filter, confidential));
                if (entity is PortabilityRuleset)
                    return new PdfReport(new PortabilityRulesetReportData(entity as PortabilityRuleset, confidential));
                return null;
            }
            if (typeof(TReport) == typeof(ITextReport))
            {
                // Text reports are always built with confidential set to false, whatever the
                // caller passes; only PDF output honours the flag.
                if (entity is Configuration)
                    return new TextReport(new ConfigurationReportData(entity as Configuration, globalVariableProuSettings, pahPathOverrideProuSettings, licenseInfo, false, prouDatabaseManager));
                if (entity is Filter)
                    return new TextReport(new FilterReportData(entity as Filter, false));
                if (entity is PortabilityRuleset)
                    return new TextReport(new PortabilityRulesetReportData(entity as PortabilityRuleset, false));
                return null;
            }
            return null;
        }

        public IReport CreateReport<TReport>(IHostProuSettings settings, IList<CloudCredential> cloudCredentials, X509Certificate2[] certificates, IList<ICollection<IPulseSummary>> clusterStatus, FlexDiskServer flexDiskServer, IList<IVcCredentials> virtualCenters, IList<IHorizonCredentials> horizonCreds, IList<Template> templates, IList<RolePermission> roles, AzureADSettings directoryService, IList<User> users, IList<Group> userGroups, IList<ILicense> licenses, IList<ILicenseInfo> licenseInfos, bool confidential, ProxySettings proxy, IList<LicenseServerContactAddress> licenseServers, AzureAppRegistration avdAzureAppRegistration, IEnumerable<IDatabaseBackupSchedule> backupSchedules) where TReport : IReport
        {
            // Unlike the entity overload, here the confidential flag is passed to both the PDF and
            // the text data.
            if (typeof(TReport) == typeof(IPdfReport))
                return new PdfReport(new SettingsReportData(settings, cloudCredentials, certificates, clusterStatus, flexDiskServer, virtualCenters, horizonCreds, templates, roles, directoryService, users, userGroups, licenses, licenseInfos, confidential, proxy, licenseServers, avdAzureAppRegistration, backupSchedules));
            if (typeof(TReport) == typeof(ITextReport))
                return new TextReport(new SettingsReportData(settings, cloudCredentials, certificates, clusterStatus, flexDiskServer, virtualCenters, horizonCreds, templates, roles, directoryService, users, userGroups, licenses, licenseInfos, confidential, proxy, licenseServers, avdAzureAppRegistration, backupSchedules));
            return null;
        }
    }
}
