namespace ProfileUnity.Licensing
{
    /// <summary>
    /// Outcome of a mode manager's AttemptLogin.
    /// </summary>
    internal enum LoginStatus
    {
        /// <summary>
        /// A new seat was taken.
        /// </summary>
        Success,

        /// <summary>
        /// The user (or machine) already holds a seat; its record was refreshed.
        /// </summary>
        AlreadyExists,

        /// <summary>
        /// No seat: no licence, expired, or all seats in use.
        /// </summary>
        Failure
    }
}
