/*
 * A string-keyed dictionary of System.Type values, exposed as Enums through a get-only property.
 */
#region

using System.Collections.Generic;
using ProfileUnity.Public.Entities;

#endregion

namespace ProfileUnity.Public.Interfaces.Resouce
{
    public interface IResourceManager 
    {
        IDictionary<string, System.Type> Enums { get; }
    }
}
