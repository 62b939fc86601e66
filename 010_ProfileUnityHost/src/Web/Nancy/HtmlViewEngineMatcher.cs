using System.Text.RegularExpressions;

using Nancy.ViewEngines.SuperSimpleViewEngine;

namespace ProfileUnity.Host.Web.Nancy
{
	public sealed class HtmlViewEngineMatcher : ISuperSimpleViewEngineMatcher
	{
		private static readonly Regex _htmlRegEx = new Regex(@"@HtmlLou\.AntiForgeryToken", RegexOptions.Compiled | RegexOptions.Singleline);

        public string Invoke(string content, object model, IViewEngineHost host)
		{
			string str = content;
			// The host is asked for a token once per occurrence, so a template with two tokens
			// gets two separate calls.
			str = _htmlRegEx.Replace(str, match => host.AntiForgeryToken());
			return str;
		}
	}
}
