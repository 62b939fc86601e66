// The views compiled ahead into this folder, registered under the paths the view engine looks them up by.
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_View_flexdisk), @"mvc.1.0.view", @"/Views/View/flexdisk.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_View_help), @"mvc.1.0.view", @"/Views/View/help.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_View_setupWizard), @"mvc.1.0.view", @"/Views/View/setupWizard.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_View_report), @"mvc.1.0.view", @"/Views/View/report.cshtml")]
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_View_search), @"mvc.1.0.view", @"/Views/View/search.cshtml")]
