namespace ProfileUnity.Public.Enums
{
	/// <summary>
	/// Implicit values, Local 0 and Group 1.
	/// </summary>
	public enum UserCategoryType
	{
		Local,
		Group,
		ActiveDirectory = Group, ActiveDirectoryUser = Group, prouGroup = Group
	}
}
