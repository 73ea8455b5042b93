/*
 * Lists the kinds of operation that a backup status change reports.
 */
namespace LocalFileBackupPlugin
{
    public enum BackupAction
    {
        Archive,
        Restore,
        TransferRemote,
        TransferLocal
    }
}
