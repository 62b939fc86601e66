namespace ProfileUnity.AspNet.Global
{
    /// <summary>
    /// A plain result body: the value of an action.
    /// </summary>
    public class AppResult<T>
    {
        public AppResult(T result)
        {
            Result = result;
        }

        public T Result { get; }
    }

    /// <summary>
    /// A result body with a second value, such as an outcome and the message that explains it.
    /// </summary>
    public class AppResult<T1, T2> : AppResult<T1>
    {
        public AppResult(T1 result, T2 message) : base(result)
        {
            Message = message;
        }

        public T2 Message { get; }
    }
}
