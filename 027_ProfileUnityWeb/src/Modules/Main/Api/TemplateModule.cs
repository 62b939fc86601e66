/*
 * Serves an authenticated web API for templates, passing the module name "template" to its base
 * class, and wires each HTTP route to a private handler. Most handlers start with a success
 * message and replace it with an error message if anything throws, so failures come back in the
 * message body. Deploy and extract both read a template's stored configuration JSON, save any
 * filters and portability rulesets whose names the user lacks, resolve references against the
 * user's current items, pick a configuration name that isn't taken and save the result. Import
 * reads the first uploaded file as an export or a bare template and stores each template with a
 * cleared id, a fresh Uuid and a name from GetImportName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Nancy;
using Nancy.ModelBinding;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Extensions;
using ProfileUnity.Web.Prou.Proxies;
using ProfileUnity.Mongo.Db;
using Nancy.Extensions;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public class TemplateModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Every manager call in this module passes CurrentUserId, so lookups and saves are scoped
        /// to the calling user.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IPortabilityManager _portabilityManager;
        private readonly ITemplateManager _templateManager;

        public TemplateModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, ITemplateManager templateManager, IConfigurationManager configurationManager,
            IFilterManager filterManager, IPortabilityManager portabilityManager, IFlexAppPackageManager flexAppPackageManager, ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "template")
        {
            _templateManager = templateManager;
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
            _flexAppPackageManager = flexAppPackageManager;
            // Every route runs its handler through RerouteOrRun, and the handler's return value (a
            // WebMessage, a stream response or null) becomes the route's result.
            Delete[@"{id}"] = o => RerouteOrRun(() => DeleteTemplate(o));

            Get[@""] = o => RerouteOrRun(GetTemplates);
            Get[@"{id}"] = o => RerouteOrRun(() => GetTemplate(o));
            Get[@"{id}/validate"] = o => RerouteOrRun(() => GetTemplateValidate(o));
            Get[@"{id}/download"] = o => RerouteOrRun(() => GetTemplateDownload(o));
            Post[@""] = o => RerouteOrRun(PostTemplate);
            Post[@"import"] = o => RerouteOrRun(PostTemplateImport);
            Post[@"{id}/deploy"] = o => RerouteOrRun(() => PostTemplateDeploy(o));
            Post[@"{id}/extractconfiguration"] = o => RerouteOrRun(() => PostTemplateExtractConfiguration(o));
        }

        /// <summary>
        /// An error from Delete is turned into an error message rather than escaping the route.
        /// </summary>
        private object DeleteTemplate(dynamic o)
        {
            var message = CreateSuccessMessage();
            try
            {
                var id = (string)o.id;

                _templateManager.Delete(CurrentUserId, id);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Serializes the value, then drops the first and last characters, which for a JSON string
        /// literal are the surrounding quotes; if ToJson turns a"b into "a\"b" (six characters),
        /// Substring(1, 4) leaves a\"b, which can be placed inside an existing JSON string.
        /// </summary>
        private string EscapeVariableForJson(string value)
        {
            var str = value.ToJson();
            return str.Substring(1, str.Length - 2);
        }

        private object GetTemplate(dynamic o)
        {
            var message = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;

                message.Tag = new TemplateProxy(_templateManager.GetById(CurrentUserId, id));
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Returns the template wrapped in an ExportObject as a JSON file download; on any
        /// exception it only logs and returns null, with no error message.
        /// </summary>
        private object GetTemplateDownload(dynamic o)
        {
            try
            {
                var id = (string)o.id;

                var encoding = (string)Request.Query.encoding;

                var t = _templateManager.GetById(CurrentUserId, id);

                var ex = new ExportObject(t);

                var json = ex.ToJson();

                byte[] bytes;
                // The null check lets a missing encoding parameter reach the default branch;
                // "unicode" in any case gives UTF-16 little-endian bytes, and any other value
                // gives UTF-8.
                switch ((encoding ?? string.Empty).ToUpper())
                {
                    case "UNICODE":
                        bytes = Encoding.Unicode.GetBytes(json);
                        break;
                    default:
                        bytes = Encoding.UTF8.GetBytes(json);
                        break;
                }

                Stream stream = new MemoryStream(bytes);
                // The template name is placed in the file name and then passed through
                // CleanFilename.
                var filename = FileUtility.CleanFilename("Template-{0}.json".F(t.Name));

                return Response
                    .AsStream(stream, "application/octet-stream")
                    .AsDownload(filename);
                
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get templ down");
            }

            return null;
        }

        /// <summary>
        /// Page, Rows, sort and search values come from the base module and are copied into one
        /// QueryFilter.
        /// </summary>
        private object GetTemplates()
        {
            var message = CreateSuccessMessage();

            try
            {
                var qf = new QueryFilter
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm,
                };

                long records;

                // An empty search term lists every template page by page, and anything else goes
                // through Search; either way records receives the total count that the grid
                // wrapper needs.
                IList<Template> results = qf.SearchTerm.IsEmpty()
                    ? _templateManager.GetAll(CurrentUserId, qf, out records)
                    : _templateManager.Search(CurrentUserId, qf, out records);

                message.Tag = this.WrapGridResults(results.Select(x => new TemplateLiteProxy(x)).ToList(), Page, Rows, records);
            }
            catch (Exception ex)
            {
                message = this.CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Validation only checks FlexApp references: the template's configuration is resolved
        /// against the user's packages, the resolved configuration is discarded, and the warnings
        /// are returned with duplicates removed.
        /// </summary>
        private object GetTemplateValidate(dynamic o)
        {
            var message = CreateSuccessMessage();
            try
            {
                var id = (string)o.id;

                var template = _templateManager.GetById(CurrentUserId, id);
                var configuration = template.Configuration.ParseJson<Configuration>(false);
                var flexappPackages = _flexAppPackageManager.GetAll(CurrentUserId);

                List<String> warnings = new List<string>();

                configuration.ResolveFlexAppPackages(flexappPackages, ref warnings);

                message.Tag = warnings.Distinct();
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            
            return message;
        }

        /// <summary>
        /// Binds the request body to a Template, saves it, and returns a lite proxy of the saved
        /// entity.
        /// </summary>
        private object PostTemplate()
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                var t = this.Bind<Template>();

                t = _templateManager.Update(CurrentUserId, t);

                message.Tag = new TemplateLiteProxy(t);
            }
            catch (EntityValidationException ex)
            {
                message = CreateInvalidFormMessage(ex.Message);
                message.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// The request body is a list of key/value pairs whose keys are matched in the template's
        /// configuration text and replaced with the values.
        /// </summary>
        private object PostTemplateDeploy(dynamic o)
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                var id = (string)o.id;
                var variables = this.Bind<List<KeyValuePair<string, string>>>();
                var template = _templateManager.GetById(CurrentUserId, id);

                if (template == null)
                    return CreateErrorMessage(Res.WmTemplateNotFoundById, id);

                // The existing configurations are read once, before the new one is saved, and are
                // only used for the name check below.
                var configurations = _configurationManager.GetAll(CurrentUserId);
                var filters = _filterManager.GetAll(CurrentUserId);
                var portabilityRulesets = _portabilityManager.GetAll(CurrentUserId);
                var flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId);

                var importConfig = template.Configuration.ParseJson<ConfigurationImportProxy>(false);

                // Create missing filters and portability rulesets.
                foreach (var filter in importConfig.Filters.DistinctBy(x => x.Name).Where(x => filters.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    // The Id carried in the template is cleared before the filter is saved.
                    filter.Id = "";
                    _filterManager.Update(CurrentUserId, filter);
                }

                foreach (var ruleset in importConfig.PortabilityRulesets.DistinctBy(x => x.Name).Where(x => portabilityRulesets.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    ruleset.Id = "";
                    _portabilityManager.Update(CurrentUserId, ruleset);
                }

                // Resolve variables.  Escape any special characters.
                var config = variables.Aggregate(template.Configuration,
                    (current, variable) => Regex.Replace(current, variable.Key, EscapeVariableForJson(variable.Value), RegexOptions.IgnoreCase));

                // Resolve references (Filters, Rulesets and FlexApps).
                var configData = config.ParseJson<Configuration>(false).MapTo<Configuration>();
                var warnings = new List<string>();

                // Filters and rulesets are read again here so the ones just created can be
                // resolved; FlexApp packages reuse the earlier list because none are created.
                configData = configData.ResolveFilters(_filterManager.GetAll(CurrentUserId), ref warnings);
                configData = configData.ResolveRulesets(_portabilityManager.GetAll(CurrentUserId), ref warnings);
                configData = configData.ResolveFlexAppPackages(flexAppPackages, ref warnings);

                configData = configData.CleanLegacyValues();

                // Resolve names
                var title = configData.Name;
                // Names are compared with ==, so case matters here, unlike the filter and ruleset
                // checks; if "Base" and "Base - (1)" both exist, n=1 gives a name already taken,
                // and n=2 gives "Base - (2)".
                int n = 1;

                while (configurations.FirstOrDefault(x => x.Name == title) != null)
                {
                    // Each candidate is built from the original name, not the previous candidate,
                    // so the suffixes don't stack.
                    title = "{0} - {1}".F(configData.Name, "({0})".F(n));
                    n++;
                }

                configData.Name = title;
                configData.Comments = "Created with Template: {0}".F(template.Name);

                configData.Id = null;

                // The Tag holds whatever the configuration manager returns from saving.
                message.Tag = _configurationManager.Update(CurrentUserId, configData);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Runs the same steps as deploy, except that no variables are substituted and no comment
        /// is set, and the success text names the final configuration.
        /// </summary>
        private object PostTemplateExtractConfiguration(dynamic o)
        {
                WebMessage message;

            try
            {
                var id = (string)o.id;
                var template = _templateManager.GetById(CurrentUserId, id);

                if (template == null)
                    return CreateErrorMessage(Res.WmTemplateNotFoundById, id);

                var configurations = _configurationManager.GetAll(CurrentUserId);
                var filters = _filterManager.GetAll(CurrentUserId);
                var portabilityRulesets = _portabilityManager.GetAll(CurrentUserId);
                var flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId);

                // Only the filter and ruleset lists are used to decide what to create; the
                // configurations list is used for the name check.
                var importConfig = template.Configuration.ParseJson<ConfigurationImportProxy>(false);

                // Create missing filters, portability rulesets.  
                // Flexapps should be seen by the resolve function as existing, because they are in the target environment.
                foreach (var filter in importConfig.Filters.DistinctBy(x => x.Name).Where(x => filters.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    filter.Id = "";
                    _filterManager.Update(CurrentUserId, filter);
                }

                foreach (var ruleset in importConfig.PortabilityRulesets.DistinctBy(x => x.Name).Where(x => portabilityRulesets.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    ruleset.Id = "";
                    _portabilityManager.Update(CurrentUserId, ruleset);
                }

                // Resolve references (Filters, Rulesets and FlexApps).
                var configData = template.Configuration.ParseJson<Configuration>(false).MapTo<Configuration>();
                var warnings = new List<string>();

                configData = configData.ResolveFilters(_filterManager.GetAll(CurrentUserId), ref warnings);
                configData = configData.ResolveRulesets(_portabilityManager.GetAll(CurrentUserId), ref warnings);
                configData = configData.ResolveFlexAppPackages(flexAppPackages, ref warnings);

                configData = configData.CleanLegacyValues();

                // Resolve names
                var title = configData.Name;
                int n = 1;

                while (configurations.FirstOrDefault(x => x.Name == title) != null)
                {
                    title = "{0} - {1}".F(configData.Name, "({0})".F(n));
                    n++;
                }

                configData.Name = title;
                configData.Id = null;

                // The success message is built before the save; if Update throws, the catch below
                // replaces it with an error message that carries the exception text.
                message = CreateSuccessMessage("Successfully extract configuration as: " + title);

                message.Tag = _configurationManager.Update(CurrentUserId, configData);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage("Could not extract configuration from template: {0}", ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Only the first uploaded file is read, and a request with no file reaches the catch
        /// through the exception below.
        /// </summary>
        private object PostTemplateImport()
        {
            WebMessage message = CreateSuccessMessage();

            try
            {
                var fileUpload = Request.Files.FirstOrDefault();

                if (fileUpload != null)
                {
                    using (TextReader textReader = new StreamReader(fileUpload.Value))
                    {
                        var json = textReader.ReadToEnd();
                        var export = json.ParseJson<ExportObject>(false);

                        IList<Template> templates = new List<Template>();
                        // All existing templates are read once, so each import name is checked
                        // against the templates that existed before this request, not against ones
                        // added earlier in the loop.
                        var allTemplates = _templateManager.GetAll(CurrentUserId);

                        // A non-empty ProuVersion marks a full export, whose Templates list is
                        // imported one by one; otherwise the same JSON is parsed again as a single
                        // template.
                        if (export.ProuVersion.IsNotEmpty())
                        {
                            foreach (var template in export.Templates)
                                templates.Add(UpdateTemplate(template, allTemplates));
                        }
                        else
                        {
                            // Just in case they send over a configuration artifact.  This is no longer advertised, but may show up anyway.
                            // It seems silly, but one could export a configuration from any ProfileUnity machine.  This will improve compatibility.
                            var bareTemplate = json.ParseJson<Template>(false);
                            // A bare template with no Configuration, or JSON that parses to null,
                            // is refused with an invalid-import exception.
                            if (bareTemplate?.Configuration == null)
                                throw new InvalidTemplateImportException(Res.InvalidTemplateImport);

                            templates.Add(UpdateTemplate(bareTemplate, allTemplates));
                        }  
                        message.Tag = templates;
                    }
                }
                else
                {
                    throw new InvalidWebServiceCallException("Post call is incorrect.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file or an invalid template, is reported with
                // the could-not-import text and the exception message.
                message = CreateErrorMessage(Res.WmCouldNotImportTemplate, ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Prepares an incoming template for saving by clearing its Id, giving it a new Uuid and
        /// replacing its name with one that GetImportName derives from the existing templates'
        /// names.
        /// </summary>
        private Template UpdateTemplate(Template template, IEnumerable<Template> templates)
        {
            template.Id = null;
            template.Uuid = Guid.NewGuid();

            var name = templates.GetImportName(x => x.Name, template.Name);

            template.Name = name;

            return _templateManager.Update(CurrentUserId, template);
        }
    }
}
