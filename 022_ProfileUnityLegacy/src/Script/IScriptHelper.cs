/*
 * Fluent contract: each configuration method returns an IScriptHelper so calls can chain, and
 * Write or WriteLine ends the chain with the script text, optionally giving out its script id.
 */
namespace ProfileUnity.Legacy.Script
{
    internal interface IScriptHelper
    {
        IScriptHelper AsComment();
        IScriptHelper DoNotQuoteValues();
        IScriptHelper WithIndex(int index);
        IScriptHelper WithSection(string section);
        IScriptHelper WithValues(params object[] o);
        string Write();
        string Write(out string scriptId);
        string WriteLine();
        string WriteLine(out string scriptId);
    }
}
