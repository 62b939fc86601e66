namespace ProfileUnity.Host.Update
{
    /// <summary>
    /// Update ini file.
    /// </summary>
    public class UpdateIniFile
    {
        /// <summary>
        /// Version number.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Notes.
        /// </summary>
        public string Notes { get; set; }

        /// <summary>
        /// Url link to update file.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// SHA1 hash sum.
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// MSI Arguments.
        /// </summary>
        public string Args { get; set; }
    }
}
