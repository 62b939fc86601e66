/*
 * Flat row that pairs a machine, a user and a timestamp with one folder redirection's shell
 * folder, current and target locations, and state.
 */
using System;

namespace ProfileUnity.Web.Collector.Proxies
{
    public class RedirectionInventoryProxy
    {
        public DateTime Timestamp { get; set; }
        public string ComputerName { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string ShellFolder { get; set; }
        public string CurrentLocation { get; set; }
        public string TargetLocation { get; set; }
        public string State { get; set; }
    }
}
