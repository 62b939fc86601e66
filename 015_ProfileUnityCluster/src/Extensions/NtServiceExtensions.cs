/*
 * Extension methods that pull the config file path, database path and mongod executable path out
 * of a Windows service's command line. Each returns an empty string when its pattern does not
 * match, and otherwise expands %VAR% references in the captured text.
 */
using System;
using ProfileUnity.Public.Interfaces.Services;
using System.Text.RegularExpressions;

namespace ProfileUnity.Cluster.Extensions;

internal static class NtServiceExtensions
{
    /// <summary>
    /// Both alternatives fill the group "cfg": a quoted value loses its quotes, so --config "C:\a
    /// b\m.cfg" gives C:\a b\m.cfg, while an unquoted value stops at the first whitespace.
    /// </summary>
    private static readonly Regex _cfgRegex = new(@"--config\s+(?:""(?<cfg>[^""]+)""|(?<cfg>\S+))", RegexOptions.IgnoreCase);
    /// <summary>
    /// The three alternatives end the path at a quote, at the last space, or at a CRLF, in that
    /// order of preference.
    /// </summary>
    private static readonly Regex _dbPathRegex = new(@"(--dbpath \""*(?<dbPath>.*?)\""|--dbpath \""*(?<dbPath>.*) |--dbpath \""*(?<dbPath>.*)\r\n)", RegexOptions.IgnoreCase);
    private static readonly Regex _exePathRegex = new(@"""{0,1}(.*mongod.exe)""{0,1}", RegexOptions.IgnoreCase);

    public static string GetConfigurationPath(this INtService ntService)
    {
        var match = _cfgRegex.Match(ntService.ExecutablePath);
        if (!match.Success)
        {
            // Callers must treat "" as "not found", not as a path.
            return "";
        }

        return Environment.ExpandEnvironmentVariables(match.Groups["cfg"].Value);
    }

    public static string GetDbPath(this INtService ntService)
    {
        var match = _dbPathRegex.Match(ntService.ExecutablePath);
        if (!match.Success)
        {
            return "";
        }

        return Environment.ExpandEnvironmentVariables(match.Groups["dbPath"].Value);
    }

    public static string GetExePath(this INtService ntService)
    {
        var match = _exePathRegex.Match(ntService.ExecutablePath);
        if (!match.Success)
        {
            return "";
        }

        // Group 1 is greedy up to mongod.exe and leaves out a leading quote.
        return Environment.ExpandEnvironmentVariables(match.Groups[1].Value);
    }
}
