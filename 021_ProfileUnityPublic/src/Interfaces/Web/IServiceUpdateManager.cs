/*
 * An update run that takes a completion callback and an optional failure callback that defaults to
 * null.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IServiceUpdateManager
    {
        void RunUpdate(Action callback, Action onFailure = null);
    }
}
