namespace ProfileUnity.Public.Enums
{
	/// <summary>
	/// Implicit values, User 0 and Group 1.
	/// </summary>
	public enum UserCategoryType
	{
		User,
		Group
	}
}
