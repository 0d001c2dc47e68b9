/*
 * Carries a failure's message together with a short problem id that Main logs. The run's result is
 * recorded in memory, where Main's exit code falls back on it, and as a line in a temporary
 * session folder.
 */
using System;
using System.Globalization;
using System.IO;
using Obrotro.MetaInstaller.DataModels;
using Obrotro.MetaInstaller.Properties;

namespace Obrotro.MetaInstaller.Exceptions
{
  public class MetaInstallerException : Exception
  {
    /// <summary>
    /// With no arguments, the failure is a command-line error with the id CmdLineError.
    /// </summary>
    public MetaInstallerException()
      : this(Resources.CmdLineError, "CmdLineError")
    {
    }

    public MetaInstallerException(string message, string problemId)
      : base(message)
    {
      ProblemId = problemId;
    }

    public string ProblemId { get; private set; }
  }
}

namespace Obrotro.MetaInstaller.Analytics.Session
{
  public enum ResultSubCategory
  {
    CmdLine
  }

  public static class Controller
  {
    public static readonly string SessionFolder = Path.Combine(Path.GetTempPath(), "Hadron");

    /// <summary>
    /// The result set during this run, which becomes the exit code when a failure follows.
    /// </summary>
    public static InstallResult? Result { get; set; }

    public static void SetResult(InstallResult result, uint subCategory)
    {
      Result = result;
      Directory.CreateDirectory(SessionFolder);
      // Appends, so each call adds a line; SetResult(UnsupportedComponent, 0) writes
      // "UnsupportedComponent CmdLine", and an undefined subcategory prints as its number.
      File.AppendAllText(Path.Combine(SessionFolder, "Result.txt"),
        string.Format(CultureInfo.InvariantCulture, "{0} {1}{2}", result, (ResultSubCategory)subCategory, Environment.NewLine));
    }
  }
}
