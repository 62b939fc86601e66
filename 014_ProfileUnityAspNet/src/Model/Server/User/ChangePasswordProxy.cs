/*
 * Carries a user id with the old and the new password for a password change.
 */
namespace ProfileUnity.AspNet.Model.Server.User
{
    public class ChangePasswordProxy
    {
        public string UserId { get; set; }

        public string NewPassword { get; set; }

        public string OldPassword { get; set; }
    }
}
