using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class TestEmailCannotBeBlankException : Exception
    {
        public TestEmailCannotBeBlankException() { }
    }
}
