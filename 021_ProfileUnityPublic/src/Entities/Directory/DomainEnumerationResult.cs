/*
 * Result of a domain listing; because Complete defaults to true, a result nobody marks incomplete
 * reports as complete.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Entities.Directory;

public class DomainEnumerationResult
{
	public List<TrustedActiveDirectoryDomain> Domains { get; set; } = new ();
	public bool Complete { get; set; } = true;
}
