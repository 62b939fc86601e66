using System;
using System.Text;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// Reads a shortcut (.lnk) through the shell's WScript.Shell object in PowerShell and prints
    /// its fields as one JSON object: Name, Target, Arguments, StartIn, Comment, Icon, IconIndex.
    /// </summary>
    internal class LnkReadCommand : Command, ILnkReadCommand
    {
        private const string SCRIPT =
            "$p='{0}';" +
            "$s=(New-Object -ComObject WScript.Shell).CreateShortcut($p);" +
            "$i=$s.IconLocation.Split(',');" +
            "[pscustomobject]@{{Name=[IO.Path]::GetFileNameWithoutExtension($p);Target=$s.TargetPath;Arguments=$s.Arguments;" +
            "StartIn=$s.WorkingDirectory;Comment=$s.Description;Icon=$i[0];IconIndex=[int]$i[-1]}} | ConvertTo-Json -Compress";

        public LnkReadCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("powershell.exe");
        }

        public ILnkReadCommand LnkFullPath(string fullPath)
        {
            // The script goes base64-encoded (UTF-16LE), so the path needs no command-line
            // quoting; inside the script's single quotes a quote is doubled.
            var script = string.Format(SCRIPT, fullPath.Replace("'", "''"));
            Arguments.Append("-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));
            return this;
        }
    }
}
