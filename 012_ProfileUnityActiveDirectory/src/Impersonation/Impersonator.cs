/*
 * Runs actions under a Windows account's identity. The logon result is kept in _token and reused
 * by every later Impersonate until Dispose closes both handles, after which the next call logs on
 * again. Each call wraps the raw token for WindowsIdentity.RunImpersonated without giving that
 * wrapper ownership. When impersonation is disabled, actions run directly, receiving a token whose
 * handles are zero.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.Impersonation
{
    /// <summary>
    /// Logs the account on (LogonUser) when first asked to impersonate and runs actions under that
    /// token; the token also carries a primary duplicate for starting processes as the user.
    /// </summary>
    public class Impersonator : IImpersonator
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT50 = 3;
        private const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;

        private readonly ILogManager _logManager;
        private readonly string _username;
        private readonly SecureString _password;
        private readonly string _domain;
        private Token _token;

        public Impersonator(ILogManager logManager, string username, SecureString password, string domain, bool impersonationDisabled)
        {
            _logManager = logManager;
            _username = username;
            _password = password;
            _domain = domain;
            // A null username also disables impersonation, so the no-account Create never reaches
            // LogonUser.
            IsImpersonationDisabled = impersonationDisabled || username == null;
        }

        public bool IsImpersonationDisabled { get; }

        public void Impersonate(Action<IToken> action)
        {
            if (IsImpersonationDisabled)
            {
                // Both handles are zero and nothing is logged on; callers must not treat them as
                // real tokens.
                action(new Token(IntPtr.Zero, IntPtr.Zero));
                return;
            }

            // Logs on only once; a logon failure throws from here before the action runs, and
            // _token stays null so the next call tries again.
            _token ??= Logon();
            _logManager?.Debug($"Impersonating {_domain}\\{_username}");
            using (var handle = new SafeAccessTokenHandle(_token.InternalToken))
            {
                try
                {
                    // The action receives the Token itself so it can reach the primary duplicate.
                    WindowsIdentity.RunImpersonated(handle, () => action(_token));
                }
                finally
                {
                    // The token stays owned by _token, also when the action throws, so only
                    // Dispose closes it.
                    handle.SetHandleAsInvalid();
                }
            }
        }

        private Token Logon()
        {
            // LogonUser needs the password as a plain string, taken out of the SecureString here.
            var password = new NetworkCredential(string.Empty, _password).Password;
            // An interactive logon gives a token that works on this machine and on the network; a
            // new-credentials logon is the fallback for accounts refused interactive logon here.
            if (!LogonUser(_username, _domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token) &&
                !LogonUser(_username, _domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out token))
            {
                // The error code is read after the second attempt, so it reports why the fallback
                // logon failed.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The duplicate is a primary token at impersonation level, asking for the most access
            // the logon token allows.
            if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var dupToken))
            {
                // Read before CloseHandle, which could otherwise overwrite the last error.
                var error = Marshal.GetLastWin32Error();
                // Closed so the logon token does not leak when duplication fails.
                CloseHandle(token);
                throw new Win32Exception(error);
            }

            return new Token(token, dupToken);
        }

        public void Dispose()
        {
            // Clearing _token makes a later Impersonate log on afresh.
            _token?.Dispose();
            _token = null;
        }

        private class Token : IToken
        {
            public Token(IntPtr internalToken, IntPtr internalDupToken)
            {
                InternalToken = internalToken;
                InternalDupToken = internalDupToken;
            }

            public IntPtr InternalToken { get; private set; }
            public IntPtr InternalDupToken { get; private set; }

            public void Dispose()
            {
                // The zero checks skip the disabled-path token and anything already closed;
                // zeroing afterwards makes a repeated Dispose a no-op.
                if (InternalDupToken != IntPtr.Zero) CloseHandle(InternalDupToken);
                if (InternalToken != IntPtr.Zero) CloseHandle(InternalToken);
                InternalDupToken = IntPtr.Zero;
                InternalToken = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
