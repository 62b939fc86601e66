/*
 * Runs flexdiskservice.exe through the base Command: the constructor locates the executable once,
 * SetDbConnectionString appends a quoted /db: argument, and MaskedArguments hides passwords for
 * logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Deployment.WindowsInstaller;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public;
using ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    public class FlexDiskServiceCommand : Command, IFlexDiskServiceCommand
    {
        /// <summary>
        /// This field is static, so only the first instance searches; later prouDirectory values
        /// are ignored.
        /// </summary>
        private static string _file;

        public FlexDiskServiceCommand(Session session, string prouDirectory) : base(session)
        {
            if (Utility.IsEmpty(_file))
            {
                _file = SearchForCommand("flexdiskservice.exe", Path.Combine(prouDirectory, "flexdisk"));
            }

            SetCommand(_file);
        }

        /// <summary>
        /// Sets the database connection string argument.
        /// </summary>
        /// <param name="connectionString">The database connection string.</param>
        public ICommand SetDbConnectionString(string connectionString)
        {
            Arguments.Append(Utility.F("\"/db:{0}\" ", connectionString));
            return this;
        }

        protected override string MaskedArguments => Regex.Replace(Regex.Replace(base.MaskedArguments, @"(^""?(?:/db|/mq):(?:mongodb:|amqp:)//[^:|.]*:)(.*)(@.*)", "$1<masked_pwd>$3", RegexOptions.IgnoreCase), @"(^""?/mq:host.*password=)(.*)(.*)", "$1<masked_pwd>$3", RegexOptions.IgnoreCase);

    }
}
