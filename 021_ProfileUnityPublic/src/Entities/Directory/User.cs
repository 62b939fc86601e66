/*
 * Directory user record: the six common directory strings plus account, naming, domain, email and
 * group membership details.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory;

public class User : IActiveDirectoryUser
{
	#region IDirectoryObject

	public string Name { get; set; }
	public string ObjectCategory { get; set; }
	public string ObjectClass { get; set; }
	public string ObjectGuid { get; set; }
	public string Path { get; set; }
	public string Sid { get; set; }

	#endregion

	public string AccountName { get; set; }
	public string CommonName { get; set; }
	public string Domain { get; set; }
	/// <summary>
	/// Defaults to false until a caller confirms the user and sets it.
	/// </summary>
	public bool AdVerified { get; set; }
	public string Email { get; set; }
	public string GivenName { get; set; }
	/// <summary>
	/// This has no initializer, so it stays null until assigned; readers can't assume an empty
	/// dictionary.
	/// </summary>
	public IDictionary<string, string> GroupSids { get; set; }
	public string SurName { get; set; }
}
