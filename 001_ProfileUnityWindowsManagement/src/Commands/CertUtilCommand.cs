/*
 * Runs certutil -repairstore for one thumbprint in one store. Besides the base check of standard
 * error, it treats a FAILED report on standard output as an error.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// certutil.exe -repairstore: re-links a machine certificate with its private key.
    /// </summary>
    internal class CertUtilCommand : Command, ICertUtilCommand
    {
        /// <summary>
        /// Used when WithStore is never called.
        /// </summary>
        private string _storeName = "My";
        /// <summary>
        /// Left null when WithThumbprint is not called, which QuoteArgument turns into an empty
        /// quoted argument.
        /// </summary>
        private string _thumbPrint;

        public CertUtilCommand(ILogManager logManager) : base(logManager)
        {
            // A bare name, not searched for, so process start resolves it.
            SetCommand("certutil.exe");
        }

        public ICertUtilCommand WithThumbprint(string thumbPrint)
        {
            _thumbPrint = thumbPrint;
            return this;
        }

        public ICertUtilCommand WithStore(string storeName)
        {
            _storeName = storeName;
            return this;
        }

        protected override string BuildArguments()
        {
            // Store comes before thumbprint, then any base arguments. WithStore("Root") and
            // WithThumbprint("AB12") give: -repairstore "Root" "AB12" followed by the base
            // arguments.
            return $"-repairstore {QuoteArgument(_storeName)} {QuoteArgument(_thumbPrint)} " + base.BuildArguments();
        }

        /// <summary>
        /// certutil prints "CertUtil: -repairstore command FAILED: ..." on standard output.
        /// </summary>
        protected override void ParseOutputForException(string outputString, string errorString)
        {
            // Checked before the base check, so the exception message is the output text.
            if (outputString.ContainsIc("command FAILED"))
                throw new CommandErrorException(outputString);
            base.ParseOutputForException(outputString, errorString);
        }
    }
}
