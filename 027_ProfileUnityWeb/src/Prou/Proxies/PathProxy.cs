/*
 * Read-only view of a path setting: an action and a full path. Path here is the module entity from
 * ProfileUnity.Public.Entities.Modules, not System.IO.Path, which is not imported.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PathProxy : FilteredConfigurationSettingProxy
    {
        private readonly Path _path;

        public PathProxy(Path path) : base(path)
        {
            _path = path;
        }

        public PathActionType Action => _path.Action;

        public string FullPath => _path.FullPath;
    }
}
