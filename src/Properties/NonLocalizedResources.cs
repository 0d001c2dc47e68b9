namespace Obrotro.MetaInstaller.Properties
{
  /// <summary>
  /// Names given on the command line, which are not translated.
  /// </summary>
  public static class NonLocalizedResources
  {
    public const string ComponentCtxBackup = "Obrotro Backup and Restore";
    public const string ComponentRendezvousV2 = "Obrotro Rendezvous V2";
  }
}
