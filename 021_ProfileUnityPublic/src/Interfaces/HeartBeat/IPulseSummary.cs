namespace ProfileUnity.Public.Interfaces.HeartBeat
{
    /// <summary>
    /// Summary that also records whether it came from this server.
    /// </summary>
    public interface IPulseSummary<TPulse> : ISelfPulseSummary<TPulse>
        where TPulse : IPulse
    {
        /// <summary>
        /// True if This id the LOCAL dataset, false if this came from remote server
        /// </summary>
        bool IsLocal { get; set; }
    }

    public interface IPulseSummary : ISelfPulseSummary, IPulseSummary<IPulse>
    {
    }
}
