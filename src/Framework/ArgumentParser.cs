/*
 * Parses the installer's command line into InstallationEnvironment settings. PreParse looks only
 * for /QUIET, so quiet mode can be set before full parsing. Parse then walks Args once with a
 * shared index. It handles QUIET, REMOVE, COMPONENTS and ? itself, and passes any switch
 * registered in OptionThrows to the caller's handler. The handler reads its value with
 * GetNextArgumentAsString, which advances that same index, so the loop resumes after the value. An
 * unknown switch, an argument left without a switch, or a required value that is missing throws
 * MetaInstallerException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Exceptions;
using Obrotro.MetaInstaller.Properties;
using Obrotro.MetaInstaller.Utilities;

namespace Obrotro.MetaInstaller
{
  /// <summary>
  /// Walks the command line: the switches every installer takes are handled here, and the ones a
  /// product registers in OptionThrows go to its handler.
  /// </summary>
  public abstract class ArgumentParser
  {
    private readonly ICollection<IInstallableComponentGroup> availableGroups;
    /// <summary>
    /// Shared with the value readers: index points at the switch being handled, and currentSwitch
    /// holds its upper-cased name for messages and logging.
    /// </summary>
    private string currentSwitch;
    private int index;

    protected ArgumentParser(string[] args, ICollection<IInstallableComponentGroup> availableGroups)
    {
      Args = args;
      this.availableGroups = availableGroups;
      // Ignoring case lets product keys match the upper-cased switch whatever case they were
      // registered in.
      OptionThrows = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    protected string[] Args { get; private set; }

    /// <summary>
    /// The product's switches; true where a value must follow the switch.
    /// </summary>
    protected IDictionary<string, bool> OptionThrows { get; private set; }

    public virtual void PreParse()
    {
      if (Args.Any(arg => string.Equals(arg, "/QUIET", StringComparison.OrdinalIgnoreCase)))
      {
        InstallationEnvironment.UserPrefs.Quiet = true;
      }
    }

    protected void Parse(Action<string> handler)
    {
      for (index = 0; index < Args.Length; index++)
      {
        if (!Args[index].StartsWith("/", StringComparison.Ordinal))
        {
          throw Unrecognised(Args[index]);
        }
        // For example, "/components" becomes "COMPONENTS", and that form is what the handler
        // receives.
        currentSwitch = Args[index].Substring(1).ToUpperInvariant();
        Log.TraceMsg("Command line switch: {0}", currentSwitch);

        bool valueFollows;
        switch (currentSwitch)
        {
          case "QUIET":
            InstallationEnvironment.UserPrefs.Quiet = true;
            break;
          case "REMOVE":
            InstallationEnvironment.InstallationMode = InstallMode.Uninstall;
            break;
          case "COMPONENTS":
            var names = new List<string>();
            // Consumes the value after /COMPONENTS. A non-null result is an unknown name, so
            // parsing stops with an error.
            if (!string.IsNullOrEmpty(GetNextArgumentAsComponents(names, availableGroups.Select(group => group.Name).ToList())))
            {
              throw new MetaInstallerException(Resources.CmdLineInvalidComponentName, "CmdLineUnsupportedComponent");
            }
            // Groups are added in availableGroups order, and each group at most once, even if a
            // name repeats. The names hold the valid spelling, so an exact Contains finds them.
            foreach (IInstallableComponentGroup group in availableGroups.Where(group => names.Contains(group.Name)))
            {
              InstallationEnvironment.UserPrefs.PreselectedComponents.Add(group);
            }
            break;
          case "?":
            InstallationEnvironment.UserPrefs.CommandLineHelp = GetCommandLineHelp("/", string.Join(", ", availableGroups.Select(group => group.Name)));
            break;
          default:
            if (!OptionThrows.TryGetValue(currentSwitch, out valueFollows))
            {
              throw Unrecognised(Args[index]);
            }
            // The value is only checked here, not taken. If the handler never calls
            // GetNextArgumentAsString, the next loop pass meets the bare value and throws it as
            // unrecognised.
            if (valueFollows && NextValue == null)
            {
              // The value is null here, so this call always throws.
              MissingParamTest(currentSwitch, null);
            }
            handler(currentSwitch);
            break;
        }
      }
    }

    /// <summary>
    /// Takes the value that follows the current switch; null when a switch or nothing follows.
    /// </summary>
    /// <param name="log">False for a secret, which is not written to the log.</param>
    protected string GetNextArgumentAsString(bool log = true)
    {
      string value = NextValue;
      if (value != null)
      {
        // Moving index onto the value makes the for loop's increment skip past it.
        index++;
        Log.TraceMsg("Value of {0}: {1}", currentSwitch, log ? value : "(not logged)");
      }
      return value;
    }

    protected static void MissingParamTest(string argSwitch, string value)
    {
      if (string.IsNullOrEmpty(value))
      {
        throw new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.CmdLineMissingParameter, argSwitch),
                                         "CmdLineExpectedArgument");
      }
    }

    /// <summary>
    /// Adds each comma-separated name of the next value to the list, spelt as in the valid list.
    /// </summary>
    /// <returns>The first name that is not valid, or null.</returns>
    protected string GetNextArgumentAsComponents(ICollection<string> list, ICollection<string> validList)
    {
      string value = GetNextArgumentAsString();
      MissingParamTest(currentSwitch, value);
      // Blank parts are dropped: "A,,B " yields A and B, and ",," adds nothing and returns null.
      foreach (string name in value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0))
      {
        string validName = validList.FirstOrDefault(valid => string.Equals(valid, name, StringComparison.OrdinalIgnoreCase));
        if (validName == null)
        {
          return name;
        }
        list.Add(validName);
      }
      return null;
    }

    protected abstract string GetCommandLineHelp(string prefix, string groups);

    private string NextValue
    {
      get
      {
        // Any argument starting with "/" is taken as the next switch, so a value can never begin
        // with a slash.
        return index + 1 < Args.Length && !Args[index + 1].StartsWith("/", StringComparison.Ordinal) ? Args[index + 1] : null;
      }
    }

    private static MetaInstallerException Unrecognised(string arg)
    {
      return new MetaInstallerException(string.Format(CultureInfo.CurrentCulture, Resources.CmdLineUnrecognisedArgument, arg),
                                        "CmdLineUnknownArgument");
    }
  }
}
