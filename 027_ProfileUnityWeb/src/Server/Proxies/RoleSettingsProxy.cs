/*
 * Role settings, holding a single username field.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class RoleSettingsProxy
    {
        public string Username { get; set; }
    }
}
