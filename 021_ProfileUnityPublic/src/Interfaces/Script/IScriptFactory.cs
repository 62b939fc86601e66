using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.Script
{
    /// <summary>
    /// Builds a script writer for one configuration entity.
    /// </summary>
    public interface IScriptFactory
    {
        IScriptWriter Load(ProuEntity entity);
    }

    public interface IScriptWriter
    {
        /// <summary>
        /// encrypt asks for the produced script text to be returned in encrypted form.
        /// </summary>
        string Run(bool encrypt);
    }

    /// <summary>
    /// Writes a configuration as a legacy login script.
    /// </summary>
    public interface ILegacyScriptWriter : IScriptWriter
    {
    }
}
