/*
 * Pairs an Id and a timestamp with a dynamic ExpandoObject that holds arbitrary document fields.
 */
using System;
using System.Dynamic;

namespace ProfileUnity.Web.Proxies
{
    class LicenseUserProxy2
    {
        public string Id { get; set; }
        public ExpandoObject doc { get; set; }
        public DateTime timestamp { get; set; }
    }
}
