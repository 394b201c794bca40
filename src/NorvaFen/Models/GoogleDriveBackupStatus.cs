/*
 * Snapshot of the Google Drive backup state for display: whether credentials exist, the connection
 * and account, the target folder, the number of remote backups and the time of the last backup.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class GoogleDriveBackupStatus
    {
        public bool CredentialsConfigured { get; set; }
        public bool Connected { get; set; }
        public string AccountEmail { get; set; }
        public string Message { get; set; }
        public string FolderId { get; set; }
        public int RemoteBackupCount { get; set; }
        public DateTime? LastBackupAt { get; set; }
    }
}
