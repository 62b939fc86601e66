/*
 * Exposes read-only Config data and reloads it, with an option to include debug data.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public interface IConfigManager
    {
        IReadOnlyList<Config> Data { get; }
        void ReloadCache(bool loadDebugData);
    }
}
