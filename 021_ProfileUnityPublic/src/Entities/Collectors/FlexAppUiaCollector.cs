/*
 * Collected record for an application and its installer, with a Hash derived from both names on
 * first read and then cached.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public class FlexAppUiaCollector : SystemChild
{
	#region ctor
	private string _hash = "";

	public string ApplicationName { get; set; }
	public string InstallerName { get; set; }

	#endregion ctor

	/// <summary>
	/// Hashed context of the UIA
	/// </summary>
	/// <example>Adobe Flash Player 28 NPAPI28.06.00.18228.06.00.185MM</example>
	public string Hash
	{
		// When the cache is empty, this hashes ApplicationName followed by InstallerName, so "App"
		// and "Setup" hash "AppSetup". Later reads return the cached value even if either name has
		// changed since.
		get
		{
			if ( _hash.IsEmpty() )
			{
				_hash = (ApplicationName + InstallerName).ToSha1Sum();
			}
			return _hash;
		}
		set { _hash = value; }
	}
}
