/*
 * Serves HTTP endpoints under api/Portability for portability rulesets: paged listing with
 * sorting, fetching one ruleset, saving, copying, enabling or disabling, deleting, exporting to
 * JSON files, importing uploaded JSON, and producing PDF or text reports. Storage goes through the
 * portability manager. The configuration manager is asked which configurations reference a
 * ruleset; that answer blocks deletion and fills the UsedIn column. Most actions return a
 * WebMessage that carries its payload in Tag and turns exceptions into error messages, while file
 * actions return a stream, or null after logging. Every action that changes rulesets calls
 * RequiresAnyClaim for admin or update-ruleset before its try block.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MongoDB.Driver;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.Config;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [ApiController]
    [Route("api/[controller]")]
    public class PortabilityController : ApiControllerBase
    {
        /// <summary>
        /// Used to find configurations that reference a ruleset, both to block deletion and to
        /// count UsedIn.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        private readonly IPortabilityManager _portabilityManager;
        /// <summary>
        /// Builds the PDF or text report streams in GetPortabilityReport.
        /// </summary>
        private readonly IReportFactory _reportFactory;
        /// <summary>
        /// Read only for Settings.GovMode, which is passed to report creation.
        /// </summary>
        private readonly IWebServiceManager _webServiceManager;

        public PortabilityController(IConfigurationManager configurationManager, ILogManager logManager, IPortabilityManager portabilityManager, IReportFactory reportFactory, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _configurationManager = configurationManager;
            _portabilityManager = portabilityManager;
            _reportFactory = reportFactory;
            _webServiceManager = webServiceManager;
        }

        /// <summary>
        /// Batch removal by a JSON list of ids; rulesets still referenced by configurations are
        /// kept and listed back to the caller.
        /// </summary>
        [HttpPost("remove")]
        public WebMessage PostRemovePortability([FromBody] List<string> idList)
        {
            // This call sits outside the try, so whatever it raises is not converted into an error
            // WebMessage here.
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();

            try
            {
                var refs = new List<string>();
                foreach (string id in idList)
                {
                    // The per-id try lets one bad id be logged and skipped while the remaining ids
                    // are still processed; such failures appear only in the log, not in the
                    // returned message.
                    try
                    {
                        var entity = _portabilityManager.GetById(CurrentUserId(), id);
                        var result = _configurationManager.GetAllByPortabilityId(CurrentUserId(), id, null, out _);
                        // A ruleset is deleted only when no configuration refers to it by
                        // portability id; otherwise its name is kept for the info message.
                        if (result.Count < 1)
                        {
                            _portabilityManager.Delete(CurrentUserId(), entity.Id);
                        }
                        else
                        {
                            refs.Add(entity.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Attempting to remove Portability Ruleset failed: " + ex.Message);
                    }
                }

                if (refs.Any())
                {
                    // The info message replaces the success message only when at least one ruleset
                    // was kept, so a call that deleted everything, or whose failures were only
                    // logged, still reports success.
                    message = CreateInfoMessage(Localization.Properties.Res.WmConfigurationModulesReferenced, "Portability Ruleset");
                    foreach (string portabilityName in refs)
                    {
                        // Names are HTML-encoded because the message itself carries markup; for
                        // example, kept names A and B produce the base text followed by two bullet
                        // lines.
                        message.Message = message.Message + "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(portabilityName);
                    }
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Accepts one id or a comma-separated list in the route, for example "a,b".
        /// </summary>
        [HttpDelete("{id}")]
        public WebMessage DeletePortability([FromRoute] string id)
        {
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();
            try
            {
                // The comma path has no per-id catch: the first failure ends the loop, earlier
                // deletions stay done, and the whole result becomes an error message.
                if (id.Contains(","))
                {
                    var refs = new List<string>();
                    foreach (string mid in id.Split(','))
                    {
                        var entity = _portabilityManager.GetById(CurrentUserId(), mid);
                        var result = _configurationManager.GetAllByPortabilityId(CurrentUserId(), mid, null, out _);
                        if (result.Count < 1)
                        {
                            _portabilityManager.Delete(CurrentUserId(), entity.Id);
                        }
                        else
                        {
                            refs.Add(entity.Name);
                        }
                    }

                    if (refs.Any())
                    {
                        message = CreateInfoMessage(Localization.Properties.Res.WmConfigurationModulesReferenced, "Portability");
                        foreach (string portabilityName in refs)
                        {
                            message.Message = message.Message + "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(portabilityName);
                        }
                    }
                }
                else
                {
                    var entity = _portabilityManager.GetById(CurrentUserId(), id);
                    // The single-id path looks up references with GetAllByRulesetId rather than
                    // GetAllByPortabilityId, and its info message lists no names.
                    var result = _configurationManager.GetAllByRulesetId(CurrentUserId(), id);
                    if (result.Count < 1)
                    {
                        _portabilityManager.Delete(CurrentUserId(), entity.Id);
                    }
                    else
                    {
                        message = CreateInfoMessage(Localization.Properties.Res.WmConfigurationModulesReferenced, "Portability Ruleset");
                    }
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Grid listing: rows and page drive paging, sidx and sord drive sorting, and searchTerm
        /// switches from GetAll to Search.
        /// </summary>
        [HttpGet("")]
        public WebMessage GetPortabilities([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var message = CreateSuccessMessage();
            try
            {
                // Check if this is a calculated field that needs special handling
                var validFilterFields = new[] { "UsedIn", "DateCreated", "DateLastModified" };
                // UsedIn is not a stored column. Sorting on it, or on either date field, needs the
                // full result set sorted in memory before paging.
                bool isCalculatedField = PaginationHelper.IsCalculatedField(sidx, validFilterFields);

                // Create query filter - need all data for calculated field sorting
                QueryFilter queryFilter;
                if (!isCalculatedField)
                {
                    // Missing rows or page become 0 through GetValueOrDefault.
                    queryFilter = new QueryFilter
                    {
                        CurrentPage = page.GetValueOrDefault(),
                        ItemsPerPage = rows.GetValueOrDefault(),
                        SortBy = sidx,
                        SortOrder = sord,
                        SearchTerm = searchTerm
                    };
                }
                else
                {
                    // For calculated field sorting, use the helper method
                    queryFilter = PaginationHelper.CreateQueryFilterForCalculatedField(page, rows, sidx, sord, searchTerm);
                }

                // Execute query
                var rElemList = queryFilter.SearchTerm.IsEmpty()
                    ? _portabilityManager.GetAll(CurrentUserId(), queryFilter, out long rRecords)
                    : _portabilityManager.Search(CurrentUserId(), queryFilter, out rRecords);

                // Track config counts for each item
                var configCounts = new Dictionary<string, long>();
                // Each ruleset costs one count query against configurations. Because the foreach
                // variable is fresh on each iteration, each expression binds its own rElem.
                foreach (var rElem in rElemList)
                {
                    Expression<Func<Configuration, bool>> expReferences = x => x.PortabilitySettings.Any(p => p.PortabilityRulesetId == rElem.Id);
                    _configurationManager.GetAllIgnoreHidden(CurrentUserId(), null, expReferences, null, out long configCount);
                    // Dictionary.Add throws on a repeated Id, which would turn the whole response
                    // into an error.
                    configCounts.Add(rElem.Id, configCount);
                }

                // Project to proxy objects
                var projectedItems = rElemList.Select(x => new PortabilityRulesetLiteProxy(x)).ToList();

                // Assign computed UsedIn values
                foreach (var proxy in projectedItems)
                {
                    // A ruleset missing from the dictionary gets the default pair, so UsedIn
                    // becomes 0.
                    proxy.UsedIn = configCounts.FirstOrDefault(x => proxy.Id == x.Key).Value;
                }

                if (isCalculatedField)
                {
                    // Apply in-memory sorting for calculated fields
                    List<PortabilityRulesetLiteProxy> sortedList;
                    if (string.Equals(sidx, "UsedIn", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the exact lowercase "desc" sorts descending; "DESC" or an empty
                        // value sorts ascending.
                        sortedList = sord == "desc"
                            ? projectedItems.OrderByDescending(u => u.UsedIn).ToList()
                            : projectedItems.OrderBy(u => u.UsedIn).ToList();
                    }
                    else
                    {
                        // DateCreated and DateLastModified are sorted through the generic
                        // ApplySorting with a filter holding only the sort fields.
                        var stringSortQf = new QueryFilter { SortBy = sidx, SortOrder = sord };
                        sortedList = projectedItems.ApplySorting(stringSortQf);
                    }

                    // Paging happens here, after the in-memory sort, using the requested rows and
                    // page and the total record count.
                    message.Tag = sortedList.ApplyPaginationToSortedResults(rows, page, rRecords);
                }
                else
                {
                    // The query already paged and sorted these items, so they are only wrapped for
                    // the grid.
                    message.Tag = WrapGridResults(projectedItems, rows, page, rRecords);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Exports rulesets as a JSON file. "*" selects all of them; otherwise the route holds
        /// comma-separated ids.
        /// </summary>
        [HttpGet("download/{ids}")]
        public FileStreamResult GetPortabilityDownloadMultiple([FromRoute] string ids, [FromQuery] string encoding)
        {
            try
            {
                Expression<Func<PortabilityRuleset, bool>> q = null;
                string fname = null;

                if (ids == "*")
                {
                    fname = "AllPortabilityRulesets.json";
                    q = x => true;
                }
                else
                {
                    fname = "SelectedPortabilityRuleset.json";
                    // A HashSet removes duplicates, so "a,b,a" matches rulesets a and b once each.
                    var hids = new HashSet<string>(ids.Split(','));
                    q = x => hids.Contains(x.Id);
                }

                var list = _portabilityManager.GetAll(CurrentUserId(), q);
                // The first ruleset goes to the ExportObject constructor and the rest are
                // appended. When nothing matches, list[0] throws, the exception is logged, and
                // null is returned.
                var exportObject = new ExportObject(list[0]);
                exportObject.PortabilityRulesets.AddRange(list.Skip(1));
                var s1 = exportObject.ToJson();

                // The encoding query value picks UTF-16 or UTF-8 through EncodeString.
                var bytes = EncodeString(s1, encoding);
                var stream = new System.IO.MemoryStream(bytes);
                // The file name depends only on whether "*" was used, not on which rulesets were
                // selected.
                return File(stream, "application/octet-stream", fname);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get port down M");
            }

            return null;
        }

        /// <summary>
        /// Same export as the GET variant, but the id list arrives as the exportIds form field.
        /// </summary>
        [HttpPost("download")]
        public FileStreamResult PostDownloadPortability([FromForm] string exportIds, [FromQuery] string encoding)
        {
            try
            {
                Expression<Func<PortabilityRuleset, bool>> q = null;
                string fname = null;

                var ids = exportIds;
                if (ids == "*")
                {
                    fname = "AllPortabilityRulesets.json";
                    q = x => true;
                }
                else
                {
                    fname = "SelectedPortabilityRuleset.json";
                    var hids = new HashSet<string>(ids.Split(','));
                    q = x => hids.Contains(x.Id);
                }

                var list = _portabilityManager.GetAll(CurrentUserId(), q);
                var exportObject = new ExportObject(list[0]);
                exportObject.PortabilityRulesets.AddRange(list.Skip(1));
                var s1 = exportObject.ToJson();

                var bytes = EncodeString(s1, encoding);
                var stream = new System.IO.MemoryStream(bytes);
                return File(stream, "application/octet-stream", fname);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get port down");
            }

            return null;
        }

        /// <summary>
        /// A null encoding counts as "UNICODE". The value is upper-cased, so "unicode" gives UTF-16
        /// little-endian, while any other value, such as "utf8", gives UTF-8. GetBytes adds no
        /// byte-order mark.
        /// </summary>
        private byte[] EncodeString(string str, string encoding = "UNICODE")
        {
            var enc = (encoding ?? "UNICODE").ToUpper();
            if (enc == "UNICODE")
            {
                return Encoding.Unicode.GetBytes(str);
            }
            else
            {
                return Encoding.UTF8.GetBytes(str);
            }
        }

        [HttpGet("{id}")]
        public WebMessage GetPortability([FromRoute] string id)
        {
            var message = CreateSuccessMessage();
            try
            {
                // The entity is wrapped in PortabilityRulesetProxy before being returned in Tag.
                message.Tag = new PortabilityRulesetProxy(_portabilityManager.GetById(CurrentUserId(), id));
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        [HttpGet("{id}/disable")]
        public WebMessage GetPortabilityDisable([FromRoute] string id)
        {
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();
            try
            {
                var entity = _portabilityManager.GetById(CurrentUserId(), id);
                _logger.Info("Disabling Portability Ruleset '{0}'", entity.Name);
                // Disabling only sets the flag and saves the entity; configurations that reference
                // the ruleset are not checked.
                entity.Disabled = true;
                _portabilityManager.Update(CurrentUserId(), entity);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Exports one ruleset. The encoding rule is the same as in EncodeString, written inline.
        /// </summary>
        [HttpGet("{id}/download")]
        public FileStreamResult GetPortabilityDownload([FromRoute] string id, [FromQuery] string encoding)
        {
            try
            {
                var entity = _portabilityManager.GetById(CurrentUserId(), id);
                var exportObject = new ExportObject(entity);
                var s1 = exportObject.ToJson();

                byte[] bytes = (encoding ?? "UNICODE").ToUpper() == "UNICODE" ? Encoding.Unicode.GetBytes(s1) : Encoding.UTF8.GetBytes(s1);
                var stream = new System.IO.MemoryStream(bytes);
                // The file name is built from the ruleset name and passed through CleanFilename;
                // for example, a ruleset named Office gives "Portability-Office.json" before
                // cleaning.
                var name = FileUtility.CleanFilename("Portability-{0}.json".F(entity.Name));
                return File(stream, "application/octet-stream", name);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get port down 2");
            }
            return null;
        }

        [HttpGet("{id}/enable")]
        public WebMessage GetPortabilityEnable([FromRoute] string id)
        {
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();
            try
            {
                var entity = _portabilityManager.GetById(CurrentUserId(), id);
                _logger.Info("Enabling Portability Ruleset '{0}'", entity.Name);
                entity.Disabled = false;
                _portabilityManager.Update(CurrentUserId(), entity);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        [HttpGet("{id}/report/{format}")]
        public FileStreamResult GetPortabilityReport([FromRoute] string id, [FromRoute] string format)
        {
            try
            {
                var entity = _portabilityManager.GetById(CurrentUserId(), id);
                System.IO.Stream reportStream = null;
                string reportExtension;
                ReportFormatType reportFormat;
                // The parse ignores case, and its result is not checked. A format that fails to
                // parse leaves the enum's default value, and only a value equal to Pdf selects the
                // PDF branch.
                Enum.TryParse(format, true, out reportFormat);
                if (reportFormat == ReportFormatType.Pdf)
                {
                    reportExtension = ".pdf";
                    // The five null arguments and the GovMode flag are passed identically in both
                    // branches; only the report interface type differs.
                    reportStream = _reportFactory.CreateReport<IPdfReport>(entity, null, null, null, _webServiceManager.Settings.GovMode, null).Run();
                }
                else
                {
                    reportExtension = ".txt";
                    reportStream = _reportFactory.CreateReport<ITextReport>(entity, null, null, null, _webServiceManager.Settings.GovMode, null).Run();
                }

                var name = FileUtility.CleanFilename("Portability-{0}{1}".F(entity.Name, reportExtension));
                // The report stream is handed to File, which writes it into the response.
                return File(reportStream, "application/octet-stream", name);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Get port rpt");
            }
            return null;
        }

        /// <summary>
        /// Sends the posted ruleset to Update and returns the saved result as a proxy.
        /// </summary>
        [HttpPost("")]
        public WebMessage PostPortability([FromBody] PortabilityRuleset portabilityRuleset)
        {
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();
            try
            {
                portabilityRuleset = _portabilityManager.Update(CurrentUserId(), portabilityRuleset);
                message.Tag = new PortabilityRulesetProxy(portabilityRuleset);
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

        [HttpPost("{id}/copy")]
        public WebMessage PostPortabilityCopy([FromRoute] string id)
        {
            RequiresAnyClaim("admin", "update-ruleset");
            var message = CreateSuccessMessage();
            try
            {
                // Clone works from the stored ruleset with this id, and the returned entity is
                // sent back unwrapped.
                var newPortabilityRuleset = _portabilityManager.Clone(CurrentUserId(), id);
                message.Tag = newPortabilityRuleset;
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }
            return message;
        }

        /// <summary>
        /// Imports from an uploaded JSON file, which is either an export bundle or a single
        /// ruleset.
        /// </summary>
        [HttpPost("import")]
        public WebMessage PostPortabilityImport(IFormFile file)
        {
            RequiresAnyClaim("admin", "update-ruleset");

            var message = CreateSuccessMessage();
            try
            {
                if (file != null)
                {
                    using var reader = new System.IO.StreamReader(file.OpenReadStream());
                    string s1 = reader.ReadToEnd();

                    // A non-empty ProuVersion marks the file as an ExportObject bundle, and every
                    // ruleset in it is imported.
                    var exportStruct = s1.ParseJson<ExportObject>();
                    IList<PortabilityRuleset> ruleSets = new List<PortabilityRuleset>();
                    // Existing rulesets are read once before any import, so rulesets added during
                    // this call are not part of the name comparison for later ones.
                    var list = _portabilityManager.GetAll(CurrentUserId());
                    if (exportStruct.ProuVersion.IsNotEmpty())
                    {
                        foreach (var x in exportStruct.PortabilityRulesets)
                        {
                            ruleSets.Add(UpdateRuleset(x, list));
                        }
                    }
                    else
                    {
                        // Without ProuVersion the same text is parsed again as a bare ruleset,
                        // which is accepted only if it has at least one filesystem rule or one
                        // registry rule.
                        var prj = s1.ParseJson<PortabilityRuleset>();
                        if (prj.FilesystemRules.Count < 1 && prj.RegistryRules.Count < 1)
                        {
                            throw new InvalidPortabilityRulesetImportException(Res.InvalidPortabilityRulesetImport);
                        }
                        ruleSets.Add(UpdateRuleset(prj, list));
                    }

                    message.Tag = ruleSets;
                }
                else
                {
                    throw new InvalidWebServiceCallException("Post call is incorrect.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the missing-file case, becomes the could-not-import
                // message with the exception text.
                message = CreateErrorMessage(Res.WmCouldNotImportPortabilityRuleset, ex.Message);
            }
            return message;
        }

        /// <summary>
        /// Prepares an imported ruleset and saves it through Update, returning the saved entity.
        /// </summary>
        private PortabilityRuleset UpdateRuleset(PortabilityRuleset ruleset, IEnumerable<PortabilityRuleset> rulesets)
        {
            // The Id from the file is cleared before saving, so the file's Id is not passed to
            // Update.
            ruleset.Id = null;
            // The name is checked against the existing rulesets and may be replaced, keeping
            // imported names apart from existing ones.
            var newName = rulesets.GetImportName(x => x.Name, ruleset.Name, 0);
            ruleset.Name = newName;
            return _portabilityManager.Update(CurrentUserId(), ruleset);
        }
    }
}
