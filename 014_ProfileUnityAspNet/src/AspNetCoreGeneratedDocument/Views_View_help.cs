/*
 * Writes a static help index page: a small style block and a nested list of links to help pages,
 * grouped under headings. ExecuteAsync is the only method and makes a single WriteLiteral call, so
 * the output never varies with the request or the model. The page's model type is object and is
 * never read, so any model, null included, renders the same HTML. The framework sets the five
 * injected helper properties before rendering.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    /// <summary>
    /// The Identifier ties this class to the view path "/Views/View/help.cshtml", which must stay
    /// in step with the view's location. Using RazorPage&lt;object&gt; places no type requirement
    /// on the model passed in.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/View/help.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_View_help : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        /// <summary>
        /// Because nothing here reads Model or any request data, this method always emits the same
        /// bytes. It also contains no await and completes synchronously.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Every link uses target "_help", so browsers open each one in the same named window
            // or tab and reuse it on later clicks instead of opening a new one each time. Each
            // href is relative, such as "help/pe.cshtml", and resolves against the current
            // document's base URL. The "#helpPage ul li ul li" selector removes bullets only from
            // second-level items, so top-level entries keep the default marker. #scrollWrapper is
            // stretched by top 0 and bottom 0, then pushed down 49px.
            WriteLiteral(@"<style>
    #helpPage ul li ul li {
        list-style: none;
    }

    #helpPage h3 {
        margin-bottom: 5px;
    }

    #scrollWrapper {
        bottom: 0;
        margin-top: 49px;
        overflow-x: hidden;
        position: absolute;
        top: 0;
        width: 100%;
    }
</style>
<div id=""helpPage"">
    <div class=""subHeader"">
        <h2>Help</h2>
    </div>
    <hr class=""clear"" />
    <div id=""scrollWrapper"" class=""scrollContainer"">
        <ul>
            <li>
                <h3>
                    <a target=""_help"" href=""help/main.cshtml"" class=""help url"">Configuration</a>
                </h3>
                <ul>
                    <li>
                        <a target=""_help"" href=""help/pe.cshtml"" class=""help url"">Privilege Elevation</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ar.cshtml"" class=""help url"">Application Restriction</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/aa.cshtml"" class=""help url"">AppStream Apps</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/mx.cshtml"" class=""help url"">MSIX Apps</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/av.cshtml"" class=""help url"">App-V Apps</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/fad.cshtml"" class=""help url"">FlexApp</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/fo.cshtml"" class=""help url"">FlexApp One</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/vd.cshtml"" class=""help url"">Virtual Disks</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/pr.cshtml"" class=""help url"">Shared Printers</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/pi.cshtml"" class=""help url"">IP Printers</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/dm.cshtml"" class=""help url"">Drive Mapping</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ps.cshtml"" class=""help url"">Portability Settings</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/fa.cshtml"" class=""help url"">File Associations</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/pc.cshtml"" class=""help url"">Profile Cleanup</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/uda.cshtml"" class=""help url"">User Defined Aliases</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/uds.cshtml"" class=""help url"">User Defined Scripts</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/al.cshtml"" class=""help url"">Application Launchers</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ev.cshtml"" class=""help url"">Environment Variables</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/r.cshtml"" class=""help url"">Registry</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/rr.cshtml"" class=""help url"">Registry Redirections</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/at.cshtml"" class=""help url"">Administrative Templates</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/fr.cshtml"" class=""help url"">Folder Redirection</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ini.cshtml"" class=""help url"">INI Files</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ie.cshtml"" class=""help url"">Internet Explorer</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ip.cshtml"" class=""help url"">Internet Proxy</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/i.cshtml"" class=""help url"">Inventory</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/mb.cshtml"" class=""help url"">Message Boxes</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ofl.cshtml"" class=""help url"">Office File Locations</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/oo.cshtml"" class=""help url"">Office Options</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/o.cshtml"" class=""help url"">Outlook</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/p.cshtml"" class=""help url"">Paths</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/rdp.cshtml"" class=""help url"">RDP Client</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/s.cshtml"" class=""help url"">Shortcuts</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ta.cshtml"" class=""help url"">ThinApp</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/ts.cshtml"" class=""help url"">Time Sync</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/tp.cshtml"" class=""help url"">Trigger Points</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/wo.cshtml"" class=""help url"">Windows Options</a>
                    </li>
                </ul>
            </li>
            <li>
                <h3>
                    <a target=""_help"" href=""help/filter.cshtml"" class=""help url"">Filters</a>
                </h3>
            </li>
            <li>
                <h3>
                    <a target=""_help"" href=""help/portability.cshtml"" class=""help url"">Portabilty Rulesets</a>
                </h3>
            </li>
            <li>
                <h3>
                    FlexDisk
                </h3>
                <ul>
                    <li>
                        <a target=""_help"" href=""help/userDataDisk.cshtml"" class=""help url"">User Data Disk</a>
                    </li>
                    <li>
                        <a target=""_help"" href=""help/flexdiskassignment.cshtml"" class=""help url"">FlexApp Assignment</a>
                    </li>
                </ul>
            </li>
        </ul>
    </div>
</div>");
        }
        /// <summary>
        /// Set from dependency injection by the view activator before rendering, through a private
        /// setter, and null until then. It builds ModelExpression objects for tag helpers.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. It builds URLs from routes or content paths.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. It invokes view components and writes their output into the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. It serializes values to JSON using the application's configured
        /// options.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Its type argument, object, must match the page's model type declared on the base class.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
