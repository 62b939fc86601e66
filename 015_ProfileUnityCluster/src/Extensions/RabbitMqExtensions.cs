/*
 * Turns a RabbitMQ URI into a node name of the form rabbit@HOST.
 */
using System;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Cluster.Extensions;

internal static class RabbitMqExtensions
{
    public static string GetRabbitMachineName(this string uri)
    {
        if (uri.IsEmpty())
        {
            return uri;
        }

        var paths = uri.Split('.');
        paths = paths[0].Split('/');
        return "rabbit@{0}".F(paths[^1].ToUpper());
    }
}
