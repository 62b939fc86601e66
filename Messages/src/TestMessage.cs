/*
 * A message whose only added field is a free-text Message.
 */
namespace Messages
{
    public class TestMessage : ProfileUnityMessage
    {
        public string Message { get; set; }
    }
}
