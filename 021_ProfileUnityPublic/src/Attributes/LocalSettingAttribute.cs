using System;

namespace ProfileUnity.Public.Attributes;

/// <summary>
/// Denotes a setting class as being one stored in the Registry/json with Local Settings
/// </summary>
public class LocalSettingAttribute : Attribute
{ }
