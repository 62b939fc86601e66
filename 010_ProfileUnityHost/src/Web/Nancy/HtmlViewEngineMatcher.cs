/*
 * Replaces every @HtmlLou.AntiForgeryToken token in a view with the anti-forgery markup supplied
 * by the view engine host.
 */
using System.Text.RegularExpressions;

using Nancy.ViewEngines.SuperSimpleViewEngine;

namespace ProfileUnity.Host.Web.Nancy
{
	public sealed class HtmlViewEngineMatcher : ISuperSimpleViewEngineMatcher
	{
		private static readonly Regex _htmlRegEx = new Regex(@"@HtmlLou\.AntiForgeryToken", RegexOptions.Compiled | RegexOptions.Singleline);

        public string Invoke(string content, object model, IViewEngineHost host)
		{
			return _htmlRegEx.Replace(content, match => host.AntiForgeryToken());
		}
	}
}
