/*
 * Describes a web-facing message: its kind, a type string, its text and a tag of a type the caller
 * chooses.
 */
using System;
using ProfileUnity.Public.Enums;
// ReSharper disable InconsistentNaming

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IWebMessage<TTag>
    {
        WebMessageType WebMessageType { get; set; }
        string Type { get; set; }
        string Message { get; set; }
        TTag Tag { get; set; }
    }

    /// <summary>
    /// Fixes the tag type to object.
    /// </summary>
    public interface IWebMessage : IWebMessage<object>
    {
    }
}
