/*
 * Impersonation: an IImpersonator runs an action that receives an IToken exposing two raw IntPtr
 * handles. Both interfaces are IDisposable.
 */
using System;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Security.Impersonation
{
    public interface IImpersonator : IDisposable
    {
        bool IsImpersonationDisabled { get; }
        void Impersonate(Action<IToken> action);
    }

    public interface IToken : IDisposable
    {
        IntPtr InternalToken { get; }
        IntPtr InternalDupToken { get; }

    }
}
