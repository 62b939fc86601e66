namespace ProfileUnity.Legacy.Script
{
    /// <summary>
    ///     A value that should not be quoted when written to script.
    /// </summary>
    internal class UnquotedValue
    {
        public UnquotedValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }

        /// <summary>
        /// Returning the raw text lets script writers emit it as it stands, with no quoting added.
        /// </summary>
        public override string ToString() => Value;
    }
}
