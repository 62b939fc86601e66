namespace ProfileUnity.Public.Entities.Web
{
    #region Using Directives

    using System;

    using ProfileUnity.Public.Enums;
    using ProfileUnity.Public.Interfaces.Web;

    #endregion

    /// <summary>
    /// Information to transmit error and informational messages back to
    /// user interface components.  Json.
    /// </summary>
    public class WebMessage : IWebMessage, IWebMessage<object>
    {

        #region Fields

        /// <summary>
        /// Single store shared by the enum property and the string Type property, so setting either
        /// changes both.
        /// </summary>
        private WebMessageType _webMessageType;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WebMessage"/> class.
        /// </summary>
        public WebMessage()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the type of the web message.
        /// </summary>
        /// <value>
        /// The type of the web message.
        /// </value>
        public WebMessageType WebMessageType
        {
            get { return _webMessageType; }
            set { _webMessageType = value; }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            // Serialises as the enum member name, for example "Error" rather than its number.
            get { return _webMessageType.ToString(); }
            // Parsing ignores case. An unknown or null string resets the type to the enum default,
            // because TryParse writes default to the out field on failure, and no error is raised.
            set { Enum.TryParse(value, true, out _webMessageType); }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the message key.
        /// </summary>
        /// <value>
        /// The message key.
        /// </value>
        public string MessageKey { get; set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        public object Tag { get; set; }

        #endregion
    }

    /// <summary>
    /// Information to transmit error and informational messages back to
    /// user interface components.  Json.
    /// </summary>
    /// <typeparam name="TTag">The type of the tag.</typeparam>
    public class WebMessage<TTag> : IWebMessage<TTag>
    {
        #region Fields

        /// <summary>
        /// Shared store behind both WebMessageType and the string Type, as in the non-generic
        /// message.
        /// </summary>
        private WebMessageType _webMessageType;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WebMessage{TTag}"/> class.
        /// </summary>
        public WebMessage()
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the type of the web message.
        /// </summary>
        /// <value>
        /// The type of the web message.
        /// </value>
        public WebMessageType WebMessageType
        {
            get { return _webMessageType; }
            set { _webMessageType = value; }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            // Reads back the enum member name, so a value set by string comes back in its
            // canonical casing.
            get { return _webMessageType.ToString(); }
            // Unrecognised text silently sets the enum default instead of keeping the previous
            // value.
            set { Enum.TryParse(value, true, out _webMessageType); }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the message key.
        /// </summary>
        /// <value>
        /// The message key.
        /// </value>
        public string MessageKey { get; set; }

        /// <summary>
        /// Gets or sets the message arguments.
        /// </summary>
        /// <value>
        /// The message arguments.
        /// </value>
        public object[] MessageArgs { get; set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>
        /// The tag.
        /// </value>
        public TTag Tag { get; set; }

        #endregion
    }
}
