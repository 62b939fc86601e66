using System;

namespace ProfileUnity.Public.Attributes;

/// <summary>
/// Denotes a class used for Legacy support
/// </summary>
public class LegacySettingAttribute : Attribute
{ }
