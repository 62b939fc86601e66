/*
 * Request body for a password change, giving the user id with the old and new passwords.
 */
namespace ProfileUnity.Web.Server.Proxies
{
   public class ChangePasswordProxy
    {
        public string UserId { get; set; }
        public string NewPassword { get; set; }
        public string OldPassword { get; set; }
    }

}
