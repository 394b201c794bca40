/*
 * Holds backup destination switches: a network folder with its path, and Google Drive.
 */
namespace NorvaFen.Models
{
    public sealed class BackupSettings
    {
        public bool NetworkEnabled { get; set; }
        public string NetworkPath { get; set; }
        public bool GoogleDriveEnabled { get; set; }
    }
}
