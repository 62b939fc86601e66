/*
 * Wraps one directory object as a tree node. Id and Name read through to the wrapped object's
 * ObjectGuid and Name on every access, so they follow later changes to that object.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory;

public class DirectoryNode : IActiveDirectoryNode
{
	#region ctor

	public DirectoryNode(IActiveDirectoryObject directoryObject)
	{
		DirectoryObject = directoryObject;
	}

	#endregion ctor

	#region IDirectoryNode

	public IDirectoryObject DirectoryObject { get; }

	public string Id => DirectoryObject.ObjectGuid;
	public string Name => DirectoryObject.Name;

	/// <summary>
	/// Starts empty; the list itself can't be replaced, only filled with child nodes.
	/// </summary>
	public List<IDirectoryNode<IDirectoryObject>> Children { get; } = new ();

	#endregion IDirectoryNode
}
