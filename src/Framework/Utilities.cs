/*
 * Small helpers for the setup run. They cover an append-only log in the temp folder and comma-list
 * parsing. They detect the OS, the edition and a virtual machine from registry values, and check
 * the form of web tokens. They also clean up the session folder after success and read
 * HKEY_LOCAL_MACHINE values, yielding null when the key or value is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Obrotro.MetaInstaller.Analytics.Session;
using Obrotro.MetaInstaller.OS;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Utilities
{
  public static class Log
  {
    public static readonly string LogFile = Path.Combine(Path.GetTempPath(), "MetaInstaller.log");

    public static void TraceMsg(string format, params object[] args)
    {
      // Formats with the invariant culture, so logged numbers and dates look the same on every
      // system.
      Write("MSG", string.Format(CultureInfo.InvariantCulture, format, args));
    }

    public static void TraceErr(string message)
    {
      // Not passed through string.Format, so braces in exception text are written as they are.
      Write("ERR", message);
    }

    private static void Write(string kind, string message)
    {
      File.AppendAllText(LogFile, string.Format(CultureInfo.InvariantCulture, "{0:u} {1} {2}{3}", DateTime.UtcNow, kind, message, Environment.NewLine));
    }
  }

  public enum ParseAction
  {
    NoProcessing,
    ConvertCommasToSpaces
  }

  public static class CoreUtilities
  {
    private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    private static readonly string[] VirtualMachineMakers = { "VMware", "Virtual Machine", "Xen", "QEMU", "KVM", "VirtualBox" };

    public static string ParseString(string value, ParseAction action, string separator = " ")
    {
      value = value ?? string.Empty;
      if (action == ParseAction.NoProcessing)
      {
        return value;
      }
      // Splits on commas, trims each part and drops empty parts: " a, b,,c " becomes "a b c".
      return string.Join(separator, value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0));
    }

    /// <summary>
    /// A single-session workstation OS.
    /// </summary>
    public static bool IsVdaOS
    {
      // A missing InstallationType reads as empty, so this is false, and IsVdaServerOS holds only
      // when the edition is ServerRdsh.
      get { return CurrentVersionValue("InstallationType") == "Client" && !IsAppServerClientCapable; }
    }

    /// <summary>
    /// A server OS, or a multi-session client OS, which is installed like one.
    /// </summary>
    public static bool IsVdaServerOS
    {
      get { return CurrentVersionValue("InstallationType").StartsWith("Server", StringComparison.Ordinal) || IsAppServerClientCapable; }
    }

    public static bool IsAppServerClientCapable
    {
      get { return CurrentVersionValue("EditionID") == "ServerRdsh"; }
    }

    public static bool IsVirtualMachine(VMType type)
    {
      string bios = RegistryUtilities.GetRegValue(BiosKey, "SystemManufacturer") + " " + RegistryUtilities.GetRegValue(BiosKey, "SystemProductName");
      // VMWARE checks only the first maker in the list, so that entry must stay first; All tries
      // every maker as a case-insensitive substring of manufacturer and product name.
      IEnumerable<string> makers = type == VMType.VMWARE ? VirtualMachineMakers.Take(1) : VirtualMachineMakers;
      return makers.Any(maker => bios.IndexOf(maker, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Checks the form of a JSON Web Token; its signature is the connecting service's to check.
    /// </summary>
    public static bool ValidateVdaWebToken(string token, out string message)
    {
      message = null;
      string[] parts = token.Split('.');
      // Each part needs at least one base64url character and no padding, so "a.b" and "a..b" both
      // fail here.
      if (parts.Length != 3 || !parts.All(part => Regex.IsMatch(part, "^[A-Za-z0-9_-]+$")))
      {
        message = Resources.TokenNotThreeParts;
        return false;
      }
      // Only the header and payload are decoded; the message numbers the failing part from 1.
      for (int i = 0; i < 2; i++)
      {
        if (!IsJsonObject(parts[i]))
        {
          message = string.Format(CultureInfo.CurrentCulture, Resources.TokenPartNotJson, i + 1);
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The analytics session is kept for a failed run and removed after a successful one.
    /// </summary>
    public static void RemovedHadronFiles(int exitCode)
    {
      // Any nonzero exit code keeps the folder and its Result.txt.
      if (exitCode == 0 && Directory.Exists(Controller.SessionFolder))
      {
        Directory.Delete(Controller.SessionFolder, true);
      }
    }

    private static string CurrentVersionValue(string name)
    {
      return (RegistryUtilities.GetRegValue(CurrentVersionKey, name) as string) ?? string.Empty;
    }

    private static bool IsJsonObject(string base64Url)
    {
      string base64 = base64Url.Replace('-', '+').Replace('_', '/');
      try
      {
        // Pads to a multiple of four: a 10-character part gets two '=' and an 8-character part
        // none. A length of 4n+1 is never valid base64 and throws FormatException.
        byte[] json = Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        // Only a JSON object passes; an array or a plain value deserializes to another type.
        return new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(json)) is IDictionary<string, object>;
      }
      catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException)
      {
        return false;
      }
    }
  }
}

namespace Obrotro.MetaInstaller.OS
{
  public enum VMType
  {
    All,
    VMWARE
  }

  /// <summary>
  /// Reads values below HKEY_LOCAL_MACHINE.
  /// </summary>
  public static class RegistryUtilities
  {
    public static bool CheckRegKeyRegValueExists(string key, string value)
    {
      // True for a value of any type, including an empty string.
      return GetRegValue(key, value) != null;
    }

    public static object GetRegValue(string key, string value)
    {
      using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
      {
        return regKey == null ? null : regKey.GetValue(value);
      }
    }
  }
}
