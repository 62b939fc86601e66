/*
 * Collected record for a ThinApp, with a Hash derived from the ThinApp text on first read and
 * cached afterwards.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public class ThinAppCollector : SystemChild
{
	#region ctor

	private string _hash = "";
    public string ThinApp { get; set; }

	#endregion ctor

	/// <summary>
	/// Hashed context of the ThinApp
	/// </summary>
	public string Hash
	{
		// Only an empty cache triggers hashing, so a later change to ThinApp does not alter an
		// already computed or assigned Hash.
		get
		{
			if ( _hash.IsEmpty() )
			{
				_hash = ThinApp.ToSha1Sum();
			}

			return _hash;
		}
		set { _hash = value; }
	}
}
