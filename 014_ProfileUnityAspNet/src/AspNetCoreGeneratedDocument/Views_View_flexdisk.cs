/*
 * Renders the disk management page as one fixed block of HTML, with a single choice made on the
 * server: which script file the page loads. ExecuteAsync writes its literals in order: the
 * doctype, one of two script tags picked by Model.Debug, then a style block and the markup. The
 * markup holds no data. Tables contain one empty cell, load-error boxes and the setup notice are
 * hidden by CSS, action buttons start disabled, and most labels are data-i18n keys with empty
 * text. Everything beyond the static headings therefore depends on client-side script. The
 * framework sets the injected helper properties before ExecuteAsync runs.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    /// <summary>
    /// The Identifier metadata links this class to the view path "/Views/View/flexdisk.cshtml".
    /// Razor uses that string as the key when the view is requested by path, so moving or renaming
    /// the view means this value must change with it. CreateNewOnMetadataUpdate tells the runtime
    /// that a hot-reload metadata update creates a new type instead of patching this one. The base
    /// RazorPage&lt;RenderSettings&gt; makes Model a RenderSettings, which is why Model.Debug can
    /// be read without a cast.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/View/flexdisk.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_View_flexdisk : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<ProfileUnity.AspNet.Model.Login.RenderSettings>
    {
        /// <summary>
        /// This is the render entry point. Each WriteLiteral appends to the page output in call
        /// order, so the order of calls is the order of the HTML. The method contains no await and
        /// finishes synchronously. If Model is null, reading Model.Debug throws after the doctype
        /// has already been written, which leaves a partial response. Model.Debug is the only value
        /// read from the model, so it is the only input that changes the output.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The doctype is written before the branch, so it appears on both paths and stays the
            // first thing in the response.
            WriteLiteral(@"<!DOCTYPE html>

");
            // True loads the unminified script and false loads the minified one. A Debug value of
            // false, which is also the default for a bool, gives the .min.js path. Both tags wrap
            // the call in jQuery's ready handler, so loadJavascript runs only after the markup
            // written further down has been parsed. As a result, the ids it may look up, such as
            // vmdks, uddList or task-list, already exist at that point even though the script tag
            // comes before them in the output.
            if (Model.Debug)
            {
                // Debug path. The URL is relative, so the browser resolves it against the current
                // document's base URL rather than the site root. This literal and the one in the
                // else branch differ only in the file name, and any change to the folder or the
                // wrapper must be made in both.
                WriteLiteral(@"<script type=""text/javascript"">
    $().ready(function() {
            loadJavascript(""StaticResources/javascripts/flexdisk.js"");
    });
</script>
");
            }
            else
            {
                // Release path. It requests flexdisk.min.js from the same relative folder as the
                // debug branch.
                WriteLiteral(@"<script type=""text/javascript"">
    $().ready(function() {
            loadJavascript(""StaticResources/javascripts/flexdisk.min.js"");
    });
</script>
");
            }
            // Layout: the split-panel has a top container at 50% height, a row-resize handle and a
            // bottom task panel. Each of the five group buttons has a data-slideto value from 1 to
            // 5 that matches, in order, the five codaPanel children of #flexdiskSlider. Only
            // button 1 carries activeGroupButton, which matches panel 1. Each panel's ids follow a
            // table, Pager and LoadError pattern. A new panel needs a button with the next
            // data-slideto value, its LoadError id in the hidden list and its filter form id in
            // the float-right rule. The grayscale rule lists several filter forms, and a browser
            // applies the last one it understands.
            WriteLiteral(@"
<style>
    #flexDiskContainer { height: 50%; }

    #flexDiskPage {
        height: 100%;
        position: relative;
        width: 100%;
    }

    .unlicensedLink {
        color: black;
        cursor: default;
    }

    .unlicensedImg {
        -moz-filter: grayscale(100%);
        -o-filter: grayscale(100%);
        -webkit-filter: grayscale(100%); /* Chrome 19+, Safari 6+, Safari 6+ iOS */
        filter: url(""data:image/svg+xml;utf8,<svg xmlns=\'http://www.w3.org/2000/svg\'><filter id=\'grayscale\'><feColorMatrix type=\'matrix\' values=\'0.3333 0.3333 0.3333 0 0 0.3333 0.3333 0.3333 0 0 0.3333 0.3333 0.3333 0 0 0 0 0 1 0\'/></filter></svg>#grayscale""); /* Firefox 10+, Firefox on Android */
        filter: grayscale(100%);
    }

    div div.groupButton {
        display: block;
        float: left;
        margin: 0;
    }

    div div.groupButtonLeft {
        -moz-border-radius: 2px 0 0 2px;
        -webkit-border-radius: 2px 0 0 2px;
        border-radius: 2px 0 0 2px;
    }

    div div.groupButtonMiddle {
        -moz-border-radius: 0;
        -webkit-border-radius: 0;
        border-radius: 0;
        margin-left: -1px;
        position: relative;
    }

    div div.groupButtonRight {
        -moz-border-radius: 0 2px 2px 0;
        -webkit-border-radius: 0 2px 2px 0;
        border-radius: 0 2px 2px 0;
        margin-left: -1px;
        position: relative;
    }

    div div.activeGroupButton,
    div div.activeGroupButton:hover {
        background-attachment: scroll;
        background-clip: border-box;
        background-color: #EEE;
        background-image: -webkit-linear-gradient(top, #EEE, #E0E0E0);
        background-origin: padding-box;
        border: #CCC 1px solid;
        box-shadow: #000000 0 1px 2px 0 inset;
        box-shadow: rgba(0, 0, 0, 0.09) 0 1px 2px 0 inset;
    }

    .appImage {
        display: inline-block;
        float: left;
        padding: 0 5px 0 2px;
        position: relative;
        top: 1px;
    }

    .appImage img {
        max-height: 20px;
        max-width: 20px;
        min-height: 20px;
        min-width: 20px;
    }

    .appName {
        display: inline-block;
        padding-top: 4px;
    }

    .appStats {
        float: left;
        margin-left: 65px;
        position: absolute;
        width: 93%;
    }

    #content {
        bottom: 0;
        float: left;
        margin-top: 44px;
        min-width: 300px;
        position: absolute;
        top: 0;
        width: 100%;
    }

    #content .subNav {
        min-height: 38px;
        padding: 0;
        top: -1px;
        width: 100%;
    }

    #content .subNav a img {
        opacity: .5;
        padding: 3px 3px;
    }

    #content .subNav a:hover img { opacity: 1; }

    #content ul.subItems {
        bottom: 0;
        margin: 40px 0 0 0;
        padding: 0;
        position: absolute;
        top: 0;
        width: 100%;
    }

    #flexDiskPage .subItem .column {
        clear: both;
        max-width: none;
        width: 500px;
    }

    #flexDiskPage .subItem .commands { margin-top: 10px; }

    #flexDiskPage ul li { white-space: nowrap; }

    #flexDiskPage .column .fieldValue { float: left; }

    #content .panel-wrapper {
        overflow-y: auto;
        position: relative;
    }

    #content .panel-wrapper h3 {
        float: left;
        margin: 9px 20px 7px 10px;
    }

    #filterBoxEventForm,
    #filterBoxConnectionForm,
    #filterBoxProvisionForm,
    #filterBoxUddForm,
    #filterBoxVmdkForm {
        float: right;
        position: relative;
    }

    #flexDiskPage .gridWrapper {
        bottom: 0;
        float: left;
        margin: 35px 0 0 0;
        overflow-y: auto;
        position: absolute;
        top: 0;
        width: 100%;
    }

    #flexDiskPage .appImage a {
        cursor: pointer;
        display: inline-block;
    }

    #flexDiskPage .gridLink {
        float: left;
        padding-right: 15px;
        padding-top: 5px;
    }

    #flexDiskPage .gridLink img {
        float: left;
        padding-right: 5px;
    }

    #flexDiskPanel .scrollContainer {
        clear: both;
        margin: 42px 0 0 0;
    }

    #groupNavFlex {
        float: left;
        margin-top: 2px;
        min-height: 37px !important;
        top: 2px !important;
        width: auto !important;
    }

    #groupNavFlex .groupButton {
        padding-bottom: 7px;
        padding-top: 8px;
    }

    #flexDiskPage .setupFlexDiskLink {
        background: #f2f2cb;
        border-left: 4px #ffdf00 solid;
        display: none;
        margin-bottom: 5px;
        margin-right: 2px;
        padding: 4px;
    }

    #vmdksLoadError,
    #connLoadError,
    #eventLoadError,
    #uddLoadError,
    #diskLoadError { display: none; }

    #flexDiskPage .errorMessage {
        background: rgb(253, 207, 202);
        border-left: 4px red solid;
        margin-right: 2px;
        margin-top: 5px;
        padding: 4px;
    }

    #multi-command,
    #importUdd,
    #createUdd,
    #deleteSelectedUdd,
    #disconnect-selected-mounts,
    #reconcile-mounts {
        float: right;
        margin-top: 3px;
    }

    #flexDiskPage .subSubNav { min-height: 35px; }

    select#taskDataRange,
    select#eventDataRange { width: auto !important; }

    .jq-dropdown .jq-dropdown-menu, .jq-dropdown .jq-dropdown-panel { min-width: inherit; }

    #splitter-horizontal {
        background: rgb(184, 206, 244);
        height: 10px !important;
        margin: 2px 0;
    }

    #splitter-horizontal:hover { background: rgb(149, 183, 243); }

    #task-panel .ui-jqgrid .loading { display: none !important; }

    #task-panel .ui-jqgrid.ui-widget.ui-widget-content.ui-corner-all { border-bottom: solid #E6E6E6; }

    #task-panel .task-cancel {
        color: #0082d9;
        margin-left: 5px;
    }

    #task-panel .task-canceled { text-decoration: line-through; }

    #task-panel .task-processing input.cbox { display: none; }
</style>
<div class=""split-panel"" style=""height: 100%; width: 100%;"">
    <div id=""flexDiskContainer"" class=""split-panel-top"">

        <div id=""flexDiskPage"" class=""subPage"">
            <div class=""subHeader"">
                <h2>FlexDisk Management</h2>
            </div>
            <div id=""groupNav"" class=""subNav groupNav"">
                <div data-i18n=""text.indexRes.FlexAppDia"" id=""slide1"" data-slideto=""1"" class=""buttonify groupButton groupButtonLeft activeGroupButton""></div>
                <div data-i18n=""text.indexRes.UserDataDisk"" id=""slide2"" data-slideto=""2"" class=""buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.Provisions"" id=""slide3"" data-slideto=""3"" class=""buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.Connections"" id=""slide4"" data-slideto=""4"" class=""buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.EventMonitor"" id=""slide5"" data-slideto=""5"" class=""buttonify groupButton groupButtonRight""></div>
            </div>
            <hr id=""divider"" class=""clear""/>
            <div id=""content"">
                <div style=""display: block; height: 100%; position: relative; width: 100%;"">
                    <div style=""clear: both; height: 100%; width: 100%;"">
                        <div class=""coda-slider"" id=""flexdiskSlider"">

                            <div class=""codaPanel"">
                                <div class=""panel-wrapper itemContainer scrollContainer"">
                                    <div class=""subNav"">
                                        <form id=""filterBoxVmdkForm"">
                                            <input data-i18n=""title.indexRes.FilterBelow,placeholder.indexRes.Filter"" type=""text"" class=""activeFilterBox tooltip"" data-tabindex=""2"" name=""filter"">
                                        </form>
                                        <h3 data-i18n=""text.indexRes.FlexAppDia"" class=""title""></h3>
                                        <button id=""multi-command"" type=""button"" data-jq-dropdown=""#jq-dropdown-2"">
                                            <i class=""fa fa-bolt""></i>
                                        </button>
                                    </div>
                                    <div class=""gridWrapper scrollContainer"">
                                        <div data-i18n=""html.indexRes.VirtualCenterNotSetupLink"" class=""setupFlexDiskLink""></div>
                                        <div>
                                            <table id=""vmdks"" class=""jqgrid-resize"" style=""width: 100%"">
                                                <tr>
                                                    <td/>
                                                </tr>
                                            </table>
                                            <div id=""vmdksPager""></div>
                                        </div>
                                        <div id=""vmdksLoadError"" class=""errorMessage""></div>
                                    </div>
                                </div>
                            </div>
                            <div class=""codaPanel"">
                                <div class=""panel-wrapper scrollContainer"">
                                    <div class=""subNav"">
                                        <form id=""filterBoxUddForm"">
                                            <input data-i18n=""title.indexRes.FilterBelow,placeholder.indexRes.Filter"" type=""text"" class=""activeFilterBox tooltip"" data-tabindex=""2"" name=""filter"">
                                        </form>
                                        <h3 data-i18n=""text.indexRes.UserDataDisk"" class=""title""></h3>
                                        <span data-i18n=""title.indexRes.DeleteSelected"" class=""tooltip float-right display-inline-block"">
                                            <button id=""deleteSelectedUdd"" disabled=""disabled"" class=""tooltip buttonify update-flexdisk-delete-udd"">
                                                <span class=""fa fa-trash""></span>
                                            </button>
                                        </span>
                                        <button data-i18n=""text.indexRes.Import"" id=""importUdd"" disabled=""disabled"" class=""buttonify update-flexdisk-import-udd""></button>
                                        <button data-i18n=""text.indexRes.Create"" id=""createUdd"" disabled=""disabled"" class=""buttonify red update-flexdisk-create-udd""></button>
                                    </div>
                                    <div class=""gridWrapper scrollContainer"">
                                        <div data-i18n=""html.indexRes.VirtualCenterNotSetupLink"" class=""setupFlexDiskLink""></div>
                                        <div id=""uddTableWrapper"">
                                            <table id=""uddList"" class=""jqgrid-resize"">
                                                <tr>
                                                    <td/>
                                                </tr>
                                            </table>
                                            <div id=""uddPager""></div>
                                        </div>
                                        <div id=""uddLoadError"" class=""errorMessage""></div>
                                    </div>
                                </div>
                            </div>
                            <div class=""codaPanel"">
                                <div class=""panel-wrapper scrollContainer"">
                                    <div class=""subNav"">
                                        <form id=""filterBoxProvisionForm"">
                                            <input data-i18n=""title.indexRes.FilterBelow,placeholder.indexRes.Filter"" type=""text"" class=""activeFilterBox tooltip"" data-tabindex=""2"" name=""filter"">
                                        </form>
                                        <h3 data-i18n=""text.indexRes.Provisions"" class=""title""></h3>
                                    </div>
                                    <div class=""gridWrapper scrollContainer"">
                                        <div data-i18n=""html.indexRes.VirtualCenterNotSetupLink"" class=""setupFlexDiskLink""></div>
                                        <div id=""diskTableWrapper"">
                                            <table id=""diskList"" class=""jqgrid-resize"">
                                                <tr>
                                                    <td/>
                                                </tr>
                                            </table>
                                            <div id=""diskPager""></div>
                                        </div>
                                        <div id=""diskLoadError"" class=""errorMessage""></div>
                                    </div>
                                </div>
                            </div>
                            <div class=""codaPanel"">
                                <div class=""panel-wrapper scrollContainer"">
                                    <div class=""subNav"">
                                        <form id=""filterBoxConnectionForm"">
                                            <input data-i18n=""title.indexRes.FilterBelow,placeholder.indexRes.Filter"" type=""text"" class=""activeFilterBox tooltip"" data-tabindex=""2"" name=""filter"">
                                        </form>
                                        <h3 data-i18n=""text.indexRes.Connections"" class=""title""></h3>
                                        <span data-i18n=""title.indexRes.DisconnectSelected"" class=""tooltip float-right display-inline-block"">
                                            <button id=""disconnect-selected-mounts"" disabled=""disabled"" class=""update-flexdisk-manage-flexdisk-connection"">
                                                <span class=""fa fa-plug""></span>
                                            </button>
                                        </span>
                                        <button data-i18n=""text.indexRes.ReconcileMounts"" id=""reconcile-mounts"" disabled=""disabled"" class=""update-flexdisk-manage-flexdisk-connection""></button>
                                    </div>
                                    <div class=""gridWrapper scrollContainer"">
                                        <div data-i18n=""html.indexRes.VirtualCenterNotSetupLink"" class=""setupFlexDiskLink""></div>
                                        <div id=""connTableWrapper"">
                                            <table id=""connList"" class=""jqgrid-resize"">
                                                <tr>
                                                    <td/>
                                                </tr>
                                            </table>
                                            <div id=""connPager""></div>
                                        </div>
                                        <div id=""connLoadError"" class=""errorMessage""></div>
                                    </div>
                                </div>
                            </div>
                            <div class=""codaPanel"">
                                <div class=""panel-wrapper"">
                                    <div class=""subNav"">
                                        <form id=""filterBoxEventForm"">
                                            <input data-i18n=""title.indexRes.FilterBelow,placeholder.indexRes.Filter"" type=""text"" class=""activeFilterBox tooltip"" data-tabindex=""2"" name=""filter"">
                                        </form>
                                        <h3 data-i18n=""text.indexRes.EventMonitor"" class=""title""></h3>
                                    </div>
                                    <div class=""gridWrapper scrollContainer"">
                                        <div data-i18n=""html.indexRes.VirtualCenterNotSetupLink"" class=""setupFlexDiskLink""></div>
                                        <div>
                                            <table id=""eventList"" class=""jqgrid-resize"">
                                                <tr>
                                                    <td/>
                                                </tr>
                                            </table>
                                            <div id=""eventPager""></div>
                                        </div>
                                        <div id=""eventLoadError"" class=""errorMessage""></div>
                                    </div>
                                </div>
                            </div>

                            <div id=""fancyBoxTrigger""></div>
                        </div>
                    </div>
                </div>
            </div>
        </div>

    </div>

    <div id=""splitter-horizontal"" class=""split-panel-handle"" style=""cursor: row-resize; flex: 0 0 auto; height: 18px;""></div>

    <div id=""task-panel"" style=""clear: both; overflow: auto; width: 100%;"" class=""scrollContainer split-panel-bottom"">

        <div>
            <div class=""table-header"" style=""font-size: medium"">
                <span data-i18n=""text.indexRes.TaskManager""></span>
                <span style=""float: right; font-size: small; font-weight: normal;"">
                    <a data-i18n=""text.indexRes.RemoveSelected"" id=""remove-selected-tasks"" style=""display: none;"" class=""url"" href=""javascript:void(0);""></a>
                </span>
            </div>
            <table id=""task-list"" class=""jqgrid-resize"">
                <tr>
                    <td/>
                </tr>
            </table>
            <div id=""task-list-pager""></div>
        </div>

    </div>
</div>");
        }
        /// <summary>
        /// RazorInject marks this property for the view activator, which fills it from dependency
        /// injection before ExecuteAsync runs. The private setter means only that activator assigns
        /// it. The default! initializer silences nullable warnings, but the value is null until
        /// activation. ModelExpressionProvider builds ModelExpression objects for tag helpers that
        /// bind to model members of this page's RenderSettings model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. IUrlHelper builds URLs from routes and content paths. The script
        /// paths in this page are written as literal relative strings, so a change to the static
        /// file layout affects those strings rather than any call through this helper.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. IViewComponentHelper invokes view components by name or type and
        /// writes their output into the page at the point of the call.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. IJsonHelper serializes a value to JSON for embedding in the page,
        /// using the serializer options configured for the application.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// Injected the same way. Its type argument must stay equal to the page's model type,
        /// RenderSettings. If the base class's generic argument changes, this declaration must
        /// change with it, or the helper's model type will no longer match the page.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ProfileUnity.AspNet.Model.Login.RenderSettings> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
