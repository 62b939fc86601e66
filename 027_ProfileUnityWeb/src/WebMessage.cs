/*
 * Defines the replies sent to web clients: a message type, text and a tag. There is a non-generic
 * form with an object tag and a generic form with a typed tag. In both, the string Type mirrors
 * the WebMessageType enum both ways.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Web
{
    public class WebMessage : IWebMessage, IWebMessage<object>
    {
        private WebMessageType _webMessageType;

        public WebMessageType WebMessageType
        {
            get { return _webMessageType; }
            set { _webMessageType = value; }
        }

        public string Type
        {
            get { return _webMessageType.ToString(); }
            // Parsing ignores case. An unrecognised string makes TryParse write the enum's default
            // value, so the previous type is not kept.
            set { Enum.TryParse(value, true, out _webMessageType); }
        }

        public string Message { get; set; }
        public object Tag { get; set; }
    }

    public class WebMessage<TTag> : IWebMessage<TTag>
    {
        private WebMessageType _webMessageType;

        public WebMessageType WebMessageType
        {
            get { return _webMessageType; }
            set { _webMessageType = value; }
        }

        public string Type
        {
            get { return _webMessageType.ToString(); }
            set { Enum.TryParse(value, true, out _webMessageType); }
        }

        public string Message { get; set; }
        public TTag Tag { get; set; }
    }
}
