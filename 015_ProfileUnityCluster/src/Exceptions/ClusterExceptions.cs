/*
 * Exception types the cluster code throws for failed clustering, failed Mongo commands, a node
 * that is already installed or still installing, and a failed remote node add; each only passes
 * its message to the base Exception.
 */
using System;

namespace ProfileUnity.Cluster.Exceptions;

public class ClusteringFailedException : Exception
{
    public ClusteringFailedException(string message) : base(message)
    { }
}

public class MongoCommandFailedException : Exception
{
    public MongoCommandFailedException(string message) : base(message)
    { }
}

public class NodeAlreadyInstalledException : Exception
{
    public NodeAlreadyInstalledException(string message) : base(message)
    { }
}

public class NodeAlreadyInstallingException : Exception
{
    public NodeAlreadyInstallingException(string message) : base(message)
    { }
}

/// <summary>
/// Has no access modifier, so it is internal and other assemblies cannot catch it by its own type.
/// </summary>
class RemoteNodeAddException : Exception
{
    public RemoteNodeAddException(string message) : base(message)
    { }
}
