#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Razor;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/View/setupWizard.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_View_setupWizard : Microsoft.AspNetCore.Mvc.Razor.RazorPage<ProfileUnity.AspNet.Model.Login.RenderSettings>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<!DOCTYPE html>\r\n\r\n");
            if (Model.Debug)
            {
                WriteLiteral("    <script type=\"text/javascript\">\r\n        $().ready(function() {\r\n            loadJavascript(\"StaticResources/javascripts/setupWizard.js\");\r\n        });\r\n    </script>\r\n");
            }
            else
            {
                WriteLiteral("    <script type=\"text/javascript\">\r\n        $().ready(function() {\r\n            loadJavascript(\"StaticResources/javascripts/setupWizard.min.js\");\r\n        });\r\n    </script>\r\n");
            }
            WriteLiteral(@"
    <style>
        .normalForm .indentBlock {
            display: block;
            margin-left: 22px !important;
        }


        #hiddenPanels { display: none; }

        .strikeThrough { text-decoration: line-through; }

        #setupContainer,
        #setupPage,
        #wizForm {
            height: 100%;
            width: 100%;
        }

        div div.groupButton {
            display: block;
            float: left;
            margin: 0;
            visibility: hidden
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
            border-radius: 0 2p");
            WriteLiteral(@"x 2px 0;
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
            box-shadow: rgba(0, 0, 0, 0.0976563) 0 1px 2px 0 inset;
        }

        .appImage {
            display: inline-block;
            float: left;
            padding: 2px 15px 2px 2px;
        }

        .appImage img {
            max-height: 48px;
            max-width: 48px;
            min-height: 48px;
            min-width: 48px;
        }

        #content {
            bottom: 0;
            float: left;
            margin-top: 50px;
            min-width: 300px;
            position: absolute;
            top: 0;
            width: 100%;
        }

        #content .panel-wrapper h3 {
    ");
            WriteLiteral(@"        margin: 9px 20px 9px 0;
            text-align: right;
        }

        #content .coda-slider .codaPanel { visibility: hidden; }

        #content .coda-slider .panel-wrapper {
            float: left;
            height: 100%;
            padding: 0 0;
            position: relative;
            width: 100%;
        }

        #content .panelContent {
            bottom: 0;
            margin-bottom: 45px;
            margin-top: 45px;
            position: absolute;
            top: 0;
            width: 100%;
        }

        #content .panelContent .contentWrapper {
            float: left;
            height: 100%;
            overflow-y: auto;
            position: relative;
            width: 100%;
        }

        #content .wizPage {
            background: #ffffff;
            background: rgba(255, 255, 255, 0.5);
            bottom: 0;
            float: left;
            left: 0;
            padding: 0 10px 10px 10px;
            position: absolute;
            right: 0;
            top: 0;
        }

        #");
            WriteLiteral(@"content .wizPage .contentImage {
            float: left;
            padding-right: 15px;
        }

        #content .action {
            clear: both;
            display: table;
            padding: 7px 30px;
        }

        #content .actionImage { float: left; }

        #content .actionContent {
            display: table;
            float: left;
            width: 500px;
        }

        #content .actionTitle {
            float: left;
            font-weight: bold;
        }

        #content .actionDesc {
            clear: both;
            font-size: 11px;
        }

        #content .codaWizNav {
            bottom: 0;
            position: absolute;
            width: 100%;
        }

        #content .codaWizNav a,
        #content .codaWizNav button {
            float: right;
            font-size: 15px;
            margin: 5px;
        }

        #content .spacer { height: 15px; }

        .wizPage input[type='text'] { width: 500px; }

        div.singleLine label { float: left; }

        #content div.singleLine input[type=""text""],
        #content div.singleLine select {
      ");
            WriteLiteral(@"      float: left;
            position: relative;
            text-align: center;
            top: -6px;
            width: 75px;
        }

        #content .wizPage .wizPageImg { float: left; }

        #content .wizPage .wizPageImg img {
            max-height: 48px;
            max-width: 48px;
        }

        #content .wizPage .wizContent {
            float: left;
            width: 90%;
        }

        #content .wizPage .wizContent p { margin: 0 0 10px 0; }

        #variablesPanel .variableDescription {
            font-size: 0.85em;
            font-style: italic;
        }

        #loadingUserCount { display: none; }

        #groupMsg {
            clear: both;
            min-height: 28px;
            padding-top: 4px;
        }

        #validGroupMsg {
            color: #1DC71D;
            display: none;
        }

        #invalidGroupMsg,
        #unknownCountGroupMsg {
            color: red;
            display: none;
        }

        #validGroupMsg img,
        #invalidGroupMsg img,
        #unknownCountGroupMsg img,
        #loadingUserCount img {
            fl");
            WriteLiteral(@"oat: left;
            padding-right: 5px;
        }

        #loadingUserCount div { line-height: 20px; }

        #loader {
            left: 45%;
            position: relative;
            top: 150px;
            width: 70px;
        }

        #wizPageAuto select { width: 200px; }

        #wizPageAuto input[type='radio'] {
            position: relative;
            top: 3px;
        }

        #content .selector { padding-right: 25px; }

        #content .selectLoader {
            background: url(images/loader62x20.gif) no-repeat 50% 50%;
            height: 20px;
            left: 90px;
            position: absolute;
            top: 7px;
            width: 62px;
        }

        #content pre.note { margin-bottom: 0; }

        #content .note {
            -webkit-text-size-adjust: none;
            display: block;
            font-size: 9px;
            font-style: italic;
            left: 6px;
            overflow: hidden;
            position: relative;
            text-overflow: ellipsis;
            top: -5px;
            width: 600px;
        }

        #userWa");
            WriteLiteral(@"rn {
            max-width: 400px;
            padding: 0;
        }

        #settingsPanel .scrollWrapper {
            max-height: 100px;
            overflow: auto;
            width: 25em;
        }

        #validGroups {
            -webkit-text-size-adjust: none;
            font-size: 11px;
            padding-bottom: 6px;
        }

        .groupItem div {
            display: block;
            float: left;
            max-width: 250px;
            min-width: 250px;
            overflow: hidden;
            text-overflow: ellipsis;
            white-space: nowrap;
        }

        #adGroup div { float: left; }

        #groupValue { width: 120px; }

        #addGroup {
            position: relative;
            top: 3px;
        }

        #deploymentPath { width: 300px; }

        #setupContainer .example {
            font-size: 9px;
            padding-left: 15px;
        }

        #setupContainer pre { white-space: pre-wrap; }

        #setupContainer .select2-container { z-index: 999; }

        #passedValidation img,
        #loadingValidation img,
        #validGroupMsg img,
        #invalidGroupMsg img,
        #unknownCountGroupMsg img,
        #lo");
            WriteLiteral(@"adingUserCount img {
            float: left;
            padding-right: 5px;
        }

        #groupNav div.groupButton:hover {
            border: 1px solid #d9d9d9;
            box-shadow: inherit;
        }

        #profileDiskPanel select { width: auto; }

        #content #profileDiskPanel .spacer { height: 5px; }

        #passedValidation .fa-check { color: rgb(93, 187, 9); }

        #settingsPanel .templateStatus .fa { margin-right: 5px; }

        #setupContainer .skip-box {
            float: left;
            line-height: 38px;
        }

        #cloudStorageContainer .inline {
            float: left;
            width: 125px;
        }

        #add-cloud-credential {
            position: relative;
            top: 3px;
        }

        #copy-console-creds,
        #copy-client-creds {
            position: relative;
            top: 1px;
        }

        #setupContainer .small { width: auto; }

        .normalForm .inlineLabel { display: inline;}

        #ad-domain {
            height: 28px;
            margin-left: 6px;
        }
    </style>
    <div id=""setupContainer"" class=""subContainer"">
        <div id=""setupPage"" class=""subPage"">
            <div class=""subHeader"">
                <h2 data-i18n=""text.indexRes.GuidedSetup""></h2>
            </div>
   ");
            WriteLiteral(@"         <div id=""groupNav"" class=""subNav groupNav"">
                <div data-i18n=""text.indexRes.Template"" id=""templateNav"" data-slideto=""templatePanel"" class=""sliderButton buttonify groupButton groupButtonLeft""></div>
                <div data-i18n=""text.indexRes.CloudStorage"" id=""cloudStorageNav"" data-slideto=""cloudStoragePanel"" class=""sliderButton buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.Variables"" id=""variablesNav"" data-slideto=""variablesPanel"" class=""sliderButton buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.ProfileDisk"" id=""profileDiskNav"" data-slideto=""profileDiskPanel"" class=""sliderButton buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.Domain"" id=""domainNav"" data-slideto=""domainPanel"" class=""sliderButton buttonify groupButton groupButtonMiddle""></div>
                <div data-i18n=""text.indexRes.Finish"" id=""finishNav"" data-slideto=""finishPanel"" class=""sliderButton buttonify groupButton groupButtonRight""></div>
          ");
            WriteLiteral(@"  </div>
            <hr id=""divider"" class=""clear""/>
            <div id=""content"" class=""scrollContainer"">
                <form id=""wizForm"" class=""normalForm"" method=""post"">
                    <div class=""coda-slider"" id=""setupSlider"">

                        <div id=""templatePanel"" class=""codaPanel"">
                            <div class=""panel-wrapper"">
                                <h3 data-i18n=""text.indexRes.SelectTemplateForConfiguration"" class=""title""></h3>
                                <hr class=""clear""/>
                                <div class=""panelContent"">
                                    <div class=""contentWrapper"">
                                        <div class=""wizPage"">
                                            <div class=""wizPageImg"">
                                                <img class=""contentImage"" src=""images/templates64.png""/>
                                            </div>
                                            <div class=""wizContent"">
                    ");
            WriteLiteral(@"                            <pre data-i18n=""text.indexRes.TemplateConfigurationDesc""></pre>
                                                <label data-i18n=""text.indexRes.TemplateLibrary""></label>
                                                <select id=""templates"" class=""focusFirst"" name=""Id"" data-tabindex=""1""></select>
                                                <div class=""templateStatus"">
                                                    <div id=""loadingValidation"">
                                                        <div data-i18n=""text.indexRes.ValidatingTemplate"">
                                                            <i class=""fa fa-cog fa-spin""></i>
                                                        </div>
                                                    </div>
                                                    <div id=""passedValidation"">
                                                        <div data-i18n=""text.indexRes.ValidTemplate"">
   ");
            WriteLiteral("                                                         <i class=\"fa fa-check\"></i>\r\n                                                        </div>\r\n                                                    </div>\r\n                                                    <div id=\"templateWarnings\" class=\"scrollContainer\"></div>\r\n                                                </div>\r\n                                                <div class=\"spacer\"></div>\r\n                                                <label data-i18n=\"text.indexRes.TemplateDescription\"></label>\r\n                                                <div id=\"templateDescription\" class=\"scrollContainer\"></div>\r\n                                                <div class=\"spacer\"></div>\r\n                                            </div>\r\n                                        </div>\r\n                                    </div>\r\n                                </div>\r\n                                <div class=\"codaWizNav\">\r\n                      ");
            WriteLiteral("              <a data-i18n=\"text.indexRes.Next\" class=\"nextButton buttonify blue\" data-tabindex=\"51\"></a>\r\n                                    <a data-i18n=\"text.indexRes.Back\" class=\"backButton buttonify blue\" data-tabindex=\"50\"></a>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n\r\n                        <div id=\"cloudStoragePanel\" class=\"codaPanel\" data-preprocess=\"processCloudStorage\">\r\n                            <div class=\"panel-wrapper\">\r\n                                <h3 data-i18n=\"text.indexRes.AssignCloudStorageCredentials\" class=\"title\"></h3>\r\n                                <hr class=\"clear\"/>\r\n                                <div class=\"panelContent\">\r\n                                    <div class=\"contentWrapper\">\r\n                                        <div class=\"wizPage\">\r\n                                            <div class=\"wizPageImg\">\r\n                                                <img class=\"contentImage\" src=\"images/cloud48.pn");
            WriteLiteral(@"g""/>
                                            </div>
                                            <div class=""wizContent"">
                                                <pre data-i18n=""text.indexRes.CloudStorageDesc""></pre>
                                                <div id=""cloudStorageContainer"" class=""scrollContainer"">
                                                    <div class=""buttonOps"">
                                                        <input data-i18n=""value.indexRes.AddCloudCredentials"" type=""button"" id=""add-cloud-credential"" data-tabindex=""1""/>
                                                    </div>
                                                    <pre class=""note"" data-i18n=""html.indexRes.AddCloudCredentialsDesc""></pre>
                                                    <div class=""spacer clear""></div>
                                                    <div id=""cloud-credential-wrapper"">
                                                        <hr/>
             ");
            WriteLiteral(@"                                           <div class=""spacer""></div>
                                                        <label data-i18n=""text.indexRes.ProfileUnityConsoleCredentials""></label>
                                                        <pre class=""note"" data-i18n=""text.indexRes.ConfigurationCloudStoragePathDesc""></pre>
                                                        <select id=""console-credential"" class=""focusFirst"" data-tabindex=""5""></select>
                                                        <a id=""copy-console-creds"" class=""buttonify tooltip"" data-i18n=""title.indexRes.CopyToClipboard"" data-tabindex=""5"" for=""#console-credential"">
                                                            <span class=""fa fa-copy"">
                                                                <span></span>
                                                            </span>
                                                        </a>
                                                  ");
            WriteLiteral(@"      <div class=""console-credential-path"">
                                                            <label class=""required"" data-i18n=""text.indexRes.ConfigurationCloudStoragePath""></label>
                                                            <input data-i18n=""data-friendlyname.indexRes.ConfigurationCloudStoragePath,data-path.indexRes.Configurations"" type=""text"" id=""cloud-console-storage-path"" data-tabindex=""6""/>
                                                        </div>
                                                        <div class=""spacer""></div>
                                                        <hr/>
                                                        <div class=""spacer""></div>
                                                        <label data-i18n=""text.indexRes.ProfileUnityClientCredentials""></label>
                                                        <pre class=""note"" data-i18n=""text.indexRes.ClientCloudStoragePathDesc""></pre>
                                                        <select id=""client-credential"" class=""focusFirst"" data-tabindex=""7""></select>
                                                        <a id=""copy-client-creds"" class=""buttonify tooltip"" data-i18n=""title.indexRes.CopyToClipboard"" data-tabindex=""7"" for=""#client-credential"">
                                                            <span class=""fa fa-copy"">
                                                                <span></span>
                                                            </span>
                                                        </a>
                                                        <div class=""client-credential-path"">
                                                            <label class=""required"" data-i18n=""text.indexRes.ClientCloudStoragePath""></label>
                                                            <input data-i18n=""data-friendlyname.indexRes.ClientCloudStoragePath,data-path.indexRes.Portability"" type=""text"" id=""cloud-client-storage-path"" data-tabindex=""8""/>
                                                            <div class=""azure-sas-path"">
                                                                <label class=""required"" data-i18n=""text.indexRes.SharedAccessSignature""></label>
                                                                <input data-i18n=""data-friendlyname.indexRes.SharedAccessSignature,data-path.indexRes.Portability"" type=""text"" id=""azure-console-sas-uri"" data-tabindex=""9""/>
                                                                <pre class=""note"">You will need to provide a Blob service SAS URL to allow the client to have read-only access.  Please consult the manual.</pre>
                                                            </div>
                                                        </div>
                                                        <div class=""spacer""></div>
                                                        <hr/>
                                                        <div class=""spacer""></div>
                                                        <div class=""buttonOps"">
                                                            <input data-i18n=""value.indexRes.ValidateCloudCredentials"" type=""button"" id=""validate-cloud-credential-button"" data-tabindex=""10""/>
                                                        </div>
                                                        <pre id=""same-cloud-credentials-selected"" class=""note warn hidden"" data-i18n=""text.indexRes.SameSelectedCloudCredentials""></pre>
                                                    </div>
                                                </div>
                                                <div class=""spacer""></div>
                                         ");
            WriteLiteral(@"   </div>
                                        </div>
                                    </div>
                                </div>
                                <div class=""codaWizNav"">
                                    <a data-i18n=""text.indexRes.Next"" class=""nextButton buttonify blue focusFirst"" data-tabindex=""51"" data-execute=""processCloudStorage""></a>
                                    <a data-i18n=""text.indexRes.Back"" class=""backButton buttonify blue"" data-tabindex=""50""></a>
                                </div>
                            </div>
                        </div>

                        <div id=""variablesPanel"" class=""codaPanel"">
                            <div class=""panel-wrapper"">
                                <h3 data-i18n=""text.indexRes.AssignValuesToVariables"" class=""title""></h3>
                                <hr class=""clear""/>
                                <div class=""panelContent"">
                                    <div class=""contentWrapper"">
                                        <div class=""wizPage"">
                                            <div class=""wizPageImg"">
                                                <img class=""contentImage"" src=""images/variable48.png""/>
                                            </div>
                                            <div class=""wizContent"">
                                                <pre data-i18n=""text.indexRes.VariableDesc""></pre>
                                                <div id=""noVariables"" class=""greenBox"">
                  ");
            WriteLiteral(@"                                  <p data-i18n=""text.indexRes.TemplateNoVariables""></p>
                                                </div>
                                                <div id=""variableContainer"" class=""scrollContainer""></div>
                                                <div class=""spacer""></div>
                                            </div>
                                        </div>
                                    </div>
                                </div>
                                <div class=""codaWizNav"">
                                    <a data-i18n=""text.indexRes.Next"" class=""nextButton buttonify blue focusFirst"" data-tabindex=""51"" data-execute=""processVariables""></a>
                                    <a data-i18n=""text.indexRes.Back"" class=""backButton buttonify blue"" data-tabindex=""50""></a>
                              ");
            WriteLiteral(@"  </div>
                            </div>
                        </div>

                        <div id=""profileDiskPanel"" class=""codaPanel"">
                            <div class=""panel-wrapper"">
                                <h3 data-i18n=""text.indexRes.ProfileDiskSettings"" class=""title""></h3>
                                <hr class=""clear""/>
                                <div class=""panelContent"">
                                    <div class=""contentWrapper"">
                                        <div class=""wizPage"">
                                            <div class=""wizPageImg"">
                                                <img class=""contentImage"" src=""images/profileDisk64.png""/>
                                            </div>
                                            <div class=""wizContent"">
                                                <pre data-i18n=""text.indexRes.ProfileDiskSettingsDesc""></pre>
                                       ");
            WriteLiteral(@"         <div class=""buttonOps"">
                                                    <input data-i18n=""value.indexRes.AddProfileDiskGroup"" type=""button"" id=""addProfileDiskGroup"" data-tabindex=""108""/>
                                                </div>
                                                <div class=""spacer""></div>
                                                <div class=""admin-grid-wrapper"">
                                                    <div data-i18n=""text.indexRes.ProfileDiskAssignments"" class=""table-header""></div>
                                                    <table id=""profile-disks"" class=""jqgrid-resize""></table>
                                                    <div id=""profile-disks-pager""></div>
                                                    <div class=""spacer""></div>
                                                </div>

                            ");
            WriteLiteral(@"                    <div class=""spacer""></div>
                                                <div id=""profileDiskOverrides"">
                                                    <input type=""checkbox"" id=""profileDiskVirtualDiskPathOverride"" checked=""checked"" data-enable-ctrl=""profileDiskVirtualDiskPathOverrideValue""><label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideVdPath"" class=""required inlineLabel""></label>
                                                    <input data-i18n=""data-friendlyname.indexRes.VirtualDiskPaths"" id=""profileDiskVirtualDiskPathOverrideValue"" type=""text"" tabindex=""109"" class=""indentBlock nullOrEmpty regexValidation"" data-regex=""(.+\.vhdx|.+\.vhd)$"" data-regex-options=""gi"" data-validation-msg=""Virtual Disk Path must end with .vhd or .vhdx.""> 

                                                    <input type=""checkbox"" id=""profileDiskSizeInGbOverride"" checked=""checked"" data-enable-ctrl=""profileDiskSizeInGbOverrideValue""><label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideSizeInGb"" class=""required inlineLabel""></label>
                                                    <input data-i18n=""data-friendlyname.indexRes.SizeInGb"" id=""profileDiskSizeInGbOverrideValue"" type=""text"" value=""20"" tabindex=""110"" class=""nullOrEmpty positiveIntegerOnly betweenMinMaxOnly indentBlock"" data-min=""1"" data-max=""1024"" /> 

                                                    <input type=""checkbox"" id=""profileDiskVdTypeOverride"" checked=""checked"" data-enable-ctrl=""profileDiskVdTypeOverrideValue""><label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideFormat"" class=""inlineLabel""></label>
                                                    <select id=""profileDiskVdTypeOverrideValue"" name=""Type"" tabindex=""111"" class=""indentBlock""></select>

                                                    <input type=""checkbox"" id=""profileDiskDeploymentPathOverride"" checked=""checked"" data-enable-ctrl=""profileDiskDeploymentPathOverrideValue""><label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideDeployPath"" class=""required inlineLabel""></label>
                                                    <input data-i18n=""data-friendlyname.indexRes.DeploymentPath"" id=""profileDiskDeploymentPathOverrideValue"" type=""text"" tabindex=""112"" class=""indentBlock nullOrEmpty"">

                                                    <!--
        <label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession""></label>
        <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue"">
        <input type=""checkbox"" data-i18n=""data-friendlyname.indexRes.Multisession"" id=""profileDiskMultiSessionOverrideValue"">
        -->
                                                    <!--
        <label data-i18n=""text.indexRes.Multisession"" class=""inputLabel inlineLabelData"">
            <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue"">
            <input id=""profileDiskMultiSessionOverrideValue"" type=""checkbox"" name=""ProfileDisk.MultiSession"" data-tabindex=""902"" />
    ");
            WriteLiteral(@"    </label>
        -->
                                                    <!--
        <div>
            <label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession""></label>
            <div>
                <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue"">
                <div>
                    <input id=""profileDiskMultiSessionOverrideValue"" type=""checkbox"" name=""ProfileDisk.MultiSession"" class=""lastCheckbox"" />
                    <label data-i18n=""text.indexRes.Multisession"" class=""inputLabel""></label>
    </div>
            </div>
        </div>
        -->
                                                    <!--
        <label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession""></label>
        <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue"">
        <input id=""profileDiskMultiSessionOverrideValue"" type=""checkbox"" name=""ProfileDisk.MultiSession"" class=""lastCheckbox"" />
        <label data-i18n=""text.indexRes.Multisession"" class=""inputLabel""></label>
        -->
                                                    <!--
        <label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession""></label>
        <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""lou"">
        <label data-i18n=""text.indexRes.Multisession"" class=""inputLabel"" id=""lou"">
            <input id=""profileDiskMultiSessionOverrideValue"" class=""lastCheckbox"" type=""checkbox"" />
        </label>
        -->
                                                    <!--
        <label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession""></label>
        <label data-i18n=""text.indexRes.Multisession"" class=""inputLabel"">
            <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue"">
            <input id=""profileDiskMultiSessionOverrideValue"" class=""lastCheckbox"" type=""checkbox"" />
        </label>
        -->


                                                    <input type=""checkbox"" id=""profileDiskMultiSessionOverride"" checked=""checked"" data-enable-ctrl=""profileDiskMultiSessionOverrideValue""><label data-i18n=""text.indexRes.ProfileDiskSettingsOverrideMultiSession"" class=""inlineLabel""></label>
                                                    <div class=""indentBlock"">
                                                        <input id=""profileDiskMultiSessionOverrideValue"" class=""lastCheckbox"" type=""checkbox"" /><label data-i18n=""text.indexRes.MultisessionProfileDisk"" class=""inputLabel inlineLabel ""></label>
                                                    </div>

                                                </div>
                                                <div id=""disableProfileDiskMessage"" class=""redBox"">
                                                    <p data-i18n=""html.indexRes.ProfileDiskSettingsNonAdUser"" style=""margin: 0""></p>
                                                </div>

                                                <div class=""spacer""></div>
                                            </div>
                                        </div>
                                    </div>
                                </div>
                                <div class=""codaWizNav"">
                                    <a data-i18n=""text.indexRes.Next"" class=""nextButton buttonify blue focusFirst"" data-tabindex=""51"" data-execute=""processProfileDisk""></a>
  ");
            WriteLiteral(@"                                  <a data-i18n=""text.indexRes.Back"" class=""backButton buttonify blue"" data-tabindex=""50""></a>
                                </div>
                            </div>
                        </div>

                        <div id=""domainPanel"" class=""codaPanel"">
                            <div class=""panel-wrapper"">
                                <h3 data-i18n=""text.indexRes.ActiveDirectorySettings"" class=""title""></h3>
                                <hr class=""clear""/>
                                <div class=""panelContent"">
                                    <div class=""contentWrapper"">
                                        <div class=""wizPage"">
                                            <div class=""wizPageImg"">
                                                <img class=""contentImage"" src=""images/ad48.png""/>
                                            </div>
                                            <div class=""wizContent"">
                                       ");
            WriteLiteral(@"         <div class=""gpo-instructions"">
                                                    <input class=""hiddenInput"" id=""manualRead"" type=""checkbox"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""manualMode"" checked=""checked"" type=""checkbox"" tabindex=""-1""/>
                                                    <div data-i18n=""html.indexRes.ActiveDirectorySettingsDesc""></div>
                                                    <div class=""action"">
                                                        <img src=""images/runScript32.png"" class=""actionImage""/>
                                                        <div class=""actionContent"">
                                                            <div data-i18n=""text.indexRes.ComputerConfiguration"" class=""actionTitle""></div>
                                                            <div data-i18n=""html.indexRes.ComputerConfigurationDesc"" class=""actionDesc""></div>
                                                        </div>
           ");
            WriteLiteral(@"                                         </div>
                                                    <div class=""action"">
                                                        <img src=""images/runScript32.png"" class=""actionImage""/>
                                                        <div class=""actionContent"">
                                                            <div data-i18n=""text.indexRes.UserConfiguration"" class=""actionTitle""></div>
                                                            <div data-i18n=""html.indexRes.UserConfigurationTemplateDesc"" class=""actionDesc""></div>
                                                            <div data-i18n=""html.indexRes.UserConfigurationScriptDesc"" class=""actionDesc""></div>
                                                        </div>
             ");
            WriteLiteral(@"                                       </div>
                                                    <div id=""noAuto"" class=""redBox"">
                                                        <p data-i18n=""html.indexRes.GpoAutomationDisabled""></p>
                                                    </div>
                                                    <div class=""spacer""></div>
                                                </div>
                                                <div class=""gpo-automation"">
                                                    <hr/>
                                                    <h3 data-i18n=""text.indexRes.AutomaticGpoIntegration"" class=""title""></h3>
                                                    <div class=""clear""></div>
                                                    <input class=""hiddenInput"" id=""gpoDisplayName"" type=""text"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""gpoStartupScriptO");
            WriteLiteral(@"rder"" type=""text"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""gpoStartupScripts"" type=""text"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""gpoLogoffScriptOrder"" type=""text"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""gpoLogoffScripts"" type=""text"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""gpoEnableLoopback"" type=""checkbox"" tabindex=""-1""/>
                                                    <p data-i18n=""text.indexRes.AutomaticGpoIntegrationDesc""></p>
                                                    <input class=""hiddenInput"" id=""AutoRan"" type=""checkbox"" tabindex=""-1""/>
                                                    <input class=""hiddenInput"" id=""deployGroup"" type=""text"" tabindex=""-1""/>

                                                    <div class=""selector"">
                                                        <label data-i18n=""text.indexRes.AutomaticGpoSelectAdOu""></label>
                                                        <div>
                                                            <select id=""ad-domain"" class=""focusFirst"" data-tabindex=""2""></select>
                                                        </div>
                                                        <select id=""existingOu"" name=""Ou"" data-tabindex=""2"">
                                                            <option></option>
                                                        </select>
                                                    </div>

                                                    <label data-i18n=""text.indexRes.OverrideIniPath""></label>
                                                    <input type=""text"" id=""override-ini-path"" data-tabindex=""1""/>
                                                    <div class=""small clear"">
                                                        <span data-i18n=""text.indexRes.OverrideIniPathDescription""></span>
                                                    </div>

                                                    <div class=""spacer""></div>

                                                    <a data-i18n=""text.indexRes.RunGpoIntegration"" id=""autoRun"" class=""buttonify red"" data-tabindex=""3""></a>
                                                    <div id=""failedAuto"" class=""redBox"" data-i18n=""html.indexRes.AutomaticGpoFailedAuto""></div>
                                                </div>
                                            </div>
                ");
            WriteLiteral(@"                        </div>
                                    </div>
                                </div>
                                <div class=""codaWizNav"">
                                    <div class=""skip-box"">
                                        <label data-i18n=""text.indexRes.AlwaysSkipStep"" class=""inputLabel"">
                                            <input id=""skipAutomation"" type=""checkbox"" data-tabindex=""10""/>
                                        </label>
                                    </div>
                                    <a data-i18n=""text.indexRes.Next"" id=""skip"" class=""nextButton buttonify blue"" data-slideto=""finishPanel"" data-tabindex=""14"" data-execute=""processDomain""></a>
                                    <a data-i18n=""text.indexRes.Back"" class=""backButton buttonify blue"" data-tabindex=""11""></a>
                                </div>
                            </div>
                        </div>

                        <div id=""finishPanel"" class=""codaPanel"">
                            <div class=""panel-wrapper"">
                                <h3 data-i18n=""text.indexRes.SetupWizardFinal"" class=""title""></h3>
                                <hr class=""clear""/>
                                <div class=""panelContent"">
                                    <div class=""contentWrapper"">
                                        <div class=""wizPage"">
                                            <div class=""wizPageImg"">
                                                <img class=""contentImage"" src=""images/finish48.png""/>
                                            </div>
                                            <div class=""wizContent"">
                                                <div data-i18n=""html.indexRes.SetupWizardFinalDesc"">
                          ");
            WriteLiteral(@"                      </div>
                                                <hr/>
                                                <div id=""normal-deploy"">
                                                    <div class=""spacer""></div>
                                                    <label data-i18n=""text.indexRes.DeploymentPath""></label>
                                                    <input id=""deploymentPathFinal"" type=""text"" name=""DeploymentPath"" data-tabindex=""10""/>
                                                </div>
                                                <div id=""cloud-deploy"">
                                                    <div class=""spacer""></div>
                                                    <label data-i18n=""text.indexRes.ConfigurationCloudStoragePath""></label>
                                                    <input id=""cloud-deployment-path"" type=""text"" data-tabindex=""10""/>");
            WriteLiteral(@"
                                                </div>
                                                <div>
                                                    <a data-i18n=""text.indexRes.DownloadOrDeployConfiguration"" id=""deploy-configuration"" class=""buttonify lightblue"" data-tabindex=""11""></a>
                                                    <a data-i18n=""text.indexRes.DownloadOrDeployClientTools"" id=""deploy-client-tools"" class=""buttonify"" data-tabindex=""12""></a>
                                                </div>
                                            </div>
                                        </div>
                                    </div>
                                </div>
                                <div class=""codaWizNav"">
                                    <button data-i18n=""text.indexRes.Finish"" id=""finishBtn"" class=""red next focusFirst"" data-tabindex=""3""></button>
                             ");
            WriteLiteral(@"       <a data-i18n=""text.indexRes.Back"" class=""backButton buttonify blue"" data-tabindex=""2""></a>
                                </div>
                            </div>
                        </div>

                    </div>
                </form>
            </div>
        </div>
        <div id=""fancyBoxConfigTrigger""></div>
        <div id=""hiddenPanels""></div>
    </div>");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<ProfileUnity.AspNet.Model.Login.RenderSettings> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
