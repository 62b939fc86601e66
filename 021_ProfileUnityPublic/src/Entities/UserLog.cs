/*
 * Plain record of a login session's times, IP text, session id and user name.
 */
namespace ProfileUnity.Public.Entities
{
    #region Using Public
    using System;
    #endregion

    public class UserLog
    {
        #region Constructor
        public UserLog()
        {

        }
        #endregion

        #region Public Properties
        public DateTime DateLogin { get; set; }
        /// <summary>
        /// Not nullable, so an unset logoff time stays DateTime.MinValue.
        /// </summary>
        public DateTime DateLogoff { get; set; }
        public string Ip { get; set; }
        public Guid SessionId { get; set; }
        public string UserName { get; set; }
        #endregion
    }
}
