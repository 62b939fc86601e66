/*
 * Builds an activation code tied to this machine and install location. The hardware product UUID
 * from WMI is joined with the running executable's path, hashed as UTF-8 with SHA-1, and the
 * 20-byte digest is returned as 40 lowercase hex characters. The same UUID and path therefore give
 * the same code on every call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace ProfileUnity.Licensing
{
  internal class ActivationCodeGenerator
  {
    public string Generate()
    {
      string input = ActivationCodeGenerator.GetUuidToken() + ActivationCodeGenerator.GetPathToken();
      byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(Encoding.UTF8.GetBytes(input));
      StringBuilder stringBuilder = new StringBuilder();
      foreach (byte num in hash)
        stringBuilder.Append(num.ToString("x2"));
      return stringBuilder.ToString();
    }

    protected static string GetUuidToken()
    {
      string name = string.Empty;
      ManagementClass managementClass = new ManagementClass("Win32_ComputerSystemProduct");
      foreach (ManagementBaseObject instance in managementClass.GetInstances())
      {
        // Only the first WMI instance is read; with no instances the token stays empty and the
        // hash covers the path alone.
        name = instance.Properties["UUID"].Value.ToString();
        break;
      }
      return name;
    }

    protected static string GetPathToken()
    {
      string fileName = Process.GetCurrentProcess().MainModule.FileName;
      // A path ending in .dll is rewritten to .exe, so C:\App\Svc.dll and C:\App\Svc.exe produce
      // the same code.
      if (fileName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        fileName = Path.ChangeExtension(fileName, ".exe");
      return fileName;
    }
  }
}
