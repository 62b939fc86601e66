#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/View/report.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class @Views_View_report : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<ProfileUnity.AspNet.Model.Login.RenderSettings>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<!DOCTYPE html>\r\n\r\n");
            if (Model.Debug)
            {
                WriteLiteral("<script type=\"text/javascript\">\r\n    $().ready(function () {\r\n            loadJavascript(\"StaticResources/javascripts/report.js\");\r\n    });\r\n</script>\r\n");
            }
            else
            {
                WriteLiteral("<script type=\"text/javascript\">\r\n    $().ready(function () {\r\n            loadJavascript(\"StaticResources/javascripts/report.min.js\");\r\n    });\r\n</script>\r\n");
            }

            WriteLiteral(@"
<!--
<script>
    $.urlParam = function (name) {
        var results = new RegExp('[\?&]' + name + '=([^&#]*)').exec(window.location.href);
        if (results == null) {
            return null;
        }
        return decodeURI(results[1]) || 0;
    }
</script>
-->

<style>
    #reportContainer,
    #reportPage,
    #settingsForm,
    #authentication-settings-form,
    #reportSlider {
        height: 100%;
        width: 100%;
    }

    #content {
        bottom: 0;
        margin-top: 45px;
        position: absolute;
        top: 0;
        width: 100%;
    }

    #content .subNav {
        min-height: 38px;
        padding: 0;
        top: 0;
        width: 100%;
    }

    #reportPage .panel-wrapper > .subNav > hr {
        bottom: 0;
        position: absolute;
        width: 100%;
    }

    #content .panel-wrapper {
        position: relative;
    }

    #content .panelWrapper:not(:first-child) {
        border-top: 1px solid gainsboro;
    }

    #content .panelWrapper {
        clear: both;
        margin-right: 10px;
        padding: 0;
    }

    #reportItems,
    #content .subItems {
        bottom: 0;
        margin-top: 43px;
        overflow-y: auto;
        position: absolute;
        top: 0;
        width: 100%;
    }

    #reportPage .spacer {
        height: 6px;
    }

    .navSpacer {
        float: right;
        width: 10px;
    }

    #reportPage .reportHeader {
        float: left;
        margin-top: 12px;
        width: 12%;
    }

    #reportPage .reportHeader img {
        float: left;
        padding: 0 0;
        padding-left: 11px;
        width: 48px;
    }

    #reportPage .lastHr,
    #reportPage .reportHeader hr {
        border: 0;
    }

    #reportPage .reportContent {
        float: left;
        margin-top: 10px;
        min-height: 60px;
    }

    #reportPage a.help {
        float: right;
        margin-top: 1px;
    }

    #reportPage a.help img {
        background: none;
        border: none;
    }

    #reportPage .content-wrapper {
        bottom: 0;
        left: 0;
        margin: 0;
        margin: 0;
        right: 0;
        top: 0;
    }

    #reportPage .reportContent > label,
    #reportPage .reportContent .content-wrapper > label,
    #haNodes > label {
        font-weight: bold;
    }

    #reportPage .ui-jqgrid tr.jqgrow td {
        height: 30px;
        white-space: nowrap;
    }

    #reportPage .ui-jqgrid .jqgrow > td > .cbox {
        top: 0;
    }

    #reportPage .ui-jqgrid .ui-th-column .cbox {
        top: 0;
    }

    #reportPage .small.clear {
        padding: 5px;
        width: auto;
    }

    #slidePanel1 select {
        width: auto;
    }

    #reportContainer .inline {
        float: left;
        width: 125px;
    }

    #slidePanel1 .report-grid-wrapper {
        clear: both;
        width: 950px;
    }

    #reportItems .reportHeader img {
        display: none;
    }

    #reportItems .reportHeader span.fa {
        float: left;
        line-height: 1.8em;
    }

    #reportPage .gridLink {
        float: left;
        padding-right: 15px;
        padding-top: 5px;
    }

    #reportPage .gridLink i {
        padding-right: 5px;
    }

    #reportPage .buttonOps {
        padding-top: 2px;
    }

    #reportPage .reportContent hr {
        margin-top: 8px;
        width: 80%;
    }

    #slidePanel1 .reportContent {
        max-height: 0;
        opacity: 0;
        overflow: hidden;
        transition: .4s linear;
        visibility: hidden;
    }

    #slidePanel1 .prouPanel.expand .reportContent {
        max-height: 2000px;
        opacity: 1;
        position: relative;
        transition: .4s linear;
        visibility: visible;
    }
</style>
<div id=""reportContainer"">
    <div id=""reportPage"">
        <div class=""subHeader"">
            <h2 data-i18n=""text.indexRes.ReportMgmt""></h2>
        </div>
        <!--
        <div");
            WriteLiteral(" id=\"groupNav\"");
            WriteLiteral(@" class=""subNav groupNav"">
            <div data-i18n=""text.indexRes.Configuration"" id=""slide1"" data-slideto=""1"" class=""buttonify groupButton groupButtonLeft activeGroupButton""></div>
            <div data-i18n=""text.indexRes.Audit"" id=""slide2"" data-slideto=""2"" class=""buttonify groupButton groupButtonMiddle""></div>
            <div data-i18n=""text.indexRes.Templates"" id=""slide3"" data-slideto=""3"" class=""buttonify groupButton groupButtonMiddle""></div>
            <div data-i18n=""text.indexRes.AccessAndAuthentication"" id=""slide4"" data-slideto=""4"" class=""buttonify groupButton groupButtonRight""></div>
        </div>
        -->
        <hr id=""divider"" class=""clear"" />
        <div id=""content"" class=""scrollContainer"">
            <div class=""coda-slider"" id=""reportSlider"">
                <div id=""slidePanel1"" class=""codaPanel activePanel"">
                    <form autocomplete=""off"" id=""settingsForm"" method=""post"" action=""self"">
                        <div class=""panel-wrapper"">
                            <div class=""subNav"">
                                <a target=""_help"" href=""help/reportSettings.html"" class=""help tooltip"" title=""Help"" data-tabindex=""0"">
                                    <img src=""images/help32.png"">
                                </a>
                                <h3");
            WriteLiteral(" data-i18n=\"text.indexRes.ApplicationReport\"");
            WriteLiteral(@" class=""title""></h3>
                                <hr class=""clear"" />
                            </div>
                            <div id=""reportItems"" class=""subItems scrollContainer"">

                                <div class=""panelWrapper"" id=""ConfigurationSearchSection"">
                                    <div class=""prouPanel expand"">
                                        <div class=""reportHeader"">
                                            <span class=""fa fa-search fa-2x fa-fw""></span>
                                            <h4");
            WriteLiteral(" data-i18n=\"text.indexRes.Search\"");
            WriteLiteral("></h4>\r\n                                        </div>\r\n                                        <div class=\"reportContent\">\r\n                                            <label");
            WriteLiteral(" data-i18n=\"text.indexRes.Application\"");
            WriteLiteral("></label>\r\n                                            <div>\r\n                                                <input");
            WriteLiteral(" data-i18n=\"data-friendlyname.indexRes.Application\"");
            WriteLiteral(@" id=""applicationInput"" type=""text"" name=""Search.Application"" class=""nullOrEmpty"" data-tabindex=""2600"" />
                                            </div>
                                            <label");
            WriteLiteral(" data-i18n=\"text.indexRes.ActiveDirectoryUserGroup\"");
            WriteLiteral("></label>\r\n                                            <div>\r\n                                                <input");
            WriteLiteral(" data-i18n=\"data-friendlyname.indexRes.ActiveDirectoryUserGroup\"");
            WriteLiteral(@" id=""groupInput"" type=""text"" name=""Search.Group"" class=""nullOrEmpty"" data-tabindex=""2610"" />
                                            </div>
                                            <label");
            WriteLiteral(" data-i18n=\"text.indexRes.Username\"");
            WriteLiteral("></label>\r\n                                            <div>\r\n                                                <input");
            WriteLiteral(" data-i18n=\"data-friendlyname.indexRes.Username\"");
            WriteLiteral(@" id=""userInput"" type=""text"" name=""Search.User"" class=""nullOrEmpty"" data-tabindex=""2620"" />
                                            </div>
                                            <label");
            WriteLiteral(" data-i18n=\"text.indexRes.Configuration\"");
            WriteLiteral("></label>\r\n                                            <div>\r\n                                                <input");
            WriteLiteral(" data-i18n=\"data-friendlyname.indexRes.Configuration\"");
            WriteLiteral(@" id=""configInput"" type=""text"" name=""Search.Configuration"" class=""nullOrEmpty"" data-tabindex=""2630"" />
                                            </div>
                                            <div class=""buttonOps"">
                                                <input");
            WriteLiteral(" data-i18n=\"value.indexRes.Search\"");
            WriteLiteral(@" type=""button"" id=""reportConfigurationSearchButton"" data-tabindex=""2640"" />
                                            </div>
                                            <div class=""spacer""></div>
                                            <label id=""applicationReportCacheWarning""");
            WriteLiteral(" data-i18n=\"text.indexRes.ApplicationReportCacheWarning\"");
            WriteLiteral(" class=\"red warn\" hidden></label>\r\n                                            <div class=\"spacer\"></div>\r\n                                        </div>\r\n                                    </div>\r\n                                </div>\r\n\r\n                                <div class=\"panelWrapper cloud-mgmt\" id=\"ConfigurationSearchSummarySection\">\r\n                                    <div class=\"prouPanel expand\">\r\n                                        <div class=\"reportHeader\">\r\n                                            <span class=\"fa fa-cube fa-2x fa-fw\"></span>\r\n                                            <h4");
            WriteLiteral(" data-i18n=\"text.indexRes.Summary\"");
            WriteLiteral("></h4>\r\n                                        </div>\r\n                                        <div class=\"reportContent\">\r\n                                            \r\n                                            <div class=\"spacer\"></div>\r\n                                            <div class=\"report-grid-wrapper\">\r\n                                                <table id=\"configuration-report-summary\"></table>\r\n                                                <div id=\"configuration-report-summary-pager\"></div>\r\n                                                <div class=\"gridLink\">\r\n                                                    <i class=\"fa fa-download\"></i><a");
            WriteLiteral(" data-i18n=\"text.indexRes.ExportToFile\"");
            WriteLiteral(" id=\"downloadReportSummary\" class=\"url\"></a>\r\n                                                </div>\r\n                                                <div class=\"spacer\"></div>\r\n                                            </div>\r\n                                            <div class=\"spacer\"></div>\r\n                                            <br />\r\n                                        </div>\r\n                                    </div>\r\n                                </div>\r\n\r\n                                <div class=\"panelWrapper global-variables-mgmt\" id=\"ConfigurationSearchDetailSection\">\r\n                                    <div class=\"prouPanel expand\">\r\n                                        <div class=\"reportHeader\">\r\n                                            <span class=\"fa fa-cubes fa-2x fa-fw\"></span>\r\n                                            <h4");
            WriteLiteral(" data-i18n=\"text.indexRes.Detail\"");
            WriteLiteral("></h4>\r\n                                        </div>\r\n                                        <div class=\"reportContent\">\r\n                                            <div class=\"report-grid-wrapper\">\r\n                                                <table id=\"configuration-report-detail\"></table>\r\n                                                <div id=\"configuration-report-detail-pager\"></div>\r\n                                                <div class=\"gridLink\">\r\n                                                    <i class=\"fa fa-download\"></i><a");
            WriteLiteral(" data-i18n=\"text.indexRes.ExportToFile\"");
            WriteLiteral(" id=\"downloadReportDetail\" class=\"url\"></a>\r\n                                                </div>\r\n                                                <div class=\"spacer\"></div>\r\n                                            </div>\r\n                                            <div class=\"spacer\"></div>\r\n                                        </div>\r\n                                    </div>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </form>\r\n                </div>\r\n            </div>\r\n            <div id=\"fancyBoxConfigTrigger\"></div>\r\n        </div>\r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ProfileUnity.AspNet.Model.Login.RenderSettings> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
