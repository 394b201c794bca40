/*
 * Describes one backup file for display: its path, name, creation time, size and kind, plus an
 * integrity status that raises change notification so a bound view can update when the status is
 * set after the item is shown. SizeText turns the byte count into a short readable size.
 */
using System;
using System.ComponentModel;

namespace NorvaFen.Models
{
    public sealed class BackupInfo : INotifyPropertyChanged
    {
        private string _integrityStatus;

        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime CreatedAt { get; set; }
        public long SizeBytes { get; set; }
        public string Kind { get; set; }

        /// <summary>
        /// Only this property notifies, and only on a real change. The other properties are plain
        /// auto-properties, so changing them after binding does not refresh a view.
        /// </summary>
        public string IntegrityStatus
        {
            get { return _integrityStatus; }
            set
            {
                if (_integrityStatus == value) return;
                _integrityStatus = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IntegrityStatus)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses binary steps of 1024 and the current culture's number format: 1536 bytes gives 1.5
        /// КБ, 1048576 gives 1.0 МБ, and 512 stays as 512 Б.
        /// </summary>
        public string SizeText
        {
            get
            {
                if (SizeBytes >= 1024L * 1024 * 1024) return (SizeBytes / 1024.0 / 1024 / 1024).ToString("0.00") + " ГБ";
                if (SizeBytes >= 1024L * 1024) return (SizeBytes / 1024.0 / 1024).ToString("0.0") + " МБ";
                if (SizeBytes >= 1024L) return (SizeBytes / 1024.0).ToString("0.0") + " КБ";
                return SizeBytes + " Б";
            }
        }
    }
}
