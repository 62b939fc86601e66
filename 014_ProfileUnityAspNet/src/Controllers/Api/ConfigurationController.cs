using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.AspNet.Model.Filter;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ProfileUnity.AspNet.Controllers.Api
{
    /// <summary>
    /// Configurations: list, read, save, copy, delete, export and import, reports and revisions.
    /// Read and write permissions per configuration are enforced by the configuration manager.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class ConfigurationController : ApiControllerBase
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly ILicenseManager _licenseManager;
        private readonly IPortabilityManager _portabilityManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IReportFactory _reportFactory;
        private readonly IWebServiceManager _webServiceManager;

        public ConfigurationController(IConfigurationManager configurationManager, IFilterManager filterManager, IFlexAppPackageManager flexAppPackageManager, IHostProuSettings hostProuSettings, ILicenseManager licenseManager, ILogManager logManager, IPortabilityManager portabilityManager, IProuDatabaseManager prouDatabaseManager, IReportFactory reportFactory, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _flexAppPackageManager = flexAppPackageManager;
            _hostProuSettings = hostProuSettings;
            _licenseManager = licenseManager;
            _portabilityManager = portabilityManager;
            _prouDatabaseManager = prouDatabaseManager;
            _reportFactory = reportFactory;
            _webServiceManager = webServiceManager;
        }

        [HttpPost("remove")]
        public WebMessage PostRemoveConfigurations([FromBody] List<string> idList)
        {
            var message = CreateSuccessMessage();
            try
            {
                foreach (var id in idList)
                {
                    try
                    {
                        _configurationManager.Delete(CurrentUserId(), id);
                    }
                    catch (Exception e)
                    {
                        // A failure on one id is logged and skipped, so the remaining ids are
                        // still processed.
                        _logger.Warn("Attempting to remove configuration failed: " + e.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpDelete("{id}")]
        public WebMessage DeleteConfiguration([FromRoute] string id)
        {
            var message = CreateSuccessMessage();
            try
            {
                // A comma-separated route value is treated as several ids; any failure aborts the
                // remaining ids.
                foreach (var nxtId in id.Split(','))
                {
                    _configurationManager.Delete(CurrentUserId(), nxtId);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpGet("")]
        public WebMessage GetConfigurations([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page.GetValueOrDefault(),
                    ItemsPerPage = rows.GetValueOrDefault(),
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                long totalCount;
                var configurations = queryFilter.SearchTerm.IsEmpty()
                    ? _configurationManager.GetAll(CurrentUserId(), queryFilter, out totalCount)
                    : _configurationManager.Search(CurrentUserId(), queryFilter, out totalCount);

                // Who deployed each configuration last, and when, is kept apart from the
                // configuration; a configuration never deployed has no entry.
                var metas = _configurationManager.GetConfigurationMeta(configurations.Select(x => x.Id).ToArray());
                var proxies = configurations.Select(x =>
                {
                    var meta = metas.FirstOrDefault(m => m.ConfigurationId == x.Id);
                    return new ConfigurationLiteProxy(x)
                    {
                        LastDeployedBy = meta?.LastDeployedBy,
                        LastDeployedDate = meta?.LastDeployedDate
                    };
                }).ToList();

                message.Tag = WrapGridResults(proxies, rows, page, totalCount);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpGet("{id}")]
        public WebMessage GetConfiguration([FromRoute] string id, [FromQuery] bool? includeRevisions)
        {
            var message = CreateSuccessMessage();
            try
            {
                // The configuration carries the caller's permissions on it and the running product
                // version.
                message.Tag = _configurationManager.GetByIdWithVersion(CurrentUserId(), id, includeRevisions.GetValueOrDefault());
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpGet("{id}/download")]
        public FileStreamResult GetConfigurationDownload([FromRoute] string id, [FromQuery] string encoding)
        {
            try
            {
                var configuration = _configurationManager.GetById(CurrentUserId(), id).PopulateAll(_prouDatabaseManager);
                var exportProxy = new ConfigurationExportProxy(configuration);
                // Filters and portability rulesets are embedded by value, so the file can be
                // imported where those entities don't exist.
                exportProxy.Filters.AddRange(configuration.GetUniqueFilters().Select(x => new FilterProxy(x)));
                exportProxy.PortabilityRulesets.AddRange(configuration.GetUniquePortabilityRulesets().Select(x => new PortabilityRulesetProxy(x)));

                var output = EncodeString(exportProxy.ToJson(), encoding);
                _configurationManager.AuditAction(CurrentUserId(), id, AuditEntryType.ConfigToJson);

                var filename = FileUtility.CleanFilename("Configuration-{0}.json".F(configuration.Name));
                return File(new MemoryStream(output), "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get conf down");
            }
            // Failures are only logged; the client receives a null result.
            return null;
        }

        [HttpGet("download/{ids}")]
        public FileStreamResult GetConfigurationDownloadMultiple([FromRoute] string ids, [FromQuery] string encoding)
        {
            return DownloadConfigurations(ids, encoding);
        }

        [HttpPost("download")]
        public FileStreamResult PostDownloadConfigurations([FromForm] string exportIds, [FromQuery] string encoding)
        {
            return DownloadConfigurations(exportIds, encoding);
        }

        /// <summary>
        /// "*" exports every configuration the user can see; any other value is a comma-separated
        /// id list. The filters and rulesets the configurations use go into the same file.
        /// </summary>
        private FileStreamResult DownloadConfigurations(string ids, string encoding)
        {
            try
            {
                string filename;
                IList<Configuration> configurations;
                if (ids == "*")
                {
                    filename = "AllConfigurations.json";
                    configurations = _configurationManager.GetAll(CurrentUserId());
                }
                else
                {
                    filename = "SelectedConfigurations.json";
                    var idsSet = new HashSet<string>(ids.Split(','));
                    configurations = _configurationManager.GetAll(CurrentUserId(), Builders<Configuration>.Filter.In(x => x.Id, idsSet));
                }

                var exportObject = new ExportObject();
                exportObject.DateExported = DateTime.UtcNow;
                exportObject.ProuVersion = EnvironmentUtility.AssemblyVersion;
                foreach (var configuration in configurations)
                {
                    configuration.PopulateAll(_prouDatabaseManager);
                    exportObject.Configurations.Add(configuration);
                    exportObject.Filters.AddRange(configuration.GetUniqueFilters().Where(f => exportObject.Filters.All(x => x.Id != f.Id)));
                    exportObject.PortabilityRulesets.AddRange(configuration.GetUniquePortabilityRulesets().Where(r => exportObject.PortabilityRulesets.All(x => x.Id != r.Id)));
                    _configurationManager.AuditAction(CurrentUserId(), configuration.Id, AuditEntryType.ConfigToJson);
                }

                var output = EncodeString(exportObject.ToJson(), encoding);
                return File(new MemoryStream(output), "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get conf down M");
            }
            return null;
        }

        /// <summary>
        /// "UNICODE" in any letter case, or no value, gives UTF-16 little-endian; any other value
        /// gives UTF-8.
        /// </summary>
        private byte[] EncodeString(string str, string encoding)
        {
            return (encoding ?? "UNICODE").ToUpper() == "UNICODE" ? Encoding.Unicode.GetBytes(str) : Encoding.UTF8.GetBytes(str);
        }

        [HttpGet("{id}/report/{format}")]
        public FileStreamResult GetConfigurationReport([FromRoute] string id, [FromRoute] string format)
        {
            try
            {
                var configuration = _configurationManager.GetById(CurrentUserId(), id).PopulateAll(_prouDatabaseManager);
                var licenseInfo = _licenseManager.GetInfo();

                Stream stream;
                string extension;
                // An unknown or missing format leaves the enum default; anything that is not Pdf
                // produces a text report.
                Enum.TryParse(format, true, out ReportFormatType formatType);
                if (formatType == ReportFormatType.Pdf)
                {
                    extension = ".pdf";
                    stream = _reportFactory.CreateReport<IPdfReport>(configuration, _hostProuSettings.GlobalVariable, _hostProuSettings.PathOverrides, licenseInfo, _webServiceManager.Settings.GovMode, _prouDatabaseManager).Run();
                    _configurationManager.AuditAction(CurrentUserId(), id, AuditEntryType.ConfigToPdf);
                }
                else
                {
                    extension = ".txt";
                    stream = _reportFactory.CreateReport<ITextReport>(configuration, _hostProuSettings.GlobalVariable, _hostProuSettings.PathOverrides, licenseInfo, _webServiceManager.Settings.GovMode, _prouDatabaseManager).Run();
                    _configurationManager.AuditAction(CurrentUserId(), id, AuditEntryType.ConfigToTxt);
                }

                var filename = FileUtility.CleanFilename("Configuration-{0}{1}".F(configuration.Name, extension));
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get conf rpt");
            }
            return null;
        }

        [HttpPost("")]
        public WebMessage PostConfiguration()
        {
            var message = CreateSuccessMessage();
            try
            {
                // The configuration is read with the product's JSON settings, the same way stored
                // revisions and templates are read.
                var configuration = Request.Body.ReadToString().ParseJson<Configuration>();
                configuration = _configurationManager.Update(CurrentUserId(), configuration);
                message.Tag = new ConfigurationLiteProxy(configuration);
            }
            catch (EntityValidationException ex)
            {
                // Validation failures return the per-field messages in Tag so the form can show
                // them.
                message = CreateInvalidFormMessage(ex.Message);
                message.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpPost("{id}/copy")]
        public WebMessage PostConfigurationCopy([FromRoute] string id)
        {
            var message = CreateSuccessMessage();
            try
            {
                message.Tag = new ConfigurationLiteProxy(_configurationManager.Clone(CurrentUserId(), id));
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpPost("{id}/restore/{revision}")]
        public WebMessage PostConfigurationRestore([FromRoute] string id, [FromRoute] int revision)
        {
            var message = CreateSuccessMessage();
            try
            {
                // The revision is saved as a new configuration; the current one stays as it is.
                message.Tag = new ConfigurationLiteProxy(_configurationManager.RestoreConfiguration(CurrentUserId(), id, revision));
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        [HttpPost("import")]
        public WebMessage PostConfigurationImport(IFormFile file)
        {
            var message = CreateSuccessMessage();
            try
            {
                if (file != null)
                {
                    using var reader = new StreamReader(file.OpenReadStream());
                    string json = reader.ReadToEnd();

                    var exportObject = json.ParseJson<ExportObject>();
                    var configurations = _configurationManager.GetAll(CurrentUserId());
                    var imported = new List<ConfigurationLiteProxy>();
                    // A non-empty ProuVersion marks a multi-configuration export file; without it
                    // the file is read as one exported configuration.
                    if (exportObject.ProuVersion.IsNotEmpty())
                    {
                        foreach (var configuration in exportObject.Configurations)
                        {
                            var saved = ImportConfiguration(configuration, exportObject.Filters, exportObject.PortabilityRulesets, configurations);
                            configurations.Add(saved);
                            imported.Add(new ConfigurationLiteProxy(saved));
                        }
                    }
                    else
                    {
                        var importProxy = json.ParseJson<ConfigurationImportProxy>();
                        if (importProxy?.Name == null) throw new InvalidConfigurationImportException(Res.InvalidConfigurationImport);
                        var saved = ImportConfiguration(json.ParseJson<Configuration>(), importProxy.Filters ?? new List<Filter>(), importProxy.PortabilityRulesets ?? new List<PortabilityRuleset>(), configurations);
                        imported.Add(new ConfigurationLiteProxy(saved));
                    }

                    message.Tag = imported;
                }
                else
                {
                    throw new InvalidWebServiceCallException("Post call is incorrect.");
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(Res.WmCouldNotImportConfiguration, ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Filters and rulesets from the file whose names match no existing one are added first,
        /// then the configuration's references are matched by name and it is saved as a new
        /// configuration under an import name.
        /// </summary>
        private Configuration ImportConfiguration(Configuration configuration, IEnumerable<Filter> importFilters, IEnumerable<PortabilityRuleset> importRulesets, IList<Configuration> configurations)
        {
            var filters = _filterManager.GetAll(CurrentUserId());
            foreach (var item in importFilters.DistinctBy(x => x.Name).Where(x => filters.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
            {
                item.Id = null;
                _filterManager.Update(CurrentUserId(), item);
            }

            var rulesets = _portabilityManager.GetAll(CurrentUserId());
            foreach (var item in importRulesets.DistinctBy(x => x.Name).Where(x => rulesets.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
            {
                item.Id = null;
                _portabilityManager.Update(CurrentUserId(), item);
            }

            var warnings = new List<string>();
            configuration = configuration.ResolveFilters(_filterManager.GetAll(CurrentUserId()), ref warnings);
            configuration = configuration.ResolveRulesets(_portabilityManager.GetAll(CurrentUserId()), ref warnings);
            configuration = configuration.ResolveFlexAppPackages(_flexAppPackageManager.GetAll(CurrentUserId()), ref warnings);
            configuration = configuration.CleanLegacyValues();
            warnings.ForEach(w => _logger.Info("Configuration import: " + w));

            // A null Id, and a name that doesn't clash, make every import a new configuration.
            configuration.Id = null;
            configuration.Name = configurations.GetImportName(x => x.Name, configuration.Name);
            return _configurationManager.Update(CurrentUserId(), configuration);
        }

    }
}
