using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Hands a secret to a child process over standard input instead of its command line.
    ///
    /// <para>
    /// Command-line arguments are readable by other processes on the host for the whole
    /// life of the process and tend to show up again in error reports. A password handed
    /// through standard input stays off both.
    /// </para>
    /// </summary>
    public static class ProcessStandardInput
    {
        private const string BarePassword = "--password";
        private const string QuietEval = "--quiet --eval ";
        private const string ScriptOk = "PROU_SCRIPT_OK";
        private const string ScriptError = "PROU_SCRIPT_ERROR: ";
        private const string ScriptMarkerPrefix = "PROU_SCRIPT_";

        public const string ScriptIncomplete = "PROU_SCRIPT_INCOMPLETE: the piped mongo script did not report completion";

        /// <summary>
        /// Matches the password prompt ("Enter password ...:"), optionally followed by
        /// masking characters and a line break.
        /// </summary>
        private static readonly Regex _passwordPrompt = new Regex(
            @"^Enter password[^:\r\n]*:[ ]*\**[ ]*(\r?\n)?",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// The optional "...&gt; " prefix allows for a shell prompt echoed on the same line before
        /// the marker.
        /// </summary>
        private static readonly Regex _scriptOk = new Regex(
            @"^(?:[^\r\n]*?> )?" + ScriptOk + @"[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        private static readonly Regex _scriptError = new Regex(
            @"^(?:[^\r\n]*?> )?" + ScriptError + @"([^\r\n]*)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Upper limit in bytes for a standard input payload, including its newline.
        /// </summary>
        public const int MaxPayloadBytes = 4096;

        /// <summary>
        /// Throws if the UTF-8 payload plus its newline would exceed <see cref="MaxPayloadBytes"/>.
        /// </summary>
        public static void EnsurePayloadFits(string payload)
        {
            if (payload == null)
                return;

            // The extra byte is the newline that WriteAndClose appends; for example, a 4095-byte
            // payload gives 4096 bytes and still fits.
            int bytes = new UTF8Encoding(false).GetByteCount(payload) + 1;
            if (bytes > MaxPayloadBytes)
                throw new InvalidOperationException(
                    $"Standard input payload is {bytes} bytes; the limit is {MaxPayloadBytes}.");
        }

        /// <summary>
        /// Writes the secret followed by the terminating newline that password prompts wait
        /// for, then closes the stream.
        ///
        /// <para>
        /// If the process has stopped reading, the write failure is swallowed so the secret
        /// stays out of any error text; the caller reports the process's own error instead.
        /// </para>
        /// </summary>
        /// <returns>false when the process stopped reading before the secret was sent.</returns>
        public static bool WriteAndClose(Process process, string payload)
        {
            if (process == null)
                throw new ArgumentNullException(nameof(process));
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));

            try
            {
                Stream stream = process.StandardInput.BaseStream;
                // UTF-8 without a byte-order mark, so the child reads exactly the secret and
                // nothing in front of it.
                byte[] bytes = new UTF8Encoding(false).GetBytes(payload + "\n");
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            finally
            {
                // Input is closed in every case so the child sees end of input and cannot block
                // waiting for more.
                try
                {
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // Already closed; the process sees end of input.
                }
            }
        }

        /// <summary>
        /// Adds "--password" without a value, which tells mongosh to read the value from
        /// standard input.
        ///
        /// <para>
        /// Inserted directly before "--quiet --eval" when present; otherwise appended.
        /// </para>
        /// </summary>
        public static string InsertBarePassword(string arguments)
        {
            arguments = arguments ?? string.Empty;
            // The flag is placed before "--quiet --eval" because everything after --eval is read
            // as the script text.
            int eval = arguments.IndexOf(QuietEval, StringComparison.Ordinal);
            if (eval >= 0)
                return arguments.Insert(eval, "--password ");

            // With empty arguments the result is just "--password", with no space in front of it.
            if (arguments.Length == 0)
                return BarePassword;

            // Separate it from the preceding argument
            if (!arguments.EndsWith(" ", StringComparison.Ordinal))
                return arguments + " --password";

            return arguments + BarePassword;
        }

        /// <summary>
        /// A bare "--password" only means "read the value from stdin" for mongosh.
        /// </summary>
        public static bool ShellReadsPasswordFromStdin(string executablePath)
        {
            // Only the file name is compared, so any directory is accepted, but the match is on
            // "mongosh.exe" alone.
            return string.Equals(
                Path.GetFileName(executablePath ?? string.Empty),
                "mongosh.exe",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Removes the "Enter password ...:" prompt from captured output.
        /// </summary>
        public static string StripPasswordPrompt(string output)
        {
            if (string.IsNullOrEmpty(output))
                return output;

            // Multiline mode allows the prompt to be removed wherever it begins a line, not only
            // at the start of the output.
            return _passwordPrompt.Replace(output, string.Empty);
        }

        /// <summary>
        /// Wraps a single-line script in a try/catch that prints a success sentinel, or an
        /// error marker with the error name and message and exits with code 1.
        /// </summary>
        public static string WrapMongoScript(string script)
        {
            if (script == null)
                throw new ArgumentNullException(nameof(script));

            // The script is a single line so that the wrapper and the output markers stay on their
            // own lines and can be matched line by line.
            if (script.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new ArgumentException(
                    "A piped mongo script must be a single line.", nameof(script));

            // For example, "db.x.drop()" becomes "try { db.x.drop(); print('PROU_SCRIPT_OK'); }
            // catch (e) { ... quit(1); }".
            return "try { " + script +
                   "; print('" + ScriptOk + "'); }" +
                   " catch (e) { print('" + ScriptError + "' + (e.name || 'Error') + ': ' + e.message); quit(1); }";
        }

        /// <summary>
        /// Classifies the captured output of a sentinel-wrapped mongo invocation.
        ///
        /// <para>
        /// Returns true with the reported error when the output contains an error marker,
        /// false when it contains the success sentinel, and true with
        /// <see cref="ScriptIncomplete"/> when neither is present.
        /// </para>
        /// </summary>
        public static bool TryGetMongoScriptError(string output, out string error)
        {
            output = output ?? string.Empty;

            // The error marker is checked before success, so output that contains both is reported
            // as a failure.
            Match failure = _scriptError.Match(output);
            if (failure.Success)
            {
                error = failure.Groups[1].Value.Trim();
                return true;
            }

            if (_scriptOk.IsMatch(output))
            {
                error = null;
                return false;
            }

            // No sentinel: the script did not report completion
            error = ScriptIncomplete;
            return true;
        }

        /// <summary>
        /// Resolves the error to report for a sentinel-wrapped mongo invocation.
        ///
        /// <para>
        /// Returns the raw error when the script succeeded. When the script did not report
        /// completion and the raw error holds other text without a script marker, that text
        /// is appended to the incomplete notice.
        /// </para>
        /// </summary>
        public static string ResolveMongoScriptError(string output, string rawError)
        {
            rawError = rawError ?? string.Empty;

            if (!TryGetMongoScriptError(output, out string scriptError))
                return rawError;

            // Raw error text is appended only when it holds no marker of its own, so a marker is
            // never reported twice.
            if (scriptError == ScriptIncomplete
                && rawError.Trim().Length > 0
                && rawError.IndexOf(ScriptMarkerPrefix, StringComparison.Ordinal) < 0)
            {
                return ScriptIncomplete + ". " + rawError.Trim();
            }

            return scriptError;
        }
    }
}
