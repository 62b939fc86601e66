/*
 * Represents a user's session, holding its credentials, client address, user agent, claims and
 * tags, plus a one-shot expiry timer. Setting ExpireOn arms the timer, and when it fires it calls
 * Dispose. Dispose can also be called directly, and it raises OnExpire and then drops the
 * credentials. A lock together with the Disposing flag lets those steps run only once, even when
 * the timer and a caller both reach Dispose.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Model
{
    public class Session
        : ISession
    {
        public Guid Id { get; } = Guid.NewGuid();

        public IList<string> Tags { get; } = new List<string>();

        private readonly Timer _timer;
        private DateTime _expireOn;
        private readonly object _lock = new object();

        /// <summary>
        /// userAgent is the only argument not checked for null. The timer is created unarmed, so
        /// the session does not expire until ExpireOn is set.
        /// </summary>
        public Session(string userHostAddress, string userAgent, string userId, string username, ICredentials credentials)
        {
            if (userHostAddress == null)         throw new ArgumentNullException("userHostAddress");

            if (userId == null) { throw new ArgumentNullException("userId"); }
            if (username == null) { throw new ArgumentNullException("username"); }
            if (credentials == null) { throw new ArgumentNullException("credentials"); }

            Credentials = credentials;
            UserAgent = userAgent;
            UserHostAddress = userHostAddress;
            UserId = userId;
            Username = username;

            _timer = new Timer
            (
                o =>
                {
                    Dispose();
                }
            );
        }

        public bool Disposing { get; internal set; }
        /// <summary>
        /// Disposing is set inside the lock before the timer is disposed and OnExpire is raised, so
        /// any later call returns at the check without repeating those steps.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // Deadlock goes here without this check
                if (Disposing) return;

                Disposing = true;

                _timer?.Dispose();
                // Handlers receive null event args and run while the lock is held.
                OnExpire?.Invoke(this, null);
                // Credentials are cleared only after the OnExpire handlers have run, so those
                // handlers can still read them.
                Credentials = null;
            }
        }

        public IEnumerable<Claim> Claims { get; set; }

        public ICredentials Credentials { get; internal set; }

        /// <summary>
        /// Reads DateTime.MinValue until first assigned, since the constructor never sets it. Each
        /// set re-arms the same timer and replaces the earlier due time: setting it to now plus 20
        /// minutes and then to now plus 30 minutes moves expiry to the later time.
        /// </summary>
        public DateTime ExpireOn
        {
            get { return _expireOn; }
            set
            {
                _expireOn = value;
                // Uses local time, so ExpireOn is expected to be in local time. A period of zero
                // makes the timer fire once; an ExpireOn already in the past fires it at once.
                var dueTime = _expireOn - DateTime.Now;
                _timer.Change(dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, TimeSpan.Zero);
            }
        }

        public event EventHandler OnExpire;

        public string UserAgent { get; }

        public string UserHostAddress { get; }

        public string UserId { get; }

        public string Username { get; }
    }
}
