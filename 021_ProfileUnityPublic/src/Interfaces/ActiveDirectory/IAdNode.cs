/*
 * Generic tree node over AD objects: each node has an id, a name, its AD object and child nodes.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.ActiveDirectory
{
    // ReSharper disable once InconsistentNaming
    public interface IAdNode<T> where T : IAdObject
    {
        string Id { get; }
        string Name { get; }
        IAdObject AdObject { get; }
        List<IAdNode<T>> Children { get; }
    }
}
