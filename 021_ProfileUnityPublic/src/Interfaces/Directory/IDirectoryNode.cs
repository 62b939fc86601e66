/*
 * Tree node whose Children are of the same type; DirectoryObject is exposed as IDirectoryObject,
 * not as T.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface IDirectoryNode<T> where T : IDirectoryObject
    {
        List<IDirectoryNode<T>> Children { get; }

        IDirectoryObject DirectoryObject { get; }

        string Id { get; }

        string Name { get; }
    }
}
