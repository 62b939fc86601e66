using System;
using Nancy;
using Nancy.Security;

namespace ProfileUnity.Web.Extensions
{
    internal static class ModuleExtensions
    {
        /// <summary>
        /// Invokes RequiresAnyClaim and executes the function passed into the action
        /// when an Exception is thrown.
        /// </summary>
        /// <param name="action">The function to perform when an Exception is thrown (this is intentionally Action and not Func)</param>
        public static void RequiresAnyClaim(this INancyModule module, Action action, params string[] claims)
        {
            try
            {
                ModuleSecurity.RequiresAnyClaim(module, claims);
            }
            catch (Exception)
            {
                action.Invoke();
            }
        }
    }
}
