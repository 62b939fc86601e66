/*
 * Copies a GpoScript's command line, parameters and type into settable properties. The values are
 * read once in the constructor, so later changes to the source script are not reflected here.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Template
{
    class GpoScriptProxy
    {
        public GpoScriptProxy(GpoScript gpoScript)
        {
            CmdLine = gpoScript.CmdLine;
            Parameters = gpoScript.Parameters;
            Type = gpoScript.Type;
        }

        public string CmdLine { get; set; }

        public string Parameters { get; set; }

        public GpoScriptType Type { get; set; }
    }
}
