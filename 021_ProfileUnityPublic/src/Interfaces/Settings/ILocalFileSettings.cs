/*
 * A single step that reads a settings section from a local file; the database, logging and backup
 * schedule settings take it on.
 */
namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface ILocalFileSettings 
    {
        void ReadSettingFromFile();
    }
}
