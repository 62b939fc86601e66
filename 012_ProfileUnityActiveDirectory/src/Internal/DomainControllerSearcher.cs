using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using DomainController = System.DirectoryServices.ActiveDirectory.DomainController;
using System.Net.NetworkInformation;
using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.ActiveDirectory.Internal;

/// <summary>
/// Builds the list of reachable controllers for the current machine's domain.
/// </summary>
internal static class DomainControllerSearcher
{
    /// <summary>
    /// Retrieves all reachable <see cref="IDomainController"/>s in this domain sorted by whether or not
    /// they are a primary domain controller, and then sorted by response time.
    /// </summary>
    /// <returns>A list of all reachable domain controllers.</returns>
    public static IList<IDomainController> Retrieve()
    {
        var domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
        // Unreachable controllers get -1 and are dropped. OrderBy on a bool puts false first, so
        // controllers holding the PDC role come after the others, each group ordered by round-trip
        // time.
        var controllers =
            domain.DomainControllers.Cast<System.DirectoryServices.ActiveDirectory.DomainController>()
                .Select(c => new { c, responseTime = Pinger(c.Name) })
                .Where(a => a.responseTime >= 0)
                .Select(a => new { a, pdcStatus = a.c.Roles.Contains(ActiveDirectoryRole.PdcRole) })
                .OrderBy(a => a.pdcStatus)
                .ThenBy(a => a.a.responseTime)
                .Select(t => new Internal.DomainController(t.a.c.Domain.Name, t.a.c.IPAddress, t.a.c.CurrentTime, t.a.c.Name, t.a.c.OSVersion))
                .ToList<IDomainController>();

        return controllers;
    }

    /// <summary>
    /// Returns the round-trip time in milliseconds, or -1 when the ping fails, throws or exceeds
    /// 3000 ms.
    /// </summary>
    private static int Pinger(string address)
    {
        // The Ping instance is not disposed.
        var p = new Ping();
        try
        {
            var reply = p.Send(address, 3000);
            if (reply != null && reply.Status == IPStatus.Success)
            {
                return (int)reply.RoundtripTime;
            }
        }
        catch
        {
        }
        return -1;
    }
}
