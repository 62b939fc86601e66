/*
 * Attribute that carries a single Name string; it sets no AttributeUsage, so the default usage
 * rules apply.
 */
using System;

namespace ProfileUnity.Public.Attributes;

public class SearchableAttribute : Attribute
{
	public string Name { get; set; }
}
