/*
 * An exception that takes no arguments; its message is always the localized WmCannotBeNullOrBlank
 * text formatted with "Test email".
 */
using System;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Exceptions
{
    public class TestEmailCannotBeBlankException : Exception
    {
        public TestEmailCannotBeBlankException() : base(Res.WmCannotBeNullOrBlank.F("Test email")) { }
    }
}
