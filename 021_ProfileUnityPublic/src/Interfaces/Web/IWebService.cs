/*
 * Pairs an interface type with a URI directory string.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IWebService
    {
        Type Interface { get; }
        string UriDirectory { get; }
    }
}
