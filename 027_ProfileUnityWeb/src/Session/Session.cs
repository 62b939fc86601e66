/*
 * Represents one signed-in user: client address, user agent, ids, credentials, tags and claims,
 * plus a timer that ends the session. Setting ExpireOn arms the timer. When the timer fires, or
 * when a caller disposes, Dispose runs its body once, raises OnExpire and then drops the
 * credentials. Every constructor argument must be non-null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Web.Session
{
    public class Session : ISession, IDisposable
    {
        #region Constructors

        public Session(string userHostAddress, string userAgent, string userId, string username, ICredentials credentials)
        {
            if (userHostAddress == null) throw new ArgumentNullException("userHostAddress");
            if (userAgent == null) throw new ArgumentNullException("userAgent");
            if (userId == null) throw new ArgumentNullException("userId");
            if (username == null) throw new ArgumentNullException("username");
            if (credentials == null) throw new ArgumentNullException("credentials");

            Credentials = credentials;
            UserAgent = userAgent;
            UserHostAddress = userHostAddress;
            UserId = userId;
            Username = username;

            // Created with no due time, so the timer stays idle until ExpireOn is first set. Its
            // callback runs on a thread-pool thread and goes through the same locked Dispose as an
            // explicit call.
            _timer = new Timer(o =>
            {
                Dispose();
            });
        }

        #endregion

        #region Implementation of IDisposable

        public bool Disposing { get; internal set; }

        /// <summary>
        /// The lock and the Disposing flag make repeated or concurrent calls, from the timer and a
        /// caller, do the work once, so OnExpire fires at most once. Credentials are cleared only
        /// after the handlers return, so handlers can still read them. The event args passed are
        /// null.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (Disposing)
                    return;
                Disposing = true;
                _timer?.Dispose();
                OnExpire?.Invoke(this, null);
                Credentials = null;
            }
        }

        #endregion

        #region Private Members

        private readonly Timer _timer;
        private DateTime _expireOn;
        private readonly object _lock = new object();

        #endregion

        #region Implementation of ISession

        /// <summary>
        /// A new random Guid per instance, fixed for the life of the session.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public IList<string> Tags { get; } = new List<string>();
        public IEnumerable<string> Claims { get; set; }
        public ICredentials Credentials { get; internal set; }

        public DateTime ExpireOn
        {
            get { return _expireOn; }
            set
            {
                // ExpireOn is compared with DateTime.Now, so it is read as local time. A value 20
                // minutes after Now arms the timer for about 20 minutes.
                _expireOn = value;
                // A zero period makes this a one-shot timer; re-setting ExpireOn re-arms it. An
                // expiry already in the past fires the timer at once.
                var dueTime = _expireOn - DateTime.Now;
                _timer.Change(dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, TimeSpan.Zero);
            }
        }
        public event EventHandler OnExpire;
        public string UserAgent { get; }
        public string UserHostAddress { get; }
        public string UserId { get; }
        public string Username { get; }

        #endregion
    }
}
