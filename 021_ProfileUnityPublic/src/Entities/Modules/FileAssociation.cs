/*
 * Links a file extension to an executable and its command-line options, and compares two
 * associations by value.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class FileAssociation : FilteredConfigurationSetting, ISameAs<FileAssociation>
    {
        /// <summary>
        /// The three properties are virtual, so a subclass can override them, and SameAs then reads
        /// the overridden values.
        /// </summary>
        public virtual string Extension { get; set; }
        public virtual string Executable { get; set; }
        public virtual string CommandLineOptions { get; set; }
        public bool SameAs(FileAssociation o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            return Extension == o.Extension && Executable == o.Executable && CommandLineOptions == o.CommandLineOptions && base.SameAs(o);
        }
    }
}
