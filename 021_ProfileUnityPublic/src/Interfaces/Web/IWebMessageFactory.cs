/*
 * Builds web messages of five kinds (alert, error, info, invalid form and success), each either
 * with no argument or from text; errors can also be built from an exception.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IWebMessageFactory
    {
        IWebMessage CreateAlert();
        IWebMessage CreateAlert(string alert);

        IWebMessage CreateError();
        IWebMessage CreateError(Exception exception);
        IWebMessage CreateError(string error);

        IWebMessage CreateInfo();
        IWebMessage CreateInfo(string info);

        IWebMessage CreateInvalidForm();
        IWebMessage CreateInvalidForm(string message);

        IWebMessage CreateSuccess();
        IWebMessage CreateSuccess(string success);
    }
}
