using System;
using System.IO;
using GARRETEC.Public.Extensions;
using ProfileUnity.ActiveDirectory;

namespace ProfileUnity.Tests.ActiveDirectory
{
    /// <summary>
    /// The directory helper program (012) run as the host runs it: the verb, the common header
    /// (server, page size, size limit, government mode, '|'-separated searchable domains, two
    /// flags), then the verb's own arguments; JSON on standard output, the log on standard error.
    /// This machine has no domain controller, so the tests read what the program parsed from the
    /// log it writes before and instead of the directory calls.
    /// </summary>
    public class ActiveDirectoryHelperProgramTests
    {
        private static readonly string[] Header = { "corp.example", "100", "0", "False", "a.example | b.example", "False", "False" };

        private static (string Out, string Error) Run(params string[] arguments)
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var (oldOut, oldError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                Program.Main(arguments);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            return (output.ToString().Trim(), error.ToString());
        }

        [Fact]
        public void GetAllGroupsReadsItsArgumentsAfterTheHeaderAndSearchesOnlyTheListedDomains()
        {
            var listed = Run(["GetAllGroups", .. Header, "adm", "False", "b.example", "False"]);
            var unlisted = Run(["GetAllGroups", .. Header, "adm", "False", "c.example", "False"]);

            Assert.Equal("[]", listed.Out);
            Assert.Contains("GetAllGroups - start adm False b.example False", listed.Error);
            Assert.DoesNotContain("cannot be searched", listed.Error);
            Assert.Equal("[]", unlisted.Out);
            Assert.Contains("This domain cannot be searched: c.example", unlisted.Error);
        }

        [Fact]
        public void CredentialsArriveAsUserPasswordAndDomainJoinedBySeparatorAndEncrypted()
        {
            var startTls = Run(["StartTLS", .. Header, "alice||-||pa55word||-||localhost".AesEncrypt(), "1", "True"]);
            var twoParts = Run(["StartTLS", .. Header, "alice||-||localhost".AesEncrypt(), "1", "True"]);

            Assert.Contains("StartTLS validation using user: alice on domain: localhost", startTls.Error);
            Assert.Equal("false", startTls.Out);
            Assert.Equal("", twoParts.Out);
            Assert.Contains("Main error 'NullReferenceException'", twoParts.Error);
        }
    }
}
