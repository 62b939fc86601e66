#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line hidden
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/View/search.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class @Views_View_search : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral(@"<script>
    $().ready(function() {
        callSearch();

        function callSearch() {
            var q = parseQuery();

            $(""#results"").on(""click"", ""a"", function() {
                changePage($(this).attr(""href"").substring(1));
            });

            if ($.trim(q)) {
                $(""#searchBox"").val(q);
                runQuery(q);
            }

            function runQuery(query) {
                Search(query, function(data) {
                    if (data.Type === ""success"") {
                        $.each(data.Tag, function() {
                            var url = """";
                            switch (this.Type) {
                            case ""ConfigurationWithRevisions"":
                            case ""Configuration"":
                                this.Kind = ""Configuration"";
                                url = ""#view/configuration?id="" + this.Id;
                                break;
                            case ""Filter"":
               ");
            WriteLiteral(@"                 this.Kind = ""Filter"";
                                url = ""#view/filter?id="" + this.Id;
                                break;
                            case ""PortabilityRuleset"":
                                this.Kind = ""PortabilityRuleset"";
                                url = ""#view/portability?id="" + this.Id;
                                break;
                            case ""User"":
                                this.Kind = ""User"";
                                url = ""#view/administration?userid="" + this.Id;
                                break;
                            case ""FlexAppPackage"":
                                this.Kind = ""FlexAppPackage"";
                                url = ""#view/inventory?id="" + this.Id;
                                break;
                            case ""FlexDisk-FlexAppPackage"":
                                this.Kind = ""FlexDisk FlexApp Package"";
                                url = ""#view/flexdisk?flexapppackageid="" + this.Id;
                                break;
                            case ""FlexDisk-Udd"":
                                this.Kind = ""FlexDisk User Data Disk"";
                                url = ""#view/flexdisk?uddid="" + this.Id;
                                break;
                            }
                            var name = $(""<div class='name'></div>"").append($(""<a class='url hashChange'></a>"").attr(""href"", url).text(this.Name));
                            var type = $(""<div class='type'></div>"").text(this.Kind);
                            var content = $(""<div class='content'></div>"").text(this.Content);"
            );
            WriteLiteral(@"
                            var li = $(""<li></li>"").attr(""data-ObjectType"", this.Type).attr(""data-ObjectId"", this.Id).append(name, type, content);
                            $(""#results"").append(li);
                        });
                    }
                    var resultCount = $(""#results"").children().length;
                    $(""#searchPage .resultCount"").first().text(resultCount === 1 ? ""1 result"" : resultCount + "" results"");
                    if ($(""#results"").children().length === 0) {
                        $(""#results"").append(""<li>No results found.</li>"");
                    }
                }, function(err) {
                    $.msgBox({
                        content: err.responseText,
                        type: ""error"",
                        showButtons: false,
                        opacity: 0.7,
                        autoClose: true
                    });
                });
            }

            function parseQuery() {
                var hash = window.location.hash;
                return decodeURIComponent(hash.substr(hash.indexOf(""?q="") + 3));
           ");
            WriteLiteral(@" }
        }
    });
</script>
<style>
    #searchPage { height: 100%; }

    #searchPage .resultCount {
        float: right;
        opacity: 0.7;
        padding: 13px 10px 0px 0px;
    }

    #scrollWrapper {
        bottom: 0px;
        margin-top: 53px;
        overflow-x: hidden;
        position: absolute;
        top: 0px;
        width: 100%;
    }

    #searchPage ul {
        margin-right: 10px;
        margin-top: 0px;
        padding-left: 10px;
    }

    #searchPage ul li {
        list-style: none;
        padding-bottom: 10px;
    }

    #searchPage .name {
        font-size: 15px;
        font-weight: bold;
    }

    #searchPage .type {
        color: #093;
        font-size: 11px;
        padding-top: 2px;
    }

    #searchPage .content {
        font-size: 13px;
        max-height: 32px;
        max-width: 600px;
        overflow: hidden;
        text-overflow: ellipsis;
    }
</style>
<div id=""searchPage"">
    <div class=""subHeade");
            WriteLiteral("r\">\r\n        <h2>Search Results</h2>\r\n    </div>\r\n    <div class=\"resultCount\">\r\n        <h4></h4>\r\n    </div>\r\n    <hr class=\"clear\"/>\r\n    <div id=\"scrollWrapper\" class=\"scrollContainer\">\r\n        <ul id=\"results\">\r\n        </ul>\r\n    </div>\r\n</div>");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
