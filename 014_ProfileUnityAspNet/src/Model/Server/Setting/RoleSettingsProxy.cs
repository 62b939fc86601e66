namespace ProfileUnity.AspNet.Model.Server.Setting
{
    /// <summary>
    /// Role account username.
    /// </summary>
    public class RoleSettingsProxy
    {
        public string Username { get; set; }
    }
}
