using System;
using System.IO;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    /// The class used when calling the FlexDiskService command.
    /// </summary>
    public class FlexDiskServiceCommand : Command, IFlexDiskServiceCommand
    {
        /// <summary>
        /// Static, so the path found by the first constructor is reused by every later instance,
        /// and later prouDirectory values are ignored.
        /// </summary>
        private static string _file;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexDiskServiceCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="prouDirectory">The path to the directory in which to search.</param>
        public FlexDiskServiceCommand(MsiSession session, string prouDirectory) : base(session)
        {
            if (Utility.IsEmpty(_file))
            {
                _file = SearchForCommand("flexdiskservice.exe", Path.Combine(prouDirectory, "flexdisk"));
            }

            SetCommand(_file);
        }

        /// <summary>
        /// Specify database connection string.
        /// </summary>
        /// <param name="connectionString">A MongoDB connection string.</param>
        /// <returns>A <see cref="ICommand"/> object with the result.</returns>
        public ICommand SetDbConnectionString(string connectionString)
        {
            Arguments.Append(Utility.F("\"/db:{0}\" ", connectionString));
            return this;
        }

        /// <summary>
        /// Gets the masked arguments. 
        /// This will replace the user credentials in the  connection strings with *'s.
        /// </summary>
        /// <value>
        /// The masked arguments.
        /// </value>
        protected override string MaskedArguments
        {
            get
            {
                string retval = Regex.Replace(base.MaskedArguments, @"((?:/db|/mq):(?:mongodb|amqp)://[^:]+:)[^@]+(@)", "$1<masked_pwd>$2", RegexOptions.IgnoreCase);
                // Anchored at the start, so it only fires when the arguments begin with /mq:host.
                // Everything after password= up to the end of the line is masked.
                retval = Regex.Replace(retval, @"(^/mq:host.*password=)(.*)(.*)", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);
                return retval;
            }
        }
    }
}
