/*
 * Exposes an HTTP API under api/Template to list, read, save, delete, download, import and
 * validate templates, and to turn a template's stored configuration JSON into a new saved
 * configuration. Each action passes CurrentUserId() to the injected managers. Each action except
 * the download wraps its work in try/catch and returns a WebMessage whose Tag holds the result, or
 * an error message built from the exception. Deploy and extract share one pipeline. It saves the
 * template's filters and portability rulesets whose names are missing, parses the configuration,
 * and resolves filters, rulesets and FlexApp packages against the saved lists. It then cleans
 * legacy values and picks a name that no saved configuration uses.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.AspNet.Model.Template;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using IConfigurationManager = ProfileUnity.Public.Interfaces.Entity.Managers.IConfigurationManager;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class TemplateController : ApiControllerBase
    {
        /// <summary>
        /// Deploy and extract read from all four entity managers and can write filters, rulesets
        /// and configurations through them.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IPortabilityManager _portabilityManager;
        private readonly ITemplateManager _templateManager;

        /// <summary>
        /// Logging, role, session and message-factory services are passed to the base class; only
        /// the managers are kept here.
        /// </summary>
        public TemplateController(IConfigurationManager configurationManager, IFilterManager filterManager, IFlexAppPackageManager flexAppPackageManager, ILogManager logManager, IPortabilityManager portabilityManager, IRoleManager roleManager, ISessionManager sessionManager, ITemplateManager templateManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _configurationManager = configurationManager;
            _templateManager = templateManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
            _flexAppPackageManager = flexAppPackageManager;
        }

        [HttpDelete("{id}")]
        public WebMessage DeleteTemplate([FromRoute]string id)
        {
            // Starts as success, and only a thrown exception replaces it, so a Delete that returns
            // normally is reported as success.
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                _templateManager.Delete(CurrentUserId(), id);
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Yields text that can be placed inside an existing JSON string literal. ToJson serialises
        /// the value as a quoted JSON string, and Substring drops the first and last characters,
        /// the quotes. For example, C:\Temp serialises to "C:\\Temp" and comes back as C:\\Temp, so
        /// backslashes and quotes in a deploy variable stay escaped once substituted into the
        /// configuration text.
        /// </summary>
        private string EscapeVariableForJson(string value)
        {
            string editValue = value.ToJson();
            return editValue.Substring(1, editValue.Length - 2);
        }

        [HttpGet("{id}")]
        public WebMessage GetTemplate([FromRoute]string id)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                Template template = _templateManager.GetById(CurrentUserId(), id);
                retVal.Tag = new TemplateProxy(template);
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }
            return retVal;
        }

        [HttpGet("{id}/download")]
        public FileStreamResult GetTemplateDownload([FromRoute]string id, [FromQuery]string encoding)
        {
            try
            {
                byte[] fileContent;

                Template template = _templateManager.GetById(CurrentUserId(), id);
                // The template is wrapped in an ExportObject, the shape that PostTemplateImport
                // tries first when reading an uploaded file.
                ExportObject exportObject = new ExportObject(template);

                string json = exportObject.ToJson();

                // The encoding query value is compared case-insensitively. UNICODE selects UTF-16
                // little-endian through Encoding.Unicode, and anything else, including a missing
                // value, gives UTF-8. GetBytes writes no byte order mark in either case.
                switch (encoding?.ToUpper())
                {
                    case "UNICODE":
                    {
                        fileContent = Encoding.Unicode.GetBytes(json);
                        break;
                    }
                    default:
                    {
                        fileContent = Encoding.UTF8.GetBytes(json);
                        break;
                    }
                }

                // The stream is not disposed here because FileStreamResult reads it into the
                // response and disposes it afterwards.
                Stream stream = new MemoryStream(fileContent);
                // The name is formatted from the template name, for example Template-Base
                // Desktop.json, and passed through CleanFilename before being sent as the download
                // file name.
                string filename = FileUtility.CleanFilename("Template-{0}.json".F(template.Name));
                return File(stream, "application/octet-stream", filename);
            }
            catch (Exception ex)
            {
                // Unlike the other actions, a failure here is only logged, and null is returned
                // instead of a WebMessage.
                Logger.Error(ex, "Get templ down");
            }
            return null;
        }

        [HttpGet("")]
        public WebMessage GetTemplates([FromQuery]string searchTerm, [FromQuery]int? rows, [FromQuery]int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                long totalCount;
                // Missing rows or page become 0 through GetValueOrDefault; sidx and sord are
                // passed on unchanged.
                QueryFilter queryFilter = new QueryFilter()
                {
                    CurrentPage = page.GetValueOrDefault(),
                    ItemsPerPage = rows.GetValueOrDefault(),
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };
                // An empty search term lists templates using the filter's paging and sort, and any
                // other term runs Search. Both report the total match count, which WrapGridResults
                // combines with rows and page.
                IList<Template> templates = queryFilter.SearchTerm.IsEmpty() ?
                    _templateManager.GetAll(CurrentUserId(), queryFilter, out totalCount) :
                    _templateManager.Search(CurrentUserId(), queryFilter, out totalCount);

                // The grid receives only TemplateLiteProxy summaries; GetTemplate returns the full
                // TemplateProxy.
                retVal.Tag = WrapGridResults(templates.Select(x => new TemplateLiteProxy(x)).ToList(), rows, page, totalCount);
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }
            return retVal;
        }

        [HttpGet("{id}/validate")]
        public WebMessage GetTemplateValidate([FromRoute]string id)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                Template template = _templateManager.GetById(CurrentUserId(), id);
                // The stored configuration JSON is parsed only to check its FlexApp package
                // references against the user's saved packages, and nothing is saved. Warnings
                // added by ResolveFlexAppPackages are returned with duplicates removed, so an
                // empty list means no warning was raised.
                Configuration configuration = template.Configuration.ParseJson<Configuration>();

                IList<FlexAppPackage> flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId());
                List<string> warnings = new List<string>();
                configuration.ResolveFlexAppPackages(flexAppPackages, ref warnings);
                retVal.Tag = warnings.Distinct();
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }
            return retVal;
        }

        [HttpPost("")]
        public WebMessage PostTemplate([FromBody]Template template)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                // The template that Update returns is the one sent back, so any values it assigns
                // reach the caller inside the lite proxy.
                template = _templateManager.Update(CurrentUserId(), template);
                TemplateLiteProxy templateLiteProxy = new TemplateLiteProxy(template);
                retVal.Tag = templateLiteProxy;
            }
            catch (EntityValidationException ex)
            {
                retVal = CreateInvalidFormMessage(ex.Message);
                retVal.Tag = ex.Exceptions;
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Creates a new configuration from the template after replacing caller-chosen patterns in
        /// its JSON with caller-supplied values.
        /// </summary>
        [HttpPost("{id}/deploy")]
        public WebMessage PostTemplateDeploy([FromRoute]string id, List<System.Collections.Generic.KeyValuePair<string, string>> variables)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                Template template = _templateManager.GetById(CurrentUserId(), id);
                // A missing template returns a not-found message directly, without passing through
                // the catch.
                if (template == null) return CreateErrorMessage(Res.WmTemplateNotFoundById, id);
                IList<Configuration> configurations = _configurationManager.GetAll(CurrentUserId());
                IList<Filter> filters = _filterManager.GetAll(CurrentUserId());
                IList<PortabilityRuleset> portabilityRulesets = _portabilityManager.GetAll(CurrentUserId());
                IList<FlexAppPackage> flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId());

                // The configuration JSON is parsed twice. It is parsed here as an import proxy to
                // reach the embedded Filters and PortabilityRulesets, and again after variable
                // substitution as the configuration itself.
                ConfigurationImportProxy configurationImport = template.Configuration.ParseJson<ConfigurationImportProxy>();
                // One entry per exact name is taken, and it is saved only when no saved filter
                // matches it case-insensitively. For example, with a saved filter named Office,
                // template filters office and Sales add only Sales.
                foreach (Filter item in configurationImport.Filters.DistinctBy(x => x.Name).Where(x => filters.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    // The Id is blanked before saving, for the same reason given at the matching
                    // step in extract.
                    item.Id = "";
                    _filterManager.Update(CurrentUserId(), item);
                }

                foreach (PortabilityRuleset item in configurationImport.PortabilityRulesets.DistinctBy(x => x.Name).Where(x => portabilityRulesets.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    item.Id = "";
                    _portabilityManager.Update(CurrentUserId(), item);
                }

                // Variables are applied in list order to the raw JSON text, so later keys see
                // earlier replacements. Each Key is a case-insensitive regular expression, and
                // every match is replaced by the JSON-escaped Value. For example, key %SERVER%
                // with value a\b turns "Path":"%server%" into "Path":"a\\b". An empty list leaves
                // the configuration text as stored.
                string templateConfigurationRaw = variables.Aggregate(template.Configuration, (current, variable) => Regex.Replace(current, variable.Key, EscapeVariableForJson(variable.Value), RegexOptions.IgnoreCase));
                Configuration templateConfiguration = templateConfigurationRaw.ParseJson<Configuration>().MapTo<Configuration>();
                List<string> warnings = new List<string>();
                // Filters and rulesets are fetched again, rather than reusing the lists read
                // earlier, so the names just added can resolve. All three resolvers append to one
                // warnings list, which this action does not return.
                templateConfiguration = templateConfiguration.ResolveFilters(_filterManager.GetAll(CurrentUserId()), ref warnings);
                templateConfiguration = templateConfiguration.ResolveRulesets(_portabilityManager.GetAll(CurrentUserId()), ref warnings);
                templateConfiguration = templateConfiguration.ResolveFlexAppPackages(flexAppPackages, ref warnings);
                templateConfiguration = templateConfiguration.CleanLegacyValues();
                string title = templateConfiguration.Name;

                // Searches for a name that no saved configuration uses, comparing case-sensitively
                // against the list read before anything was saved. If Base and Base - (1) exist,
                // i=1 gives Base - (1), which is taken, and i=2 gives Base - (2), which ends the
                // loop.
                for (int i = 1; configurations.FirstOrDefault(x => x.Name == title) != null; i++)
                {
                    title = "{0} - {1}".F(templateConfiguration.Name, "({0})".F(i));
                }

                templateConfiguration.Name = title;
                // Comments records the source template's name on the new configuration.
                templateConfiguration.Comments = "Created with Template: {0}".F(template.Name);
                // Id is nulled so that Update is not handed the id carried in the template JSON;
                // the saved result goes back in Tag.
                templateConfiguration.Id = null;
                retVal.Tag = _configurationManager.Update(CurrentUserId(), templateConfiguration);
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(ex);
            }

            return retVal;
        }

        /// <summary>
        /// Runs the deploy pipeline without variable substitution and without setting Comments, and
        /// reports the chosen name in the success message.
        /// </summary>
        [HttpPost("{id}/extractconfiguration")]
        public WebMessage PostTemplateExtractConfiguration([FromRoute]string id)
        {
            // retVal is assigned only inside the try or the catch, since the not-found branch
            // returns directly.
            WebMessage retVal;
            try
            {
                Template template = _templateManager.GetById(CurrentUserId(), id);
                if (template == null) return CreateErrorMessage(Res.WmTemplateNotFoundById, id);
                IList<Configuration> configurations = _configurationManager.GetAll(CurrentUserId());
                IList<Filter> filters = _filterManager.GetAll(CurrentUserId());
                IList<PortabilityRuleset> portabilityRulesets = _portabilityManager.GetAll(CurrentUserId());
                IList<FlexAppPackage> flexAppPackages = _flexAppPackageManager.GetAll(CurrentUserId());

                ConfigurationImportProxy configurationImport = template.Configuration.ParseJson<ConfigurationImportProxy>();
                // As in deploy, the Id is cleared, so Update stores each filter under a new
                // identity instead of overwriting one the template's Id points at.
                foreach (Filter item in configurationImport.Filters.DistinctBy(x => x.Name).Where(x => filters.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    item.Id = "";
                    _filterManager.Update(CurrentUserId(), item);
                }

                foreach (PortabilityRuleset item in configurationImport.PortabilityRulesets.DistinctBy(x => x.Name).Where(x => portabilityRulesets.FirstOrDefault(y => y.Name.EqualsIc(x.Name)) == null))
                {
                    item.Id = "";
                    _portabilityManager.Update(CurrentUserId(), item);
                }

                Configuration configuration = template.Configuration.ParseJson<Configuration>().MapTo<Configuration>();
                List<string> warnings = new List<string>();
                configuration = configuration.ResolveFilters(_filterManager.GetAll(CurrentUserId()), ref warnings);
                configuration = configuration.ResolveRulesets(_portabilityManager.GetAll(CurrentUserId()), ref warnings);
                configuration = configuration.ResolveFlexAppPackages(flexAppPackages, ref warnings);
                configuration = configuration.CleanLegacyValues();
                string title = configuration.Name;
                
                for (int i = 1; configurations.FirstOrDefault(x => x.Name == title) != null; i++)
                {
                    title = "{0} - {1}".F(configuration.Name, "({0})".F(i));
                }

                configuration.Name = title;
                configuration.Id = null;
                retVal = CreateSuccessMessage("Successfully extract configuration as: " + title);
                retVal.Tag = _configurationManager.Update(CurrentUserId(), configuration);
            }
            catch (Exception ex)
            {
                // Unlike deploy, the error carries only ex.Message after a fixed prefix.
                retVal = CreateErrorMessage("Could not extract configuration from template: ", ex.Message);
            }

            return retVal;
        }

        /// <summary>
        /// Accepts an uploaded JSON file in one of two shapes and saves every template it contains
        /// as a new template.
        /// </summary>
        [HttpPost("import")]
        public WebMessage PostTemplateImport(IFormFile file)
        {
            WebMessage retVal = CreateSuccessMessage();
            try
            {
                if (file != null)

                {
                    using (TextReader reader = new StreamReader(file.OpenReadStream()))
                    {
                        string json = reader.ReadToEnd();
                        ExportObject exportObject = json.ParseJson<ExportObject>();
                        IList<Template> tempList = new List<Template>();
                        // Existing templates are read once so that UpdateTemplate can choose
                        // import names that avoid them.
                        IList<Template> templates = _templateManager.GetAll(CurrentUserId());

                        // A non-empty ProuVersion marks the ExportObject shape, and each of its
                        // Templates is saved. Otherwise the whole text is read as a single
                        // Template. That template must have a Configuration, or
                        // InvalidTemplateImportException is thrown and reported by the catch
                        // below.
                        if (exportObject.ProuVersion.IsNotEmpty())
                        {
                            foreach (Template template in exportObject.Templates)
                            {
                                tempList.Add(UpdateTemplate(template, templates));
                            }
                        }
                        else
                        {
                            Template template = json.ParseJson<Template>();
                            if (template?.Configuration == null) throw new InvalidTemplateImportException(Res.InvalidTemplateImport);
                            tempList.Add(UpdateTemplate(template, templates));
                        }
                        retVal.Tag = tempList;
                        return retVal;
                    }
                }
                else
                {
                    // A request without a file part is reported as an import error through the
                    // catch below.
                    throw new InvalidWebServiceCallException("Post call is incorrect.");
                }
            }
            catch (Exception ex)
            {
                retVal = CreateErrorMessage(Res.WmCouldNotImportTemplate, ex.Message);
            }
            return retVal;
        }

        /// <summary>
        /// Saves an imported template as a new entity. Id is cleared, a fresh Uuid replaces any
        /// imported one, and GetImportName picks the stored name from the existing templates' names
        /// and the incoming name.
        /// </summary>
        private Template UpdateTemplate(Template template, IEnumerable<Template> templates)
        {
            template.Id = null;
            template.Uuid = Guid.NewGuid();
            string importName = templates.GetImportName(x => x.Name, template.Name);
            template.Name = importName;
            return _templateManager.Update(CurrentUserId(), template);
        }
    }
}
