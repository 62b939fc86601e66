namespace ProfileUnity.Public.Entities
{
    #region Using Directives

    using System.Collections.Generic;

    using ProfileUnity.Public.Attributes;
    using ProfileUnity.Public.Enums;
    using ProfileUnity.Public.Interfaces.Object;


    using ProfileUnity.Public.Extensions;
    #endregion

    /// <summary>
    /// <see cref="IProfileUnityEntity" /> implementation of a User.
    /// </summary>
    /// <seealso cref="ProfileUnity.Public.Interfaces.Object.IProfileUnityEntity" />
    /// <seealso cref="ProfileUnity.Public.Interfaces.Object.ISameAs{ProfileUnity.Public.Entities.User}" />
    public class User : ProuEntity, ISameAs<User>
    {
        #region Fields

        /// <summary>
        /// Backing field for GroupId, which may lag behind Group until the getter fills it.
        /// </summary>
        private string _groupId;
        /// <summary>
        /// Created lazily by the Tags getter so callers never see a null dictionary.
        /// </summary>
        private IDictionary<string, string> _tags;

        #endregion
        #region Constructors

        public User()
        {
            // Started as an empty list so LogUser can add entries without a null check.
            UserLogs = new List<UserLog>();
        }


        public Group Group { get; set; }
        public string GroupId
        {
            get
            {
                // Falls back to the Id of the attached Group only while no id is stored; once
                // cached, later changes to Group are not reflected here.
                if (_groupId.IsEmpty() && this.Group != null)
                {
                    _groupId = this.Group.Id;
                }
                return _groupId;
            }
            set
            {
                // Clearing the id with null also drops the Group, so the getter cannot refill the
                // id from a stale Group. An empty string keeps the Group.
                if (value == null)
                {
                    this.Group = null;
                }
                _groupId = value;
            }
        }

        public bool LinkToLdap { get; set; }

        [Searchable]
        public string Name { get; set; }

        public string Password { get; set; }

        public IDictionary<string, string> Tags
        {
            // Assigns on read, so the first get creates and keeps one dictionary that later reads
            // share.
            get { return _tags = _tags ?? new Dictionary<string, string>(); }
            set { _tags = value; }
        }

        public UserCategoryType Type { get; set; }

        public IList<UserLog> UserLogs { get; set; }

        public UserSettings UserSettings { get; set; }
        #endregion

        #region ISameAs
        /// <summary>
        /// Determines whether this instance is same as another specified user.
        /// </summary>
        /// <param name="o">The <see cref="User"/> to compare to this instance.</param>
        /// <returns>
        ///   <c>true</c> if this instance is same the other specified user; otherwise, <c>false</c>.
        /// </returns>
        public bool SameAs(User o)
        {
            // Null never matches, even when this instance has every compared field empty.
            if (o == null)
            {
                return false;
            }

            if (this == o)
            {
                return true;
            }

            // Check all relevant fields.  Group is compared by reference only, a deep comparison causes infinite recursion since group and user reference each other.
            return this.Name == o.Name
                   && this.Group == o.Group
                   && this.LinkToLdap == o.LinkToLdap;
        }

        /// <summary>
        /// Output is the base text, the type name and the user name joined with a colon, for
        /// example base text then "User:alice".
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + this.GetType().Name + ":" + this.Name;
        }

        /// <summary>
        /// Stamps the log entry with this user's name before storing it, overwriting any name it
        /// already had. A null userLog throws, and UserLogs must not have been set to null.
        /// </summary>
        public void LogUser(UserLog userLog)
        {
            userLog.UserName = this.Name;
            this.UserLogs.Add(userLog);
        }
        #endregion
    }
}
