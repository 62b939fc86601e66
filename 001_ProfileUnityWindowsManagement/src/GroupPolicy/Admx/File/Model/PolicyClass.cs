namespace ProfileUnity.WindowsManagement.GroupPolicy.Admx.File.Model
{
    /// <summary>
    /// The class attribute of a policy: which part of the registry it writes to.
    /// </summary>
    public enum PolicyClass
    {
        User,
        Machine,
        Both
    }
}
