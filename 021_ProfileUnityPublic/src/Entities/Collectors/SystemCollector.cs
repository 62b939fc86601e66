/*
 * Aggregates one machine's collected inventory: host details plus four typed lists of child
 * records. The constructor creates the four lists. Add routes a child into the list that matches
 * its runtime type, and RemoveSystemChild takes it back out. SystemChildren returns a flattened
 * copy of all four lists, so the typed lists stay the single store of children.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public class SystemCollector : ProuEntity
{
    #region ctor

    /// <summary>
    /// The lists are created here so that Add, RemoveSystemChild and SystemChildren work on a new
    /// instance without null checks.
    /// </summary>
    public SystemCollector()
    {
        InitializeLists();
    }

    #endregion ctor

    public DateTime Timestamp { get; set; }
    public string ComputerName { get; set; }
    public string Domain { get; set; }
    public string Username { get; set; }
    public string Processor { get; set; }
    public string Memory { get; set; }
    public string Resolution { get; set; }
    public string MacAddress { get; set; }
    public string IpAddress { get; set; }
    public string OperatingSystem { get; set; }
    public string IeVersion { get; set; }
    public string ServicePack { get; set; }

    public IList<ApplicationCollector> Applications { get; set; }
    public IList<ThinAppCollector> ThinApps { get; set; }
    public IList<FlexAppUiaCollector> FlexApps { get; set; }
    public IList<RedirectionCollector> Redirections { get; set; }

    public IEnumerable<SystemChild> SystemChildren
    {
        // Builds a new list on every read, in the fixed order applications, ThinApps, FlexApps,
        // redirections; adding to or removing from the result leaves the collector's own lists
        // unchanged.
        get
        {
            var children = new List<SystemChild>();
            children.AddRange(Applications);
            children.AddRange(ThinApps);
            children.AddRange(FlexApps);
            children.AddRange(Redirections);
            return children;
        }
    }

    /// <summary>
    /// Every type test runs, with no early return. A child of none of the four types is silently
    /// ignored, whereas RemoveSystemChild throws for such a child.
    /// </summary>
    public void Add(SystemChild systemChild)
    {
        if (systemChild is ApplicationCollector)
        {
            Applications.Add(systemChild as ApplicationCollector);
        }

        if (systemChild is ThinAppCollector)
        {
            ThinApps.Add(systemChild as ThinAppCollector);
        }

        if (systemChild is FlexAppUiaCollector)
        {
            FlexApps.Add(systemChild as FlexAppUiaCollector);
        }

        if (systemChild is RedirectionCollector)
        {
            Redirections.Add(systemChild as RedirectionCollector);
        }
    }

    /// <summary>
    /// Removes one matching instance from the list for the child's type. An instance not in that
    /// list leaves everything unchanged; only a child outside the four known types reaches the
    /// UnrecognizedSystemChildException.
    /// </summary>
    public void RemoveSystemChild(SystemChild systemChild)
    {
        if (systemChild is ApplicationCollector)
        {
            Applications.Remove(systemChild as ApplicationCollector);
            return;
        }
        if (systemChild is ThinAppCollector)
        {
            ThinApps.Remove(systemChild as ThinAppCollector);
            return;
        }
        if (systemChild is FlexAppUiaCollector)
        {
            FlexApps.Remove(systemChild as FlexAppUiaCollector);
            return;
        }
        if (systemChild is RedirectionCollector)
        {
            Redirections.Remove(systemChild as RedirectionCollector);
            return;
        }

        throw new UnrecognizedSystemChildException();
    }

    private void InitializeLists()
    {
        Applications = new List<ApplicationCollector>();
		ThinApps = new List<ThinAppCollector>();
        FlexApps = new List<FlexAppUiaCollector>();
        Redirections = new List<RedirectionCollector>();
    }

    /// <summary>
    /// Passes the runtime type name and ComputerName to F with the "{0}:{1}" pattern and appends
    /// the result to the text from the ProuEntity base.
    /// </summary>
    public override string ToString()
    {
        return base.ToString() + "{0}:{1}".F(GetType().Name, ComputerName);
    }
}
