namespace ProfileUnity.Host.Prerequisite
{
    /// <summary>
    /// This enum describes which result state each prerequisite returns
    /// </summary>
    enum PrerequisiteState
    {
        /// <summary>
        /// The prerequisite has satisfied all the conditions
        /// </summary>
        Successful,
        /// <summary>
        /// The prerequisite has not satisfied all the conditions
        /// </summary>
        Failed,
        /// <summary>
        /// The prerequisite will allow operation to continue but shouldn't be ignored
        /// </summary>
        Warning
    }
}
