namespace ProfileUnity.AspNet.Model
{
    /// <summary>
    /// A value with the time it belongs to, such as a day's average.
    /// </summary>
    public class TimestampedValue<TTimestamp, TValue>
    {
        public TimestampedValue(TTimestamp timestamp, TValue value)
        {
            Timestamp = timestamp;
            Value = value;
        }

        public TTimestamp Timestamp { get; }

        public TValue Value { get; }
    }
}
