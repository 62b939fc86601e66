/*
 * Web message whose kind can be set either as the enum or as its name in text.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Cluster.Proxies;

public class WebMessage : IWebMessage, IWebMessage<object>
{
    private WebMessageType _webMessageType;
    public WebMessageType WebMessageType
    {
        get => _webMessageType;
        set => _webMessageType = value;
    }

    public string Type
    {
        get => _webMessageType.ToString();
        // Parsing ignores case; an unknown name does not throw, and TryParse leaves the type at
        // the enum's default value.
        set => Enum.TryParse(value, true, out _webMessageType);
    }

    public string Message { get; set; }
    public object Tag { get; set; }
}
