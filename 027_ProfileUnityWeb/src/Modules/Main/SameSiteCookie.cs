/*
 * Copies an existing Nancy cookie's name, value, HttpOnly, Secure and expiry flags, then appends a
 * samesite=none attribute whenever the cookie is written out as a string.
 */
using Nancy.Cookies;

namespace ProfileUnity.Web.Modules.Main
{
    public class SameSiteCookie : NancyCookie
    {
        public SameSiteCookie(
            INancyCookie cookie)
            : base(cookie.Name, cookie.Value, cookie.HttpOnly, cookie.Secure, cookie.Expires)
        {
            Cookie = cookie;
        }

        private INancyCookie Cookie { get; set; }

        public override string ToString()
        {
            return base.ToString() + "; samesite=none";
        }
    }
}
