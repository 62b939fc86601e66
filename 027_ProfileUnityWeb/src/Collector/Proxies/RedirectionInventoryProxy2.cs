/*
 * Read-only wrapper over a RedirectionInventoryProxy that passes every field through unchanged
 * except Timestamp, which it renders as text.
 */
namespace ProfileUnity.Web.Collector.Proxies
{
    class RedirectionInventoryProxy2
    {
        private readonly RedirectionInventoryProxy _p;
        public RedirectionInventoryProxy2(RedirectionInventoryProxy p)
        {
            _p = p;
        }
        /// <summary>
        /// H gives an unpadded 24-hour hour and Z is written as a literal letter, so a time of
        /// 9:05:07 appears as '9:05:07Z' after the date.
        /// </summary>
        public string Timestamp => _p.Timestamp.ToString("yyyy-MM-dd H:mm:ssZ");
        public string ComputerName => _p.ComputerName;
        public string Domain => _p.Domain;
        public string Username => _p.Username;
        public string ShellFolder => _p.ShellFolder;
        public string CurrentLocation => _p.CurrentLocation;
        public string TargetLocation => _p.TargetLocation;
        public string State => _p.State;
    }
}
