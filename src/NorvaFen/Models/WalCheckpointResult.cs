/*
 * Holds one WAL checkpoint outcome: the mode, a busy value and frame counts, with a one-line text
 * form.
 */
namespace NorvaFen.Models
{
    public sealed class WalCheckpointResult
    {
        public string Mode { get; set; }
        public int Busy { get; set; }
        public int LogFrames { get; set; }
        public int CheckpointedFrames { get; set; }
        /// <summary>
        /// Completed only when Busy is 0. ToString uses "WAL" when Mode is null.
        /// </summary>
        public bool Completed => Busy == 0;
        public override string ToString() => (Mode ?? "WAL") + ": busy=" + Busy + ", log=" + LogFrames + ", checkpointed=" + CheckpointedFrames;
    }
}
