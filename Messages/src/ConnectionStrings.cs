namespace Messages
{
    /// <summary>
    /// Both connection strings travel encrypted.
    /// </summary>
    public class ConnectionStrings : ProfileUnityMessage
    {
        public string MongoDbConnectionString { get; set; }

        public string RabbitMqConnectionString { get; set; }
    }
}
